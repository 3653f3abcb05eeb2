/*
 * Shared enums for control subsystems, rotations, directions, limits and motion, numeric device
 * type codes, and a list of description types.
 */
using System;

namespace SolviVia
{
	public static class Standards
	{
		public enum AutoControlSubsystems
		{
			Depth,
			Heading,
			Altitude,
			Pitch,
		}
		public enum Rotations
		{
			Roll,
			Pitch,
			Yaw,
		}
		public enum Directions
		{
			Port,
			Starboard,
			Vertical,
		}
		public enum Limits
		{
			Min,
			Max,
		}
		public enum MotionDirection
		{
			Surge,
			Sway,
			Heave,
		}
	}

	public enum DeviceTypes
	{
		/// <summary>
		/// Every code is at most 0x20, so each fits the byte DeviceType of Protocol_PRO4_IDevice as
		/// well as the 16-bit field in BootloaderDeviceData.
		/// </summary>
		DEVICE_HOST_COMPUTER = 0x00,
        DEVICE_PRO4_ROV = 0x01,
        DEVICE_MANIPULATOR = 0x02,
        DEVICE_CAMERA = 0x03,
        DEVICE_THRUSTER_MODULE = 0x04,
        DEVICE_RADIATION_SENSOR = 0x05,
        DEVICE_CP_PROBE = 0x06,
        DEVICE_LIGHT = 0x07,
        DEVICE_GENERIC_SENSOR_MODULE = 0x08,
        DEVICE_PROTOCOL_ADAPTER_MUX = 0x10,
        DEVICE_KCF_SMART_TETHER_NODE = 0x20,
	}

    public class KnowDevices
    {
        /// <summary>
        /// Holds BootloaderDeviceData and three DeviceDescriptionData subclasses; a new description
        /// class is absent here until added.
        /// </summary>
        public static Type[] types = new Type[] { typeof(BootloaderDeviceData), typeof(DeviceDescriptionPRO4), typeof(DeviceDescriptionPAM), typeof(DeviceDescriptionManip) };
    }
}
