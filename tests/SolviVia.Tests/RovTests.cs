/*
 * Tests of the ROV device class with no link: each test sets controls or feeds replies through
 * HandleResponse_DeviceSpecific and HandleResponse_CSR, then reads the next queued packet or the
 * decoded values. RunningRov clears InitMode so the start-up reads are skipped, and each test
 * answers with reply type 1 and no data before reading the next command. Depths are checked as a
 * pressure difference times 0.009806652048217348.
 */
using System;
using System.Linq;
using SolviVia.Communication;
using Xunit;

namespace SolviVia.Tests
{
    public class RovTests
    {
        /// <summary>
        /// Reply type 1 with no data, given before each standard command is read.
        /// </summary>
        const int ACK = 1;

        static ROV RunningRov()
        {
            ROV rov = new ROV();
            rov.InitMode = false;
            return rov;
        }

        // yaw, pitch, roll, pressure, then the fields of the reply type
        static byte[] Attitude(short yaw, short pitch, short roll, ushort pressure, params byte[] rest)
        {
            return BitConverter.GetBytes(yaw).Concat(BitConverter.GetBytes(pitch)).Concat(BitConverter.GetBytes(roll))
                .Concat(BitConverter.GetBytes(pressure)).Concat(rest).ToArray();
        }

        [Fact]
        public void ControlsGoOutInTheStandardCommand()
        {
            ROV rov = RunningRov();
            rov.controlGains.Up = 0.8;
            rov.thruster[2].InvertThrusterRotation = true;
            rov.Control_HorizontalThrusters(1, 0);
            rov.Control_VerticalThruster(0.5);
            rov.mainLights.Control(0.5);
            rov.mainCamera.Control_Tilt(-30);
            rov.Control_SwitchCamera(1);
            rov.HandleResponse_DeviceSpecific(ACK, new byte[0]);

            Protocol_PRO4_Packet p = rov.NextPacketToSend;

            Assert.Equal(1, p.header.id);
            Assert.Equal((byte)CSR.CSR_ADDRESS.CSR_CONTROL_MOTOR1, p.header.address);
            // Expected: horizontal (1, 0) gives 50 on the first two thrusters; vertical 0.5 with
            // Up gain 0.8 gives 40, turned to -40 by the inverted third thruster; then lights 50,
            // tilt -30, byte 8 zero, camera 1, and five zero bytes.
            Assert.Equal(new byte[] { 50, 0, 50, 0, unchecked((byte)-40), 0xFF, 50, unchecked((byte)-30), 0, 1, 0, 0, 0, 0, 0 }, p.payload);

            // Horizontal (0, 1) gives 50 and -50; vertical -1 with Down gain 0.6 gives -60, sent
            // as 60 by the inverted thruster.
            rov.controlGains.Down = 0.6;
            rov.Control_HorizontalThrusters(0, 1);
            rov.Control_VerticalThruster(-1);
            rov.HandleResponse_DeviceSpecific(ACK, new byte[0]);

            Assert.Equal(new short[] { 50, -50, 60 },
                Enumerable.Range(0, 3).Select(i => BitConverter.ToInt16(rov.NextPacketToSend.payload, 2 * i)));

            // a byte register writes one byte, also at the last address
            CSR csr = new CSR();
            uint address = 239;
            csr.CSR_SetData(ref address, (byte)7);
            Assert.Equal(new byte[] { 7 }, csr.CSR_GetDataCopy(239, 1));
        }

        [Fact]
        public void TelemetryRepliesFillNavigationHealthAndPower()
        {
            ROV rov = RunningRov();
            // Not connected before any reply, connected once telemetry has arrived.
            Assert.False(rov.IsConnected);

            // Type 3 adds the water temperature 1234, read as 12.34. PressureOffset_Set then takes
            // 1000 as zero depth, so type 4 at 1100 gives 100 times the factor, along with
            // internal temperature 25, humidity 40 and power 77.
            rov.HandleResponse_DeviceSpecific(3, Attitude(90, -5, 7, 1000, BitConverter.GetBytes((short)1234)));
            rov.navigation.PressureOffset_Set();
            rov.HandleResponse_DeviceSpecific(4, Attitude(91, -5, 7, 1100, 25, 0, 40, 0, 77));

            Assert.Equal(new double[] { 91, -5, 7 }, new[] { rov.navigation.Yaw, rov.navigation.Pitch, rov.navigation.Roll });
            Assert.Equal(100 * 0.009806652048217348, rov.navigation.Depth, 6);
            Assert.Equal(12.34, rov.watertemp, 6);
            Assert.Equal(25, rov.health.InternalTemp);
            Assert.Equal(40, rov.health.InternalHumidity);
            Assert.Equal(77, rov.powerManager.PowerAvailable);
            Assert.True(rov.IsConnected);
        }

        [Fact]
        public void StartUpReadsConfigThenZeroesDepth()
        {
            ROV rov = new ROV();
            var description = new DeviceDescriptionPRO4 { DataStructVersionNumber = 1 };
            description.DeviceData.SN = "SN-0042";
            for (int r = 0; r < description.Revision.Length; r++)
                description.Revision[r] = "rev" + r;

            // Runs INIT_COMMANDS_USED + 1 requests, each with flags 0x80: the first
            // INIT_COMMANDS_USED / 2 read the config address and get the description, the rest
            // read address 0 and get empty replies. InitMode must hold until the last reply.
            for (int reply = 0; reply <= ROV.INIT_COMMANDS_USED; reply++)
            {
                Assert.True(rov.InitMode);
                Protocol_PRO4_Packet p = rov.NextPacketToSend;
                Assert.Equal(0x80, p.header.flags);
                if (reply < ROV.INIT_COMMANDS_USED / 2)
                {
                    Assert.Equal(Protocol_PRO4_Packet.ADDR_CONFIG_DATA, p.header.address);
                    rov.HandleResponse_CSR(p.header.address, description.Buffer);
                }
                else
                {
                    Assert.Equal(0, p.header.address);
                    // Only before the last register reply does type-2 telemetry at 1200 arrive,
                    // and depth stays measured from 1013, giving 187 times the factor.
                    if (reply == ROV.INIT_COMMANDS_USED)
                        rov.HandleResponse_DeviceSpecific(2, Attitude(0, 0, 0, 1200));
                    rov.HandleResponse_CSR(p.header.address, new byte[0]);
                }
            }

            Assert.False(rov.InitMode);
            Assert.Equal("SN-0042", rov.SN);
            Assert.Equal("rev0\nrev1\nrev2\nrev3\nrev4\nrev5\nrev6\nrev7", rov.HardwareComponentVersionString);
            Assert.Equal((1200 - 1013) * 0.009806652048217348, rov.navigation.Depth, 6);

            // later register replies, as in engine room mode, keep that zero
            rov.EngineRoomMode = true;
            rov.HandleResponse_CSR(102, BitConverter.GetBytes((ushort)1090));
            rov.HandleResponse_CSR(102, BitConverter.GetBytes((ushort)1090));
            Assert.Equal((1090 - 1013) * 0.009806652048217348, rov.navigation.Depth, 6);
        }

        [Fact]
        public void EngineRoomSendsFullCommandAndSavesParameters()
        {
            ROV rov = RunningRov();
            rov.EngineRoomMode = true;
            rov.thruster[0].Deadband = 0.1;
            rov.HandleResponse_DeviceSpecific(ACK, new byte[0]);
            Protocol_PRO4_Packet full = rov.NextPacketToSend;
            // In engine room mode the command is 90 bytes, and thruster 0's Deadband 0.1 goes out
            // as 100 at payload offset 20.
            Assert.Equal(90, full.payload.Length);
            Assert.Equal(100, BitConverter.ToInt16(full.payload, 20));

            // SaveParameters queues a write of 0x1234 at 0xEE and raises CommsTimeout to 2000
            // while the save is pending.
            rov.SaveParameters = true;
            rov.HandleResponse_DeviceSpecific(ACK, new byte[0]);
            Protocol_PRO4_Packet save = rov.NextPacketToSend;
            Assert.Equal(0xEE, save.header.address);
            Assert.Equal(0x1234, BitConverter.ToInt16(save.payload, 0));
            Assert.True(rov.SaveParametersOperationPending);
            Assert.Equal(2000u, rov.CommsTimeout);

            // Bytes 0x00, 0x12 read as 0x1200, so the save stays pending; 0x4321 completes it and
            // CommsTimeout goes back to 250.
            rov.HandleResponse_CSR(0xEE, new byte[] { 0x00, 0x12 });
            Assert.True(rov.SaveParametersOperationPending);
            rov.HandleResponse_CSR(0xEE, BitConverter.GetBytes((ushort)0x4321));
            Assert.True(rov.SaveParametersOperationComplete);
            Assert.Equal(250u, rov.CommsTimeout);
        }
    }
}
