using System;
using System.Linq;

namespace SolviVia
{
	/// <summary>
	/// Packs to a fixed 32-byte block: version at 0, type at 2, ASCII serial from 4, the valid
	/// application data flag at 20, a 4-byte marker at 28.
	/// </summary>
	[Serializable]
    [System.Xml.Serialization.XmlRootAttribute("BootloaderDeviceData")]
	public class BootloaderDeviceData
	{
		public UInt16 BootloaderVersion = 0;
		public UInt16 DeviceType = 0;
		public const int MaxSerialNumberSize = 16;
		public string SN; //Max 16 chars

		public UInt32 ValidAppDataFlag = 0; //4 Bytes = 32 bits

		public const int BootloaderDataSize = 32;

		public byte[] buffer
		{
			get
			{
				byte[] buf = new byte[BootloaderDataSize];
				int i = 0;

				System.Array.Copy(BitConverter.GetBytes(BootloaderVersion), 0, buf, i, 2);
				i += 2;
				System.Array.Copy(BitConverter.GetBytes(DeviceType), 0, buf, i, 2);
				i += 2;

				byte[] sn_buf = System.Text.Encoding.ASCII.GetBytes(SN ?? "");
				// Caps the serial at 16 bytes so it never overruns the flag at offset 20; a
				// longer serial is cut silently.
				int snLength = Math.Min(sn_buf.Length, MaxSerialNumberSize);
				System.Array.Copy(sn_buf, 0, buf, i, snLength);
				i += MaxSerialNumberSize;
				System.Array.Copy(BitConverter.GetBytes(ValidAppDataFlag), 0, buf, i, 4);

				// Jumps past the unused bytes, which stay zero, so the marker always sits in the
				// last four bytes.
				i = BootloaderDataSize - 4;
				byte[] signature = new byte[] { 0x60, 0x0D, 0xF0, 0x0D };
				System.Array.Copy(signature, 0, buf, i, signature.Length);

				return buf;
			}
			set
			{
				try
				{
					BootloaderVersion = BitConverter.ToUInt16(value, 0);
					DeviceType = BitConverter.ToUInt16(value, 2);
					// Reads at most 16 serial bytes and strips the zero padding written by the
					// getter.
					SN = System.Text.Encoding.ASCII.GetString(value.Skip(4).Take(MaxSerialNumberSize).ToArray()).Trim('\0');
					// The flag follows the 16 serial bytes, where the getter writes it.
					ValidAppDataFlag = BitConverter.ToUInt32(value, 20);
				}
				catch
				{
					//there are cases still in the system where the value array might not contain as much data as we expect
				}
			}
		}
	}
}
