/*
 * Tests of PRO4 framing: packets made by Build_Request and Build_Response, and frames fed to
 * Protocol_PRO4_Parser, whose PacketRx handler collects each packet raised. Parse feeds its
 * buffers in order to one parser, so a frame split over buffers must be joined by that parser.
 * ExtendedResponse hand-builds an extended-length frame, and NodeTwoParser narrows the ids the
 * parser accepts.
 */
using System.Collections.Generic;
using System.Linq;
using SolviVia.Communication;
using Xunit;

namespace SolviVia.Tests
{
    public class ProtocolTests
    {
        class NodeTwoParser : Protocol_PRO4_Parser
        {
            /// <summary>
            /// Accepting only id 2 makes the parser pass over frames for any other node.
            /// </summary>
            protected override bool Accept_ID(byte device_id, bool isResponse)
            {
                return device_id == 2;
            }
        }

        /// <summary>
        /// Builds a response frame: sync 0xFD 0xDF, id 1, flags 0x80, address 247, length byte
        /// 0xFF, the header's XOR, then the length low byte first, high byte and their XOR (300
        /// gives 0x2C, 0x01, 0x2D), the data and its XOR.
        /// </summary>
        static byte[] ExtendedResponse(byte[] data)
        {
            var frame = new List<byte> { 0xFD, 0xDF, 1, 0x80, 247, 0xFF };
            frame.Add((byte)(0xFD ^ 0xDF ^ 1 ^ 0x80 ^ 247 ^ 0xFF));
            frame.AddRange(new byte[] { (byte)data.Length, (byte)(data.Length >> 8), (byte)(data.Length ^ (data.Length >> 8)) });
            frame.AddRange(data);
            // The seed 0 lets empty data give a checksum of 0.
            frame.Add(data.Aggregate((byte)0, (x, b) => (byte)(x ^ b)));
            return frame.ToArray();
        }

        static List<Protocol_PRO4_Packet> Parse(params byte[][] buffers)
        {
            var received = new List<Protocol_PRO4_Packet>();
            var parser = new Protocol_PRO4_Parser();
            parser.PacketRx += (s, e) => received.Add(e.packet);
            foreach (byte[] b in buffers)
                parser.parse(b);
            return received;
        }

        [Fact]
        public void RequestCarriesChecksumsAndPayloadFromOffsetSeven()
        {
            Assert.Equal(0x24, Protocol_PRO4_Packet.Build_Request(1, 0x80, 0xF0, null).PacketBuffer[6]);

            Protocol_PRO4_Packet p = Protocol_PRO4_Packet.Build_Request(1, 0x7F, 240, new byte[] { 0x41, 0x42 });
            // The last byte is the XOR of the payload: 0x41 ^ 0x42 = 0x03.
            Assert.Equal(0x41 ^ 0x42, p.PacketBuffer.Last());
            Assert.Equal(new byte[] { 0x41, 0x42 }, p.payload);
        }

        [Fact]
        public void ResponseSplitOverTwoBuffersIsRaisedOnce()
        {
            // The device type 1 is passed apart from the payload and comes back as DeviceType, not
            // in payload.
            byte[] frame = Protocol_PRO4_Packet.Build_Response(1, 3, 0, 1, new byte[] { 10, 20, 30 }).PacketBuffer;

            // The first buffer stops inside the 6-byte header, so the parser has to keep it until
            // the rest arrives.
            var received = Parse(frame.Take(5).ToArray(), frame.Skip(5).ToArray());

            Assert.Single(received);
            Assert.Equal(new byte[] { 10, 20, 30 }, received[0].payload);
            Assert.Equal(1, received[0].DeviceType);
        }

        [Fact]
        public void ExtendedLengthFrameIsParsed()
        {
            // the device type, then 299 bytes of payload
            byte[] data = Enumerable.Range(0, 300).Select(i => (byte)(i + 7)).ToArray();

            // An empty extended frame right after the long one must be raised too, with an empty
            // payload.
            var received = Parse(ExtendedResponse(data), ExtendedResponse(new byte[0]));

            Assert.Equal(2, received.Count);
            Assert.True(received[0].IsExtendedLength);
            Assert.Equal(300, received[0].header.extended_length);
            Assert.Equal(7, received[0].DeviceType);
            Assert.Equal(data.Skip(1), received[0].payload);
            Assert.Empty(received[1].payload);
        }

        [Fact]
        public void FrameWithBadPayloadChecksumIsDropped()
        {
            byte[] frame = Protocol_PRO4_Packet.Build_Response(1, 3, 0, 1, new byte[] { 10, 20 }).PacketBuffer;
            // Flipping bits of the last byte spoils the payload checksum; the good frame with id 2
            // that follows must still be raised.
            frame[frame.Length - 1] ^= 0x55;
            byte[] good = Protocol_PRO4_Packet.Build_Response(2, 3, 0, 1, new byte[] { 5 }).PacketBuffer;

            var received = Parse(frame, good);

            Assert.Single(received);
            Assert.Equal(2, received[0].header.id);

            // a frame that the id filter turns away is passed over, and the next one is raised
            var filtered = new List<Protocol_PRO4_Packet>();
            var parser = new NodeTwoParser();
            parser.PacketRx += (s, e) => filtered.Add(e.packet);
            // The refused id-1 frame and the accepted id-2 frame arrive in one buffer.
            parser.parse(Protocol_PRO4_Packet.Build_Response(1, 3, 0, 1, new byte[] { 10, 20 }).PacketBuffer.Concat(good).ToArray());
            Assert.Equal(2, Assert.Single(filtered).header.id);
        }
    }
}
