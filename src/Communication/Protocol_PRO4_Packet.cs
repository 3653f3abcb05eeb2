/*
 * Builds, checks and decodes the frames of a serial request/response protocol, and parses a byte
 * stream back into those frames. A frame is two sync bytes, then id, flags, address, length and a
 * header XOR checksum, then the payload and a trailing XOR checksum of the payload; a length byte
 * of 0xFF switches to a 10-byte header carrying a 16-bit length. Protocol_PRO4_Packet writes
 * frames through its Format_ methods and reads fields back through its accessors.
 * Protocol_PRO4_Parser feeds bytes one at a time through a state machine, builds a packet with the
 * header constructor, fills it with SetData and raises PacketRx for each frame whose checksums
 * pass. Parser state persists between parse calls, so a frame may arrive split across several
 * buffers.
 */
using System;
using System.IO.Ports;
using System.Linq;

namespace SolviVia.Communication
{
#pragma warning disable 1591

    public class Protocol_PRO4_Packet
    {
        // Protocol PACKET Specified values
        //
        public const uint PROTOCOL_PRO4_HEADER_ADDR_SYNC = 0;
        /// <summary>
        /// Byte offsets of the header fields within a frame; the two sync bytes sit at offsets 0
        /// and 1.
        /// </summary>
        public const uint PROTOCOL_PRO4_HEADER_ADDR_ID = 2;
        public const uint PROTOCOL_PRO4_HEADER_ADDR_FLAGS = 3;
        public const uint PROTOCOL_PRO4_HEADER_ADDR_ADDRESS = 4;
        public const uint PROTOCOL_PRO4_HEADER_ADDR_LENGTH = 5;
        public const uint PROTOCOL_PRO4_HEADER_ADDR_XSUM = 6;

        // Bootloader specific defines
        private const int BOOTLOADER_SN_SIZE = 16;

        /// <summary>
        /// A normal header is 7 bytes and the payload starts right after it; the extended header
        /// adds two length bytes and their XOR check byte, which makes 10.
        /// </summary>
        public const uint PROTOCOL_PRO4_HEADER_SIZE = 7;
        public const uint PROTOCOL_PRO4_EXTENDED_LENGTH_HEADER_SIZE = 10;
        public const uint PROTOCOL_PRO4_DATA_PAYLOAD_START_INDEX = 7;
        public const uint PROTOCOL_PRO4_REQUEST_DATA_PAYLOAD_START_INDEX = PROTOCOL_PRO4_DATA_PAYLOAD_START_INDEX;
        /// <summary>
        /// Responses carry a device type byte before their data, so response data begins one byte
        /// later: offset 8, or offset 11 in an extended frame.
        /// </summary>
        public const uint PROTOCOL_PRO4_RESPONSE_DATA_PAYLOAD_START_INDEX = (PROTOCOL_PRO4_HEADER_SIZE + 1);
        public const uint PROTOCOL_PRO4_EXTENDED_LENGTH_RESPONSE_DATA_PAYLOAD_START_INDEX = (PROTOCOL_PRO4_EXTENDED_LENGTH_HEADER_SIZE + 1);

        /// <summary>
        /// IsRequest and IsResponse look only at the first sync byte; the parser also requires the
        /// matching second byte.
        /// </summary>
        public const uint SYNC_REQUEST = 0xFAAF;
        public const byte SYNC_REQUEST_1 = 0xFA;
        public const byte SYNC_REQUEST_2 = 0xAF;

        public const uint SYNC_RESPONSE = 0xFDDF;
        public const byte SYNC_RESPONSE_1 = 0xFD;
        public const byte SYNC_RESPONSE_2 = 0xDF;

        public const byte ID_BROADCAST = 0xFF;
        public const byte ID_MULTICAST_FLAG = 0x80;
        public const byte ID_RELAY_REQUEST_FLAG = 0x40;

        public const byte NO_RESPONSE = 0x00;

        /// <summary>
        /// In the flags byte this bit marks a standard response whose length sits in the low 7 bits
        /// (see ResponseLength); with the bit clear the packet counts as device-specific. Example:
        /// flags 0x90 asks for 16 bytes.
        /// </summary>
        public const byte RESPONSE_TYPE_FLAG = 0x80;
        public const byte RESPONSE_CSR_DUMP = RESPONSE_TYPE_FLAG | 0x00;
        public const byte RESPONSE_LENGTH_MASK = 0x7F;
        public const byte RESPONSE_LENGTH_MAX = RESPONSE_LENGTH_MASK;

        public const short CSR_SAVE_SETTINGS_PASSWORD = 0x1234;
        public const short CSR_SAVE_SETTINGS_COMPLETE = 0x4321;


        // Address Comm Status Registers(CSR)
        public const byte TOP_OF_CSR = 0xF0;
        public const byte CSR_LENGTH = 0xFF;

        /// <summary>
        /// The CSR addresses start at TOP_OF_CSR, which has the same value as ADDR_CUSTOM_COMMAND.
        /// </summary>
        public const byte ADDR_CUSTOM_COMMAND = 240;
        public const byte ADDR_CONFIG_DATA_SIZE = 245;
        public const byte ADDR_CONFIG_DATA = 247;
        public const byte ADDR_NODE_ID = 251;
        public const byte ADDR_GROUP_ID = 252;
        public const byte ADDR_DEVICE_ID = 253;
        public const byte ADDR_REBOOT = 254;

        /// <summary>
        /// REBOOT_CODE_1 is the low byte and REBOOT_CODE_2 the high byte, the order in which a
        /// little-endian write puts them on the wire.
        /// </summary>
        public const uint REBOOT_CODE = 0xADDE; // Little Endian
        public const byte REBOOT_CODE_1 = 0xDE;
        public const byte REBOOT_CODE_2 = 0xAD;

        // Extended Length packet
        public const byte LENGTH_EXTENDED = 0xFF;

        public enum kDeviceType
        {
            DEVICE_TYPE_BLACK_ROV = DeviceTypes.DEVICE_PRO4_ROV,
        }

        /// <summary>
        /// Device-specific request flags; the reply comes back with the same flags.
        /// </summary>
        public enum kRequest
        {
            REQ_FULL_ATTITUDE_DEPTH_WATER_TEMP = 3,
            REQ_FULL_ATTITUDE_DEPTH_HEALTH = 4,
        }

        /// <summary>
        /// Mirrors the fields in packetBuffer; the Format_ methods set both together, and
        /// CalcHeaderChecksum reads these fields rather than the buffer.
        /// </summary>
        public Protocol_PRO4_Packet_Header header;
        public byte payloadChecksum;                // 1 byte
        /// <summary>
        /// Holds the whole frame: header, payload, then one checksum byte. It stays null until a
        /// Format_ method or a buffer constructor runs.
        /// </summary>
        private byte[] packetBuffer;

        public Protocol_PRO4_Packet()
        {
            payloadChecksum = 0;
            packetBuffer = null;
        }

        /// <summary> 
        /// Construct with a header to support reception
        /// Can handle both regular and extended length
        /// </summary>
        public Protocol_PRO4_Packet(byte[] headerBuffer, bool isExtenededLength)
        {
            // The frame kind is decided by the header's own length byte (0xFF means extended).
            // Payload and checksum bytes stay zero until the parser fills them through SetData.
            // Example: length 4 gives a 12-byte buffer; an extended length of 300 gives 311 bytes.
            this.FormatHeaderFromBuffer(headerBuffer);

            if (!this.IsExtendedLength)
            {
                packetBuffer = new byte[PROTOCOL_PRO4_HEADER_SIZE + header.length + 1];
                Array.Copy(headerBuffer, packetBuffer, PROTOCOL_PRO4_HEADER_SIZE);
            }
            else
            {
                packetBuffer = new byte[PROTOCOL_PRO4_EXTENDED_LENGTH_HEADER_SIZE + header.extended_length + 1];
                Array.Copy(headerBuffer, packetBuffer, PROTOCOL_PRO4_EXTENDED_LENGTH_HEADER_SIZE);
            }

        }

        /// <summary> 
        /// Construct with complete buffer which includes the entire header and payload
        /// !!!!NOTE!!!!! Does NOT support extended length packets!
        /// </summary>
        public Protocol_PRO4_Packet(byte[] headerBuffer, byte[] payload)
        {
            // headerBuffer must be longer than 7 bytes, but only its first 7 are copied. The
            // payload goes in at offset 7, and a payload longer than header.length makes CopyTo
            // throw. The trailing checksum slot is left as zero.
            this.FormatHeaderFromBuffer(headerBuffer);

            packetBuffer = new byte[PROTOCOL_PRO4_HEADER_SIZE + header.length + 1];
            Array.Copy(headerBuffer, packetBuffer, PROTOCOL_PRO4_HEADER_SIZE);

            payload.CopyTo(packetBuffer, PROTOCOL_PRO4_HEADER_SIZE);
        }

        public static Protocol_PRO4_Packet Build_Request(byte id, byte flags, byte address, byte[] payload)
        {
            Protocol_PRO4_Packet packet = new Protocol_PRO4_Packet();
            packet.Format_Request(id, flags, address, payload);
            return packet;
        }

        /// <summary>
        /// Convenience function that builds a uniform device Request
        /// !!!! NOTE !!!!! Does NOT support extended length packets!
        /// </summary>
        public static Protocol_PRO4_Packet Build_Request_DeviceID(byte id)
        {
            Protocol_PRO4_Packet packet = new Protocol_PRO4_Packet();
            // These flags ask for a standard response, so ResponseLength on this packet reads 16.
            // With no payload the frame is 8 bytes.
            packet.Format_Request(id, Protocol_PRO4_Packet.RESPONSE_TYPE_FLAG | 0x10, Protocol_PRO4_Packet.ADDR_DEVICE_ID, null);
            return packet;
        }

        /// <summary>
        /// Convenience function that builds a uniform device Request
        /// !!!! NOTE !!!!! Does NOT support extended length packets!
        /// </summary>
        public static Protocol_PRO4_Packet Build_Request_ConfigData(byte id)
        {
            Protocol_PRO4_Packet packet = new Protocol_PRO4_Packet();
            // The flags carry only the response-type bit, so ResponseLength on this packet reads
            // 0.
            packet.Format_Request(id, Protocol_PRO4_Packet.RESPONSE_TYPE_FLAG, Protocol_PRO4_Packet.ADDR_CONFIG_DATA, null);
            return packet;
        }

        /// <summary>
        /// Format entire packet to Request format from Device specific fields
        /// !!!! NOTE !!!!! Does NOT support extended length packets!
        /// </summary>
        public void Format_Request(byte id, byte flags, byte address, byte[] payload)
        {
            // A null payload gives length 0 and an 8-byte frame of header plus checksum.
            int length = 0;

            if (payload != null)
                length = payload.Length;

            // The limit is 254 because a length byte of 255 would be read back as LENGTH_EXTENDED.
            if (length > 254)
                throw new InvalidOperationException("Extended length packets are not supported yet.");

            // The buffer holds 7 header bytes, the payload and one trailing checksum byte, so a
            // 3-byte payload gives 11 bytes.
            packetBuffer = new byte[PROTOCOL_PRO4_HEADER_SIZE + length + 1];

            // Each chained assignment writes both the buffer and the header field.
            // CalcHeaderChecksum reads the header fields next, so all six must be set before it
            // runs.
            packetBuffer[0] = header.sync_1 = SYNC_REQUEST_1;  // sync bytes
            packetBuffer[1] = header.sync_2 = SYNC_REQUEST_2;
            packetBuffer[PROTOCOL_PRO4_HEADER_ADDR_ID] = header.id = id;
            packetBuffer[PROTOCOL_PRO4_HEADER_ADDR_FLAGS] = header.flags = flags;
            packetBuffer[PROTOCOL_PRO4_HEADER_ADDR_ADDRESS] = header.address = address;
            packetBuffer[PROTOCOL_PRO4_HEADER_ADDR_LENGTH] = header.length = (byte)length;

            // Calculate checksum in place over the header segment
            packetBuffer[PROTOCOL_PRO4_HEADER_ADDR_XSUM] = this.CalcHeaderChecksum();

            // Copy payload into master packet buffer
            if (payload != null)
                payload.CopyTo(packetBuffer, PROTOCOL_PRO4_HEADER_SIZE);

            // Calculate the payload checksum, place at the end of the packet
            packetBuffer[packetBuffer.Length - 1] = this.CalcPayloadChecksum();
        }



        public static Protocol_PRO4_Packet Build_Response(byte id, byte flags, byte address, byte deviceType, byte[] payload)
        {
            Protocol_PRO4_Packet packet = new Protocol_PRO4_Packet();
            packet.Format_Response(id, flags, address, deviceType, payload);
            return packet;
        }

        /// <summary>
        /// Format entire packet to Response format from Device specific fields
        /// !!!! NOTE !!!!! Does NOT support extended length packets!
        /// </summary>
        public void Format_Response(byte id, byte flags, byte address, byte deviceType, byte[] payload)
        {
            // The length counts the device type byte as well. A null payload still gives length 1,
            // and a 4-byte payload gives length 5 in a 13-byte frame: device type at 7, data at 8
            // to 11, checksum at 12.
            int length = 1;

            if (payload != null)
                length = payload.Length + 1;

            // The 254 limit applies after adding the device type byte, so the largest data payload
            // here is 253 bytes.
            if (length > 254)
                throw new InvalidOperationException("Extended length packets are not supported yet.");

            packetBuffer = new byte[PROTOCOL_PRO4_HEADER_SIZE + length + 1];

            packetBuffer[0] = header.sync_1 = SYNC_RESPONSE_1;  // sync bytes
            packetBuffer[1] = header.sync_2 = SYNC_RESPONSE_2;
            packetBuffer[PROTOCOL_PRO4_HEADER_ADDR_ID] = header.id = id;
            packetBuffer[PROTOCOL_PRO4_HEADER_ADDR_FLAGS] = header.flags = flags;
            packetBuffer[PROTOCOL_PRO4_HEADER_ADDR_ADDRESS] = header.address = address;
            packetBuffer[PROTOCOL_PRO4_HEADER_ADDR_LENGTH] = header.length = (byte)length;

            // Calculate checksum in place over the header segment
            packetBuffer[PROTOCOL_PRO4_HEADER_ADDR_XSUM] = this.CalcHeaderChecksum();

            // The device type and the data are both written before the payload checksum is taken,
            // because that checksum covers every byte after the header.
            packetBuffer[PROTOCOL_PRO4_HEADER_SIZE] = deviceType;

            // Copy payload into master packet buffer
            if (payload != null)
                payload.CopyTo(packetBuffer, PROTOCOL_PRO4_HEADER_SIZE + 1);

            // Calculate the payload checksum, place at the end of the packet
            packetBuffer[packetBuffer.Length - 1] = this.CalcPayloadChecksum();
        }

        /// <summary>
        /// XORs the six header bytes that come before the checksum byte and also stores the result
        /// in header.checksum. Example: 0xFA^0xAF=0x55, with id 0x01 that is 0x54, flags 0x80 give
        /// 0xD4, address 0xF0 gives 0x24, and length 0 leaves 0x24.
        /// </summary>
        public byte CalcHeaderChecksum()
        {
            byte sum = 0;

            sum = (byte)(header.sync_1 ^
                            header.sync_2 ^
                            header.id ^
                            header.flags ^
                            header.address ^
                            header.length);

            header.checksum = sum;
            return sum;
        }

        /// <summary>
        /// XORs every byte from offset 7 to the end, including the trailing checksum slot. The
        /// Format_ methods call it while that slot is still zero, so the slot adds nothing. On a
        /// finished frame the result is 0. A null buffer gives 0, and payloadChecksum is
        /// overwritten either way.
        /// </summary>
        public byte CalcPayloadChecksum()
        {
            byte sum = 0;

            if (packetBuffer != null)
            {
                for (uint i = PROTOCOL_PRO4_HEADER_SIZE; i < packetBuffer.Length; i++)
                    sum ^= packetBuffer[i];
            }

            payloadChecksum = sum;
            return sum;
        }

        public void FormatHeaderFromBuffer(byte[] headerBuffer)
        {
            // The buffer must hold more than 7 bytes; the parser passes its 10-byte header buffer.
            // Bytes 7 and 8 are read only when the length byte is 0xFF.
            if (headerBuffer.Length <= PROTOCOL_PRO4_HEADER_SIZE)
                throw new InvalidOperationException("Buffer size is not equal to PROTOCOL_PRO4_HEADER_SIZE");

            this.header.sync_1 = headerBuffer[0];
            this.header.sync_2 = headerBuffer[1];
            this.header.id = headerBuffer[PROTOCOL_PRO4_HEADER_ADDR_ID];
            this.header.flags = headerBuffer[PROTOCOL_PRO4_HEADER_ADDR_FLAGS];
            this.header.address = headerBuffer[PROTOCOL_PRO4_HEADER_ADDR_ADDRESS];
            this.header.length = headerBuffer[PROTOCOL_PRO4_HEADER_ADDR_LENGTH];
            this.header.checksum = headerBuffer[PROTOCOL_PRO4_HEADER_ADDR_XSUM];

            if (IsExtendedLength)
            {
                // The extended length is little-endian. Bytes 0x2C, 0x01 give 300, and the
                // expected check byte is 0x2C^0x01=0x2D, which the parser compares with byte 9.
                this.header.extended_length = headerBuffer[7];
                header.extended_length = header.extended_length + (headerBuffer[8] << 8);

                header.extended_length_checksum = (byte)(headerBuffer[7] ^ headerBuffer[8]);

            }
        }

        /// <summary>
        /// dataIndex counts from the start of the payload area, which follows a 7- or 10-byte
        /// header depending on IsExtendedLength. An index equal to the payload length is the
        /// trailing checksum slot, and any larger index throws.
        /// </summary>
        public void SetData(byte data, uint dataIndex)
        {
            uint start;

            if (IsExtendedLength)
                start = PROTOCOL_PRO4_EXTENDED_LENGTH_HEADER_SIZE;
            else
                start = PROTOCOL_PRO4_HEADER_SIZE;

            this.packetBuffer[start + dataIndex] = data;
        }

        public override String ToString()
        {
            String str = "";

            // Throws NullReferenceException when no buffer exists yet. The output looks like "0xFA
            // 0xAF ", ending with a space.
            foreach (byte c in this.packetBuffer)
                str += "0x" + c.ToString("X2") + " ";

            return str;
        }

        #region Accessors

        public byte[] PacketBuffer
        {
            get { return packetBuffer; }
        }

        public bool IsRequest
        {
            get
            {
                if (this.header.sync_1 == SYNC_REQUEST_1)
                    return true;
                else
                    return false;
            }
        }

        public bool IsResponse
        {
            get
            {
                if (this.header.sync_1 == SYNC_RESPONSE_1)
                    return true;
                else
                    return false;
            }
        }

        public bool IsExtendedLength
        {
            get { return (this.header.length == LENGTH_EXTENDED); }
        }

        /// <summary>
        /// Reads the byte right after the header, where Format_Response puts the device type; on a
        /// request this byte is the first payload byte instead.
        /// </summary>
        public byte DeviceType
        {
            get
            {
                if (IsExtendedLength)
                    return this.packetBuffer[PROTOCOL_PRO4_EXTENDED_LENGTH_HEADER_SIZE];
                else
                    return this.packetBuffer[PROTOCOL_PRO4_HEADER_SIZE];
            }
        }

        public bool IsDeviceSpecific
        {
            get
            {
                if ((this.header.flags & RESPONSE_TYPE_FLAG) == 0)
                    return true;
                else
                    return false;
            }
        }

        /// <summary>
        /// Example: flags 0x85 give 5, and flags 0x05 give -1 because the response-type bit is
        /// clear.
        /// </summary>
        public int ResponseLength
        {
            get
            {
                if ((this.header.flags & RESPONSE_TYPE_FLAG) == 0)
                    return -1;
                else
                {
                    return (this.header.flags & RESPONSE_LENGTH_MASK);
                }
            }
        }

        public bool IsMulticast
        {
            get
            {
                // ID_BROADCAST has this bit set, so a broadcast packet also reports as multicast.
                if ((this.header.id & ID_MULTICAST_FLAG) == ID_MULTICAST_FLAG)
                    return true;
                else
                    return false;
            }
        }

        public bool IsBroadcast
        {
            get
            {
                if (this.header.id == ID_BROADCAST)
                    return true;
                else
                    return false;
            }
        }

        /// <summary>
        /// For a request the data starts right after the header, so length 3 yields offsets 7 to 9,
        /// or 10 to 12 in an extended frame.
        /// </summary>
        public byte[] payload
        {
            get
            {
                int payload_start;
                int payload_size;

                if (IsExtendedLength)
                {
                    payload_start = (int)(this.IsResponse ? PROTOCOL_PRO4_EXTENDED_LENGTH_RESPONSE_DATA_PAYLOAD_START_INDEX : PROTOCOL_PRO4_EXTENDED_LENGTH_HEADER_SIZE);
                    payload_size = this.header.extended_length;
                }
                else
                {
                    payload_start = (int)(this.IsResponse ? PROTOCOL_PRO4_RESPONSE_DATA_PAYLOAD_START_INDEX : PROTOCOL_PRO4_REQUEST_DATA_PAYLOAD_START_INDEX);
                    payload_size = this.header.length;
                }

                // Responses drop the device type byte, so a response with length 5 yields 4 bytes
                // from offset 8 (from offset 11 in an extended frame). With a length of 0, Take(-1)
                // yields an empty array. Take also stops at the buffer end instead of throwing.
                if (this.IsResponse)
                    return this.packetBuffer.Skip(payload_start).Take(payload_size - 1).ToArray();
                else
                    return this.packetBuffer.Skip(payload_start).Take(payload_size).ToArray();
            }
        }

        #endregion

    }

    #region EventArgs

    /// <summary>
    /// Packet Event
    /// </summary>
    /// <remarks>
    /// This event occurs when a new packet has been
    /// successfully decoded and is ready for processing
    /// </remarks>

    public class Protocol_PRO4_Packet_EventArgs : EventArgs
    {
        public Protocol_PRO4_Packet_EventArgs(Protocol_PRO4_Packet p)
        {
            this.packet = p;
        }

        public Protocol_PRO4_Packet packet
        {
            get;
            private set;
        }
    }
    #endregion
    #region Class_Parser
    /// <summary>
    /// Holds one partly built frame at a time. A new packet object is created for each valid
    /// header, so a handler can keep the packet it receives.
    /// </summary>
    public class Protocol_PRO4_Parser
    {
        private Protocol_PRO4_Packet packet;
        private enum Parser_State
        {
            UNSYNC,
            PRO4_SYNC,
            PRO4_HEADER,
            PRO4_PAYLOAD,
            PRO4_XSUM,
            PRO4_EXTENDED_LENGTH,
        };
        private Parser_State parse_state;   // state of parser
        private byte[] packetHeaderBuf;     // used to store the packet header data as it is parsed
        /// <summary>
        /// Counts errors over the parser's whole life. Init does not reset it, and parse returns
        /// the running total.
        /// </summary>
        private uint err_cnt;               // number of parse errors detected
        private uint index;                 // current location within the frame
        /// <summary>
        /// Holds the running XOR. After a valid header it returns to 0, so from then on it covers
        /// only the payload.
        /// </summary>
        private byte checksum;               // used to hold frame checksum while parsing

        // Handler list
        private event EventHandler<Protocol_PRO4_Packet_EventArgs> PacketHandler;

        private void Init()
        {
            parse_state = Parser_State.UNSYNC;
            index = 0;
            // Sized for the 10-byte extended header so the same buffer serves both header kinds.
            packetHeaderBuf = new byte[Protocol_PRO4_Packet.PROTOCOL_PRO4_EXTENDED_LENGTH_HEADER_SIZE];
        }

        public Protocol_PRO4_Parser()
        {
            this.Init();
        }

        public Protocol_PRO4_Parser(CommPort port)
        {
            AttachedPort = port;
            this.Init();
        }

        /// <summary>
        /// Only stored here; parse takes its bytes from its argument, not from this port.
        /// </summary>
        public CommPort AttachedPort
        {
            get;
            protected set;
        }


        // Exposes the event handler for asynchronous operation
        public event EventHandler<Protocol_PRO4_Packet_EventArgs> PacketRx
        {
            // Subscribers go onto the private PacketHandler, which Handler invokes.
            add
            {
                PacketHandler += value;
            }
            remove
            {
                PacketHandler -= value;
            }
        }

        // Filter incoming bytes and return true if it should be inspected by the parser

        protected virtual bool Accept_ID(byte device_id, bool isResponse)
        {
            // The default accepts every id. An override that returns false makes the parser skip
            // storing and reporting that frame while it still steps through the frame's bytes.
            return true;
        }

        protected virtual void Handler(Protocol_PRO4_Packet packet)
        {
            // Safely invoke an event
            if (PacketHandler != null)
                PacketHandler(this, new Protocol_PRO4_Packet_EventArgs(packet));
        }

        //! Parse Varient
        public uint parse(byte[] inBuffer)
        {
            // Returns the cumulative error count, not just the errors from this call. One buffer
            // can hold several frames, and each one raises its own event.
            uint i;

            for (i = 0; i < inBuffer.Length; i++)
            {
                byte c = inBuffer[i];
                switch (parse_state)
                {
                    // New Sync
                    // Start Sync Detection
                    case Parser_State.UNSYNC:
                        // Every byte that is not a first sync byte counts as an error, so noise
                        // between frames raises the count.
                        if ((c == Protocol_PRO4_Packet.SYNC_REQUEST_1) ||
                            (c == Protocol_PRO4_Packet.SYNC_RESPONSE_1))
                        {
                            index = 0;
                            checksum = c;
                            packetHeaderBuf[index++] = c;
                            parse_state = Parser_State.PRO4_SYNC;
                        }
                        else
                        {
                            err_cnt++;
                        }
                        break;
                    // PRO4 Protocol Versions
                    case Parser_State.PRO4_SYNC:
                        // The second byte must belong to the same family as the first:
                        // SYNC_REQUEST_1 needs SYNC_REQUEST_2, and SYNC_RESPONSE_1 needs
                        // SYNC_RESPONSE_2.
                        if ((packetHeaderBuf[0] == Protocol_PRO4_Packet.SYNC_REQUEST_1 &&
                        c == Protocol_PRO4_Packet.SYNC_REQUEST_2)  ||
                        (packetHeaderBuf[0] == Protocol_PRO4_Packet.SYNC_RESPONSE_1 &&
                        c == Protocol_PRO4_Packet.SYNC_RESPONSE_2))
                        {
                            parse_state = Parser_State.PRO4_HEADER;
                            checksum ^= c;
                            packetHeaderBuf[index++] = c;
                        }
                        else
                        {
                            err_cnt++;
                            parse_state = Parser_State.UNSYNC;
                        }
                        break;

                    // Pack header including checksum

                    case Parser_State.PRO4_HEADER:

                        // Tag the rest of the header and put in a new packet
                        this.packetHeaderBuf[index++] = c;

                        // index reaches 7 when c is the header checksum byte; at that point
                        // checksum holds the XOR of the six bytes before it.
                        if (index == Protocol_PRO4_Packet.PROTOCOL_PRO4_HEADER_SIZE)
                        {
                            if (c == checksum)
                            {
                                // A length byte of 0xFF means three more header bytes follow, so
                                // the packet is built only after they arrive.
                                if (this.packetHeaderBuf[Protocol_PRO4_Packet.PROTOCOL_PRO4_HEADER_ADDR_LENGTH] == 
                                    Protocol_PRO4_Packet.LENGTH_EXTENDED)
                                {
                                    this.parse_state = Parser_State.PRO4_EXTENDED_LENGTH;
                                }
                                else
                                {
                                    packet = new Protocol_PRO4_Packet(packetHeaderBuf, false);
                                    index = 0;
                                    // Cleared so that the payload state takes the length byte as
                                    // the payload size.
                                    packet.header.extended_length = 0;
                                    // A zero-length frame skips the payload state and expects its
                                    // checksum byte next.
                                    if (packet.header.length > 0)
                                        parse_state = Parser_State.PRO4_PAYLOAD;
                                    else
                                        parse_state = Parser_State.PRO4_XSUM;
                                }
                            }
                            else
                            {
                                err_cnt++;
                                parse_state = Parser_State.UNSYNC;
                            }

                        }

                        // Runs after the comparison. When the header checksum matched, XORing it
                        // in leaves 0, so the payload checksum starts clean. Before index 7 this
                        // line builds up the running header XOR.
                        checksum ^= c;

                        break;

                    case Parser_State.PRO4_EXTENDED_LENGTH:
                        switch (index)
                        {
                            case 7:
                                this.packetHeaderBuf[index++] = c;
                                checksum ^= c;
                                break;
                            case 8:
                                this.packetHeaderBuf[index++] = c;
                                this.checksum ^= c;
                                break;
                            case 9:
                                this.packetHeaderBuf[index++] = c;
                                packet = new Protocol_PRO4_Packet(packetHeaderBuf, true);

                                // This is the XOR of bytes 7 and 8 as computed in
                                // FormatHeaderFromBuffer; for length 300 the byte must be 0x2D.
                                if (c == packet.header.extended_length_checksum)
                                {
                                    index = 0;
                                    // A zero length goes straight to the trailing checksum.
                                    parse_state = packet.header.extended_length > 0 ? Parser_State.PRO4_PAYLOAD : Parser_State.PRO4_XSUM;
                                    // Reset because the trailing checksum covers only the payload
                                    // bytes.
                                    checksum = 0;
                                }
                                else
                                {
                                    err_cnt++;
                                    parse_state = Parser_State.UNSYNC;
                                }

                                break;
                        }

                        break;

                    // Handle Extended Length Payloads
                    case Parser_State.PRO4_PAYLOAD:
                        // A frame the filter rejects is still counted to its end, so the parser
                        // resyncs after it.
                        if (this.Accept_ID(this.packet.header.id, this.packet.IsResponse))
                        {
                            this.packet.SetData(c, index);
                        }
                        index++;
                        this.checksum ^= c;

                        int payloadLength;
                        // For an extended frame the header length byte is 0xFF, so the 16-bit
                        // extended_length is used instead.
                        if (this.packet.header.extended_length > 0)
                            payloadLength = this.packet.header.extended_length;
                        else
                            payloadLength = this.packet.header.length;
                        if (index == payloadLength)
                            this.parse_state = Parser_State.PRO4_XSUM;

                        break;

                    // Check CRC on entire frame
                    case Parser_State.PRO4_XSUM:
                        // c must equal the XOR of all payload bytes; with an empty payload that
                        // value is 0.
                        if (c == checksum)
                        {
                            if (this.Accept_ID(this.packet.header.id, this.packet.IsResponse))
                            {
                                this.packet.payloadChecksum = checksum;
                                // Stores the checksum byte in the last slot so PacketBuffer holds
                                // the whole frame.
                                packet.SetData(c, this.index++);
                                // The handler runs before the state is reset, while packet still
                                // refers to this frame.
                                this.Handler(this.packet);
                            }
                        }
                        else
                        {
                            //Bad checksum
                            Console.WriteLine("Bad CheckSum");
                            this.err_cnt++;
                        }

                        // Whether the frame was good or bad, the next byte starts a new search for
                        // sync.
                        this.parse_state = Parser_State.UNSYNC;
                        break;

                    default:
                        this.parse_state = Parser_State.UNSYNC;
                        break;

                } // state

            }

            return err_cnt;
        } // parse

    }
    #endregion
}
#pragma warning restore 1591
