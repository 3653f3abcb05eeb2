using System;
using System.Linq;

namespace SolviVia
{
	/// <summary>
	/// Layout is 32 bootloader bytes, a 4-byte structure version, then one 32-byte ASCII field per
	/// revision entry.
	/// </summary>
	[Serializable]
    [System.Xml.Serialization.XmlRootAttribute("DeviceDescriptionPRO4")]
	public class DeviceDescriptionPRO4 : DeviceDescriptionData, ICloneable
	{
		public const int REVISION_FIELD_LENGTH = 32;
		public const int KNOWN_REV_FIELD_COUNT = 8;

		public uint DataStructVersionNumber;
		// Revision will contain the hw and sw revision for each major hw and sw component
		public string[] Revision;

		public DeviceDescriptionPRO4()
		{
			Revision = new string[KNOWN_REV_FIELD_COUNT];
			DeviceData = new BootloaderDeviceData();
		}

		[System.Xml.Serialization.XmlIgnore]
		public override byte[] Buffer
		{
			get
			{
				// With the default eight revisions this is 32 + 4 + 8 * 32 = 292 bytes.
				byte[] buf = new byte[BootloaderDeviceData.BootloaderDataSize + 4 + Revision.Length * REVISION_FIELD_LENGTH];
				System.Array.Copy(DeviceData.buffer, 0, buf, 0, BootloaderDeviceData.BootloaderDataSize);
				int i = BootloaderDeviceData.BootloaderDataSize;
				System.Array.Copy(BitConverter.GetBytes(DataStructVersionNumber), 0, buf, i, 4);
				i += 4;
				for (int r = 0; r < Revision.Length; r++)
				{
					// An entry still null, as after construction, packs as zeros.
					byte[] rev_buf = System.Text.Encoding.ASCII.GetBytes(Revision[r] ?? "");
					// Longer revision strings are cut to 32 bytes; shorter ones stay zero-padded.
					int revLength = Math.Min(rev_buf.Length, REVISION_FIELD_LENGTH);
					System.Array.Copy(rev_buf, 0, buf, i, revLength);
					i += REVISION_FIELD_LENGTH;
				}
				return buf;
			}
			set
			{
				try
				{
					// Any exception from a short array is swallowed, leaving the remaining fields
					// unchanged.
					DeviceData.buffer = value.Take(BootloaderDeviceData.BootloaderDataSize).ToArray();
					var rest = value.Skip(BootloaderDeviceData.BootloaderDataSize);
					DataStructVersionNumber = BitConverter.ToUInt32(rest.ToArray(), 0);
					rest = rest.Skip(4);
					for (int r = 0; r < Revision.Length; ++r)
					{
						// Reads Revision.Length entries, so the count is taken from the current
						// array rather than from the buffer.
						Revision[r] = System.Text.Encoding.ASCII.GetString(rest.Take(REVISION_FIELD_LENGTH).ToArray()).Trim('\0');
						rest = rest.Skip(REVISION_FIELD_LENGTH);
					}
				}
				catch
				{
					//there are cases still in the system where the value array might not contain as much data as we expect
				}
			}
		}

		// General purpose version of Clone that copies everything in the DeviceDescriptionData class,
		// this should be used generally unless a derived class has its own Clone method.
		public object Clone()
		{
			DeviceDescriptionPRO4 clone = new DeviceDescriptionPRO4();
            clone.DataStructVersionNumber = DataStructVersionNumber;
			// A string never set stays null in the copy.
			clone.firmware = (string)firmware?.Clone();
			clone.ModelShortID = (string)ModelShortID?.Clone();
			clone.ModelID = (string)ModelID?.Clone();
			clone.bootloader = (string)bootloader?.Clone(); 
			clone.BurnCmd = (string)BurnCmd?.Clone();
			clone.Revision = new string[Revision.Length];
			for (int r = 0; r < Revision.Length; ++r)
				clone.Revision[r] = (string)Revision[r]?.Clone();
			clone.DeviceData.BootloaderVersion = DeviceData.BootloaderVersion;
			clone.DeviceData.DeviceType = DeviceData.DeviceType;
			clone.DeviceData.SN = (string)DeviceData.SN?.Clone();
			clone.DeviceData.ValidAppDataFlag = DeviceData.ValidAppDataFlag;

			return clone;
		}

		/// <summary>
		/// Indexes into Revision; values run from 0 to 7 to match KNOWN_REV_FIELD_COUNT.
		/// </summary>
		public enum REVISION_FIELDS
		{
			BOARD_REV_CPU = 0,
			BOARD_REV_POWER = 1,
			BOARD_REV_DEPTH = 2,
			BOARD_REV_CAMERA_IO = 3,
			DEVICE_REV_CAMERA = 4,
			DEVICE_REV_LIGHTS = 5,
			DEVICE_REV_THRUSTER_HORIZ = 6,
			DEVICE_REV_THRUSTER_VERT = 7,
		}
	}
}
