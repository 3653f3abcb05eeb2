/*
 * Holds settings for automatic control as plain values, with no control law computed here.
 * AutoMode pairs an integer target with a PID object that its constructor creates. PID keeps its
 * gains and output limit in one array and its three error terms in a second array, both indexed by
 * the PID_param enum. RovControlGains holds scaling factors for yaw, surge, up, down and each of
 * three thrusters. Callers set and read these values directly.
 */
namespace SolviVia
{
public class AutoMode
   {
   public const short OFF = -1;
   // Note: Angles are in degrees
   int target;
   
   PID pidControl = null;
   
   public int Target
   {
   get { return this.target; }
   set { this.target = value; }
   }

   public AutoMode()
      {
      // Creating the PID here means a new AutoMode never hands out a null pid, though the public
      // setter can still replace it with null.
      pid = new PID();
      }

   public PID pid
      {
      get { return this.pidControl; }
      set { this.pidControl = value; }
      }
   }   

public class PID
   {
   public enum PID_param { P, I, D, Limit }

   double[] parameters;
   double[] errorTerms;
   double rawOutput;

   public double RawOutput
      {
      get { return this.rawOutput; }
      set { this.rawOutput = value; }
      }

   public double P
      {
      get { return parameters[ (int)PID_param.P ]; }
      set { parameters[ (int)PID_param.P ] = value;  }
      }
   public double P_error
      {
      get { return errorTerms[ (int)PID_param.P ]; }
      set { errorTerms[ (int)PID_param.P ] = value; }
      }
   public double I
      {
      get { return parameters[ (int)PID_param.I ]; }
      set { parameters[ (int)PID_param.I ] = value; }
      }
   public double I_error
      {
      get { return errorTerms[ (int)PID_param.I ]; }
      set { errorTerms[ (int)PID_param.I ] = value; }
      }
   public double D
      {
      get { return parameters[ (int)PID_param.D ]; }
      set { parameters[ (int)PID_param.D ] = value; }
      }
   public double D_error
      {
      get { return errorTerms[ (int)PID_param.D ]; }
      set { errorTerms[ (int)PID_param.D ] = value; }
      }

   /// <summary>
   /// K is stored in the Limit slot, index 3 of parameters.
   /// </summary>
   public double K
      {
      get { return parameters[ (int)PID_param.Limit ]; }
      set { parameters[ (int)PID_param.Limit ] = value; }
      }

   public PID()
      {
      // The array sizes must match the enum: four slots for P, I, D and Limit, and three for the
      // errors. Every slot starts at 0.
      parameters = new double[ 4 ];   // PID and OutputLimit
      errorTerms = new double[ 3 ];    // PID
      }
   }
   
   
public class RovControlGains
   {
   
   double yaw = 0.5;
   double surge = 0.5;
   double up = 1.0;
   double down = 1.0;
   /// <summary>
   /// The getter returns this same array, so a caller that edits its elements changes these gains
   /// in place.
   /// </summary>
   double[] thruster = new double[3] { 1.0, 1.0, 1.0 };
   
   public double Yaw
   {
   get { return yaw; }
   set { yaw = value; }
   }
   public double Surge
   {
   get { return surge; }
   set { surge = value; }
   }
   public double Up
   {
   get { return up; }
   set { up = value; }
   }
   public double Down
   {
   get { return down; }
   set { down = value; }
   }
   public double[] Thruster
   {
   get { return thruster; }
   set { thruster = value; }
   }
   }   // class RovControlGains
}   // namespace
