/*
 * Describes devices whose packed form is just the 32-byte bootloader block followed by a 4-byte
 * structure version. The getter builds that 36-byte array; the setter reads it back in the same
 * order. A short input is not rejected: the bootloader setter swallows its own error, and a
 * version read past the end is caught here, so the version keeps its previous value.
 */
using System;
using System.Linq;
using System.Xml.Serialization;

namespace SolviVia
{
    public class DeviceDescriptionSimpleGeneric : DeviceDescriptionData
    {
        public uint DataStructVersionNumber;
        public DeviceDescriptionSimpleGeneric()
        {
            DeviceData = new BootloaderDeviceData();
        }
        [XmlIgnore]
        public override byte[] Buffer
        {
            get
            {
                // 32 bootloader bytes plus 4 version bytes gives 36.
                byte[] buf = new byte[BootloaderDeviceData.BootloaderDataSize + 4];
                System.Array.Copy(DeviceData.buffer, 0, buf, 0, BootloaderDeviceData.BootloaderDataSize);
                int i = BootloaderDeviceData.BootloaderDataSize;
                // BitConverter writes the version in the machine's byte order, and the setter
                // reads it the same way.
                System.Array.Copy(BitConverter.GetBytes(DataStructVersionNumber), 0, buf, i, 4);
                return buf;

            }
            set
            {
                try
                {
                    DeviceData.buffer = value.Take(BootloaderDeviceData.BootloaderDataSize).ToArray();
                    var rest = value.Skip(BootloaderDeviceData.BootloaderDataSize);
                    // The version follows the bootloader bytes, where the getter writes it.
                    DataStructVersionNumber = BitConverter.ToUInt32(rest.ToArray(), 0);
                }
                catch
                {
                }
            }
        }
    }
    /// <summary>
    /// Adds no members, so it keeps the 36-byte layout under its own type name.
    /// </summary>
    public class DeviceDescriptionPAM : DeviceDescriptionSimpleGeneric
    {
        public DeviceDescriptionPAM()
        {
        }
    }
    public class DeviceDescriptionManip : DeviceDescriptionSimpleGeneric
    {
        public DeviceDescriptionManip()
        {
        }
    }
}
