/*
 * Base for device descriptions: shared bootloader data and identifying strings, with each subclass
 * packing its own byte layout through Buffer.
 */
using System;

namespace SolviVia
{
    public abstract class DeviceDescriptionData
    {
        public BootloaderDeviceData DeviceData;
        
        public string BurnCmd;
        public string ModelShortID;
        public string ModelID;
        public string bootloader;

        //string used for identifying/updating firmware
        public string firmware;

        [System.Xml.Serialization.XmlIgnore]
        public abstract byte[] Buffer { get; set; }

    }
}
