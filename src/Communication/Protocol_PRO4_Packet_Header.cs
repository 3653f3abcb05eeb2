/*
 * Holds one PRO4 packet header: two sync bytes, id, flags, address, length and checksum, plus
 * extended length fields.
 */
namespace SolviVia.Communication {
    public struct Protocol_PRO4_Packet_Header {
        public byte sync_1;
        public byte sync_2;
        public byte id;
        public byte flags;
        public byte address;
        public byte length;
        public byte checksum;

        public int extended_length;
        public int extended_length_checksum;
    };
}
