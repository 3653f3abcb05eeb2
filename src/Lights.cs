/*
 * Keeps a light level as a whole-number percentage in Target, alongside a separately stored
 * Actual. Control turns a 0.0 to 1.0 fraction into that percentage, and Control_Add steps it up or
 * down.
 */
using System.Linq;

namespace SolviVia
{
    public class Lights
    {
        #region Class Variables
        private int _target;
        private int _actual;
        #endregion

        #region Properties
        public int Target
        {
            get
            {
                return _target;
            }
            set
            {
                _target = value;
            }
        }

        public int Actual
        {
            get
            {
                return _actual;
            }
            set
            {
                _actual = value;
            }
        }
        #endregion

        #region Updating Function
        /// <summary>
        /// Control lights to a value from 0.0 to 1.0
        /// </summary>
        public void Control(double val)
        {
            // Truncates toward zero, so 0.555 gives 55. Values outside 0 to 1 pass through without
            // clamping.
            Target = (int)(val * 100);
        }

        public void Control_Add(double val)
        {
            // The step is cast to int, so 0.7 adds nothing. The bound is checked before adding, so
            // a Target of 95 plus 10 gives 105.
            if (val > 0)
            {
                if (Target < 100)
                {
                    Target += (int)val;
                }
            }
            else if (val < 0)
            {
                if (Target > 0)
                {
                    Target += (int)val;
                }
            }
        }
        #endregion
    }
}
