/*
 * Holds a vehicle's navigation state in fixed three-element arrays (orientation, rotational and
 * linear acceleration, position), with named accessors over single elements, and turns pressure
 * readings into depth. Setting Pressure or RawPressure subtracts the stored zero offset, converts
 * millibar to metres and writes the result into Pos[2], so Depth follows the latest pressure
 * write. PressureOffset_Set takes the zero from the last raw reading, so a reading must be set
 * before it is called. DepthToRawPressure runs the same conversion backwards using that zero.
 */
namespace SolviVia
{
    /// <summary>
    /// Helper class for collecting and manipulating all
    /// navigation system values.
    /// </summary>
    public class Navigation
    {
        /// <summary>
        /// Raw readings above this are taken as already under water, so PressureOffset_Set uses
        /// 1013 instead of the reading.
        /// </summary>
        const double RAWPRESSURE_ZERO_LIMIT_mBAR = 1100;

        //2015-04-26: use r/w properties, since 
        //  pressure will read low until the motor is up to temp
        private double rawpressure;
        private double pressure;
        private double pressure_zero;

        /// <summary>
        /// Index 0 is roll, 1 pitch and 2 yaw, as the accessors below map them. Accel_rotation uses
        /// the same order, Accel_linear is surge, sway, heave, and Pos[2] is depth.
        /// </summary>
        public double[] Orientation;
        public double[] Accel_rotation;
        public double[] Accel_linear;
        public double[] Pos;

        public Navigation()
        {
            Orientation = new double[3];
            Accel_rotation = new double[3];
            Accel_linear = new double[3];
            Pos = new double[3];
            pressure = 0;
            pressure_zero = 0;
        }

        #region Value Accessors - Not Required, but easier to think of this way
        /// <summary>
        /// Heading in radians - 2pi = 360 deg - MATH convention
        /// </summary>
        public double Yaw
        {
            get { return Orientation[2]; }
            set { Orientation[2] = value; }
        }
        public double Pitch
        {
            get { return Orientation[1]; }
            set { Orientation[1] = value; }
        }
        public double Roll
        {
            get { return Orientation[0]; }
            set { Orientation[0] = value; }
        }

        public double YawAcceleration
        {
            get { return Accel_rotation[2]; }
            set { Accel_rotation[2] = value; }
        }
        public double PitchAcceleration
        {
            get { return Accel_rotation[1]; }
            set { Accel_rotation[1] = value; }
        }
        public double RollAcceleration
        {
            get { return Accel_rotation[0]; }
            set { Accel_rotation[0] = value; }
        }

        public double SurgeAcceleration
        {
            get { return Accel_linear[0]; }
            set { Accel_linear[0] = value; }
        }
        public double SwayAcceleration
        {
            get { return Accel_linear[1]; }
            set { Accel_linear[1] = value; }
        }
        public double HeaveAcceleration
        {
            get { return Accel_linear[2]; }
            set { Accel_linear[2] = value; }
        }
        public double Depth
        {
            get { return Pos[2]; }
            set { Pos[2] = value; }
        }

        /// <summary>
        /// Inverse of the Pressure setter: 101.9716 mbar per metre is the reciprocal of its
        /// 0.0098066 factor. With a zero of 1013, 1 m gives 1114.97.
        /// </summary>
        public double DepthToRawPressure(double depth_meters)
        {
            double mbar = depth_meters * 101.9716;
            double value = mbar + pressure_zero;
            return value;
        }
        #endregion Value Accessors - Not Required, but easier to think of this way


        /// <summary>
        /// raw pressure in mBar - a Kavlico P3061, 0-30 psi, 30k points
        /// </summary>
        #region pressure management

        public double Pressure
        {
            get { return this.pressure; }
            // Example with a zero of 1013: a raw 1113 gives 100 mbar and a depth of about 0.98 m.
            // A raw 1000 gives -13 mbar; depth is clamped to 0, but Pressure keeps -13.
            set
            {
                this.rawpressure = value;
                //mbar
                this.pressure = this.rawpressure - this.pressure_zero;
                //convert to depth
                double d = 0.009806652048217348 * this.pressure;
                if (d < 0.0) d = 0.0;
                this.Pos[2] = d;
            }
        }
        public double RawPressure
        {
            get { return this.rawpressure; }
            set { Pressure = value; }
        }

        public void PressureOffset_Zero()
        {
            pressure_zero = 0;
        }
        /// <summary>
        /// Changing the offset does not recompute pressure or depth; they use it from the next raw
        /// reading. A raw 1005 becomes the zero, while a raw 1150 sets 1013.
        /// </summary>
        public void PressureOffset_Set()
        {
            //2015-04-26: allow vehicle to be tested in waste-bins
            //  actual presures around 1100 mbar...
            if (rawpressure > RAWPRESSURE_ZERO_LIMIT_mBAR)
                pressure_zero = 1013;
            else
                pressure_zero = rawpressure;
        }
        #endregion pressure management
    }
}
