/*
 * Holds a thruster's settings and state as plain properties: integer target and actual values, a
 * deadband, set and actual maximum limits, a slew rate and a rotation inversion flag. The class
 * itself neither checks, clamps nor links any of them.
 */
namespace SolviVia
{
    public class Thruster
    {
        #region Thruster Variable Declaration
        /// <summary>
        /// Target and Actual are ints while the deadband, limits and slew rate are doubles; nothing
        /// here converts between them.
        /// </summary>
        private int _target;
        private int _actual;
        private double _deadband;
        private double _max_limit_set;
        private double _max_limit_actual;
        private double _slew_rate;
        #endregion

        #region Accessors
        public int Target
        {
            get { return _target; }
            set { _target = value; }
        }

        public int Actual
        {
            get { return _actual; }
            set { _actual = value; }
        }

        public double Deadband
        {
            get { return _deadband; }
            set { _deadband = value; }
        }

        public double Max_limit_set
        {
            get { return _max_limit_set; }
            set { _max_limit_set = value; }
        }

        public double Max_limit_actual
        {
            get { return _max_limit_actual; }
            set { _max_limit_actual = value; }
        }

        public double Slew_rate
        {
            get { return _slew_rate; }
            set { _slew_rate = value; }
        }

        private bool _invertThrusterRotation;
        public bool InvertThrusterRotation
        {
            get
            {
                return _invertThrusterRotation;
            }
            set { _invertThrusterRotation = value; }
        }
        #endregion
    }
}
