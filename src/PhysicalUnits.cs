/*
 * Converts values between the SI units used internally and the unit system chosen for display.
 * That choice is held in a single process-wide SystemForOutput that starts as SI. Temp and Length
 * convert an SI value for output, TempInverse and LengthInverse convert a displayed value back,
 * and the symbol properties give the matching unit text. Each of them reads the setting at call
 * time, so changing it affects every later call.
 */
namespace SolviVia
{
    public static class PhysicalUnits
    {
        private static UnitSystem _system;
        public static UnitSystem SystemForOutput { get { return _system; } set { _system = value; } }
        static PhysicalUnits()
        {
            SystemForOutput = UnitSystem.SI;
        }
        #region conversions
        /// <summary>
        /// Refers to the display system of units...
        /// </summary>
        public enum UnitSystem
        {
            SI, American
        }

        public enum UnitTemperature { Celsius, Farenheit };
        /// <summary>
        /// Example: 100 °C gives 100 × 1.8 + 32 = 212 °F, and Temp_F2C turns 212 back into 100.
        /// </summary>
        public static double Temp_C2F(double tempCelsius)
        {
            return tempCelsius * (9.0 / 5.0) + 32;
        }
        public static double Temp_F2C(double tempFarenheit)
        {
            return (tempFarenheit - 32.0) / (9.0 / 5.0);
        }
        public static string Temp_Symbol
        {
            get
            {
                char c = '\u00b0';
                switch (SystemForOutput)
                {
                    case UnitSystem.American:
                        return c + "F";
                    default:
                        return c + "C";
                }
            }
        }
        /// <summary>
        /// Input is taken as Celsius. Only American converts it; SI or any other value returns it
        /// unchanged.
        /// </summary>
        public static double Temp(double input)
        {
            switch (SystemForOutput)
            {
                default:
                    break;
                case UnitSystem.American:
                    input = Temp_C2F(input);
                    break;
            }
            return input;
        }
        public static double TempInverse(double input)
        {
            switch (SystemForOutput)
            {
                default:
                    break;
                case UnitSystem.American:
                    input = Temp_F2C(input);
                    break;
            }
            return input;
        }

        public enum UnitLength { Meter, Foot };

        /// <summary>
        /// One foot is exactly 0.3048 m, so 10 m gives about 32.81 ft.
        /// </summary>
        public static double Length_M2F(double lengthMeter)
        {
            return lengthMeter / 0.3048;
        }
        public static double Length_F2M(double lengthFeet)
        {
            return lengthFeet * 0.3048;
        }
        public static string Length_Symbol
        {
            get
            {
                switch (SystemForOutput)
                {
                    case UnitSystem.American:
                        return "ft";    //Cool!
                    default:
                        return "m";
                }
            }
        }
        public static double Length(double input)
        {
            switch (SystemForOutput)
            {
                default:
                    break;
                case UnitSystem.American:
                    input = Length_M2F(input);
                    break;
            }
            return input;
        }
        /// <summary>
        /// Takes a displayed length, which is in feet under American, back to metres so it can be
        /// stored in SI.
        /// </summary>
        public static double LengthInverse(double input)
        {
            switch (SystemForOutput)
            {
                default:
                    break;
                case UnitSystem.American:
                    input = Length_F2M(input);
                    break;
            }
            return input;
        }

        #endregion conversions
    }//class
}
