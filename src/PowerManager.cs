/*
 * Stores power limits, adjustment steps and tether and 12 V readings as plain properties, each a
 * direct get/set over one field. Every field starts at 0, and nothing is calculated, clamped or
 * cross-checked here. Out-of-range values are stored exactly as given.
 */
namespace SolviVia
{
public class PowerManager
   {
   /// <summary>
   /// Nothing here checks that power_min is below power_max.
   /// </summary>
   double power_min = 0;          // Min Total Power consumption
   double power_max = 0;          // Max Total Power consumption
   /// <summary>
   /// This value is not clamped to power_min or power_max when set.
   /// </summary>
   double power = 0;              // Available Total Power for thrusters

   double Imax = 0;               // Max Tether current
   double Vmin = 0;               // Min Tether voltage
   double deltaMax = 0;           // Max Delta for thrusters

   // External Factors that determine power available
   double voltage_decrement = 0;
   /// <summary>
   /// These paired decrement and increment steps are only stored; this class applies neither.
   /// </summary>
   double voltage_increment = 0;
   
   double current_decrement = 0;
   double current_increment = 0;
   
   double maxThrust_clamp = 0;
   double maxThrust_increment = 0;

   /// <summary>
   /// These readings stay at 0 until a caller sets them.
   /// </summary>
   double V_tether = 0;
   double V12 = 0;
   double I12 = 0;
   double Vtetherdrop = 0;
   
   public double Absolute_Power_min
   {
   get { return power_min; }
   set { power_min = value; }
   }
   
   public double Absolute_Power_max
   {
   get { return power_max; }
   set { power_max = value; }
   }
   
   public double PowerAvailable
   {
   get { return power; }
   set { power = value; }
   }
   
   public double Current_LimitMax
   {
   get { return Imax; }
   set { Imax = value; }
   }
   
   public double Voltage_LimitMin
   {
   get { return Vmin; }
   set { Vmin = value; }
   }
   
   public double ThrustDelta_LimitMax
   {
   get { return deltaMax; }
   set { deltaMax = value; }
   }
   
   public double PowerAvailable_Voltage_decrement
   {
   get { return voltage_decrement; }
   set { voltage_decrement = value; }
   }
   public double PowerAvailable_Voltage_increment
   {
   get { return voltage_increment; }
   set { voltage_increment = value; }
   }
   public double PowerAvailable_Current_decrement
   {
   get { return current_decrement; }
   set { current_decrement = value; }
   }
   public double PowerAvailable_Current_increment
   {
   get { return current_increment; }
   set { current_increment = value; }
   }
   public double PowerAvailable_MaxThrust_clamp
   {
   get { return maxThrust_clamp; }
   set { maxThrust_clamp = value; }
   }
   public double PowerAvailable_MaxThrust_increment
   {
   get { return maxThrust_increment; }
   set { maxThrust_increment = value; }
   }
   /// <summary>
   /// Like every property here, this setter takes any value, including a negative one, without
   /// checks.
   /// </summary>
   public double Voltage_Tether
   {
   get { return V_tether; }
   set { V_tether = value; }
   }
   public double Voltage_12v
   {
   get { return V12; }
   set { V12 = value; }
   }
   public double Current_12v
   {
   get { return I12; }
   set { I12 = value; }
   }
   public double Tether_voltage_drop
   {
   get { return Vtetherdrop; }
   set { Vtetherdrop = value; }
   }
   
   }
}
