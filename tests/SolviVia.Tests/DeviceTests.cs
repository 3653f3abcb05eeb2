/*
 * Unit tests that drive device classes with no port: each test calls control or response methods,
 * then reads the packet the device offers next or the values it decoded. The gripper test depends
 * on timing, since it waits for a motion packet to be offered again. The accessory tests step the
 * servo with UpdateCSR and feed register replies by hand. The pass-through test queues writes and
 * feeds a reply in two halves. The smart-tether test pushes a poll through Port_ReceivedData and
 * reads back the bytes it answers with.
 */
using System;
using System.Linq;
using System.Threading;
using SolviVia.Communication;
using Xunit;

namespace SolviVia.Tests
{
    public class DeviceTests
    {
        [Fact]
        public void GripperSendsMotionCodeWithRetries()
        {
            Manipulator m = new Manipulator();
            Assert.Equal(0u, m.CountPacketsToSend);

            m.Control_Open(1);
            Assert.Equal(1u, m.CountPacketsToSend);
            Protocol_PRO4_Packet p = m.NextPacketToSend;
            // The command goes to node 66 with flags 0, and its motion code sits in payload byte
            // 6: 3 while opening.
            Assert.Equal(66, p.header.id);
            Assert.Equal(0, p.header.flags);
            Assert.Equal(3, p.payload[6]);

            // Reading NextPacketToSend took the packet off the queue; 150 ms later the same open
            // code is queued again.
            Assert.Equal(0u, m.CountPacketsToSend);
            Thread.Sleep(150);
            Assert.Equal(1u, m.CountPacketsToSend);
            Assert.Equal(3, m.NextPacketToSend.payload[6]);

            // Close(0) leaves the gripper opening; only Open(0) stops it (code 0), and Close(1)
            // then gives code 2.
            m.Control_Close(0);
            Assert.True(m.IsOpening);
            m.Control_Open(0);
            Assert.Equal(0, m.NextPacketToSend.payload[6]);
            m.Control_Close(1);
            Assert.Equal(2, m.NextPacketToSend.payload[6]);
        }

        [Fact]
        public void AccessoryServoKeepsDeadBandLimitsAndSlew()
        {
            PAM_AccessoryModule pam = new PAM_AccessoryModule();
            // A target of 0.05 falls in the dead band and becomes 0, and ±0.9 is clamped to ±0.75.
            pam.Control_Servo(0.05);
            Assert.Equal(0, pam.ServoTarget);
            pam.Control_Servo(-0.9);
            Assert.Equal(-0.75, pam.ServoTarget);
            pam.Control_Servo(0.9);
            Assert.Equal(0.75, pam.ServoTarget);

            // With Slew 0.25 each UpdateCSR moves Servo 0.25 toward the target: 0, 0.25, 0.5,
            // 0.75.
            pam.Slew = 0.25;
            pam.UpdateCSR();
            Assert.Equal(0.25, pam.Servo, 6);
            pam.UpdateCSR();
            pam.UpdateCSR();
            Assert.Equal(0.75, pam.Servo, 6);
            // the command carries the servo written before the last step: 500 thousandths
            Assert.Equal(new byte[] { 0, 0, 0xF4, 0x01 }, pam.NextPacketToSend.payload.Take(4));
        }

        [Fact]
        public void AccessoryDecodesRegistersAndDropsPayloadPastImage()
        {
            PAM_AccessoryModule pam = new PAM_AccessoryModule();
            // From offset 0: direction 0x0F, data 0x05, two zero bytes, timer -1, analog 3300
            // thousandths (3.3 after decoding), event count 7.
            byte[] regs = new byte[] { 0x0F, 0x05, 0, 0 }.Concat(BitConverter.GetBytes((short)-1))
                .Concat(BitConverter.GetBytes((ushort)3300)).Concat(BitConverter.GetBytes(7u)).ToArray();

            pam.HandleResponse_CSR(0, regs);
            // A 5-byte reply at 236 must neither throw nor change the values decoded from the
            // first reply.
            pam.HandleResponse_CSR(236, new byte[5]);

            Assert.Equal(0x0F, pam.GPIO_DIRECTION);
            Assert.Equal(0x05, pam.GPIO_DATA);
            Assert.Equal(-1, pam.TimerOut);
            Assert.Equal(3.3, pam.Analog, 6);
            Assert.Equal(7, pam.EventCount);
        }

        [Fact]
        public void PassThroughQueuesBytesAndCountsTheReply()
        {
            var adapter = new Protocol_PRO4_InterfaceAdapter { NetworkID = 3, ImmediateOutput = false, ExpectedResponseLength = 4 };
            adapter.Write(new byte[] { 1, 2, 3 });
            Assert.Equal(1u, adapter.CountPacketsToSend);

            Protocol_PRO4_Packet p = adapter.NextPacketToSend;
            Assert.Equal(Protocol_PRO4_Packet.ADDR_CUSTOM_COMMAND, p.header.address);
            Assert.Equal(0xFF, p.header.flags);
            Assert.Equal(new byte[] { 1, 2, 3 }, p.payload);

            // With ExpectedResponseLength 4 the first 2-byte reply returns false; the second
            // completes 4 bytes, returns true, and Read gives both halves joined.
            Assert.False(adapter.HandleResponse_DeviceSpecific(0, new byte[] { 9, 8 }));
            Assert.True(adapter.HandleResponse_DeviceSpecific(0, new byte[] { 7, 6 }));
            Assert.Equal(new byte[] { 9, 8, 7, 6 }, adapter.Read);

            // MaxRxCount shows in the flags: 0x80 | 20 = 0x94.
            adapter.MaxRxCount = 20;
            adapter.Write(5);
            Assert.Equal(0x80 | 20, adapter.NextPacketToSend.header.flags);

            // Once HostInitiatedComms is on, nothing is offered, even with a packet written
            // before.
            adapter.HostInitiatedComms = true;
            Assert.Equal(0u, adapter.CountPacketsToSend);
            Assert.Null(adapter.NextPacketToSend);
        }

        [Fact]
        public void SmartTetherAnswersPollWithHeadingAndDepth()
        {
            ROV rov = new ROV();
            rov.navigation.Depth = 12.7;
            var tether = new InterfaceAdapter_KCF_SmartTether { ROV = rov, ImmediateOutput = false };

            // Depth 12.7 goes out as 12 (0x00, 0x0C) in bytes 8 and 9, and all the reply's bytes
            // sum to 0 mod 256.
            tether.Port_ReceivedData(null, new CommPort.DataReceivedArgs(new byte[] { 0x01, 0x00 }));

            byte[] reply = tether.Read;
            Assert.Equal(new byte[] { 0x80, (byte)'I', 0x80, 0x00, 0, 0, 0, 0, 0x00, 0x0C, 0, 0 }, reply.Take(12));
            Assert.Equal(0, reply.Sum(b => b) % 256);

            // heading 180 sends the largest sin field, not the one of heading 0
            rov.navigation.Yaw = 180;
            tether.Port_ReceivedData(null, new CommPort.DataReceivedArgs(new byte[] { 0x01, 0x00 }));
            Assert.Equal(new byte[] { 0x7F, 0xFF }, tether.Read.Skip(2).Take(2));
        }
    }
}
