/*
 * Declares what a device on the PRO4 link exposes: its name, type and network ID, its outgoing
 * packet queue, handlers for responses, a timeout and a missed-response count.
 */
namespace SolviVia.Communication {
    public interface Protocol_PRO4_IDevice {
        string DeviceName { get; }
        bool UsesRawComms { get; }

        byte DeviceType { get; }

        byte NetworkID { get; set; }

        bool HandleResponse_DeviceSpecific( int responseTypeId, byte[] buf );
        void HandleResponse_CSR( uint addr, byte[] buf );
        uint CountPacketsToSend { get; }
        Protocol_PRO4_Packet NextPacketToSend { get; }
        uint CommsTimeout { get; }
        /// <summary>
        /// XmlIgnore leaves this count out when the device is XML-serialized.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore()]
        ulong ConsecutiveMissedResponseCount { get; set; }
    }
}
