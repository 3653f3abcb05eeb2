/*
 * Exercises the serial layer end to end against linked port pairs. Each test builds a Pair, which
 * starts a process joining a port name to its ".far" end and can have a Vehicle serve that far
 * end. The test then drives CommsManager, CommPort or an adapter on the near name and checks what
 * arrives. WaitFor polls a condition until a 20 s limit, and Read blocks on a background task for
 * an exact byte count until a 10 s limit. Every Pair sits in a using block, so the linking process
 * is ended even when an assertion throws. Some tests also touch static state
 * (CommPort.ForceStopEnumerating, USBDeviceDetect events), another reason they must not overlap.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SolviVia.Communication;
using SolviVia.Stubs;
using Xunit;

namespace SolviVia.Tests
{
    /// <summary>
    /// Through CommsManager over socat pairs in the working folder, the vehicle stand-in on the
    /// far end where a test asks for it. One class, so these run one at a time.
    /// </summary>
    public class SerialTests
    {
        /// <summary>
        /// Owns one port pair for one test; each test passes its own number, so no two tests share
        /// port names.
        /// </summary>
        sealed class Pair : IDisposable
        {
            public readonly string Port;
            /// <summary>
            /// Null when the pair is made without a vehicle; the tests that pass false never read
            /// it.
            /// </summary>
            public readonly Vehicle Vehicle;
            readonly Process socat;

            public Pair(int number, bool withVehicle)
            {
                Port = "COM" + number;
                // The returned process keeps the two ends linked and is kept so Dispose can hand
                // it back to EndPair.
                socat = Vehicle.MakePair(Port);
                if (withVehicle)
                {
                    Vehicle = new Vehicle();
                    // The vehicle answers on the far end, so whatever opens Port is talking to it.
                    Vehicle.Serve(Port + ".far");
                }
            }

            public FileStream FarEnd()
            {
                // A buffer size of 1 turns off FileStream buffering, so the tests' writes reach
                // the port without a Flush.
                return new FileStream(Port + ".far", FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
            }

            public void Dispose()
            {
                // Called through the static counterpart of MakePair, so it runs the same whether
                // or not a Vehicle was made.
                Vehicle.EndPair(socat, Port);
            }
        }

        /// <summary>
        /// Checks every 50 ms and fails with the given description after 20 s, so a condition that
        /// never holds is checked about 400 times.
        /// </summary>
        static void WaitFor(Func<bool> condition, string what)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < 20000, "timed out waiting for " + what);
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked, so the loop adds up until count arrive;
        /// running it as a task lets the caller give up on a read that never returns.
        /// </summary>
        static byte[] Read(FileStream stream, int count)
        {
            Task<byte[]> read = Task.Run(() =>
            {
                byte[] buffer = new byte[count];
                for (int got = 0; got < count; )
                    got += stream.Read(buffer, got, count - got);
                return buffer;
            });
            // On timeout the test fails, and the blocked task is left running.
            Assert.True(read.Wait(10000), "nothing came back");
            return read.Result;
        }

        [Fact]
        public void VehicleStartsUpReportsAndDives()
        {
            using (Pair pair = new Pair(61, true))
            {
                ROV rov = new ROV();
                CommsManager comms = new CommsManager();
                comms.AttachDevice(rov);
                comms.Start(pair.Port);

                // The serial number and joined revisions are compared only after InitMode clears,
                // so init must already have filled them from the vehicle.
                WaitFor(() => !rov.InitMode, "init");
                Assert.Equal(pair.Vehicle.Description.DeviceData.SN, rov.SN);
                // The ROV's version string is expected to be the revision entries joined with
                // "\n".
                Assert.Equal(string.Join("\n", pair.Vehicle.Description.Revision), rov.HardwareComponentVersionString);

                rov.Control_HorizontalThrusters(0, 1);
                // A negative vertical command is expected to drive depth upward past 0.5, with yaw
                // passing 5 from the horizontal command.
                rov.Control_VerticalThruster(-1);
                WaitFor(() => rov.navigation.Depth > 0.5 && rov.navigation.Yaw > 5, "depth and heading");
                Assert.InRange(rov.watertemp, 1, 14.99);
                Assert.True(rov.IsConnected);

                // Stop returns the name of the port it was using.
                Assert.Equal(pair.Port, comms.Stop());
            }
        }

        [Fact]
        public void RepliesAreRoutedByNodeAndMissesCounted()
        {
            using (Pair pair = new Pair(62, true))
            {
                // Node 2 is expected to get replies from the vehicle and node 9 none.
                PAM_AccessoryModule served = new PAM_AccessoryModule { NetworkID = 2 };
                PAM_AccessoryModule absent = new PAM_AccessoryModule { NetworkID = 9 };
                served.Control_Servo_actual(0.5);
                CommsManager comms = new CommsManager();
                comms.AttachDevice(served);
                comms.AttachDevice(absent);
                comms.Start(pair.Port);
                // Devices can no longer be attached once Start has run.
                Assert.Throws<InvalidOperationException>(() => comms.AttachDevice(new PAM_AccessoryModule { NetworkID = 5 }));

                // Waits for three misses in a row on node 9 and three events on node 2.
                WaitFor(() => absent.ConsecutiveMissedResponseCount >= 3 && served.EventCount >= 3, "misses and replies");
                comms.Stop();

                // Replies keep the served node's miss count at zero.
                Assert.Equal(0ul, served.ConsecutiveMissedResponseCount);
                Assert.Equal(3.0, served.Analog, 6);
                // No event reaches node 9, so replies go only to the device with the matching
                // NetworkID.
                Assert.Equal(0, absent.EventCount);
            }
        }

        [Fact]
        public void PortReopenedPolledLeavesDataToPoll()
        {
            using (Pair pair = new Pair(70, false))
            using (FileStream farEnd = pair.FarEnd())
            {
                CommPort port = new CommPort();
                Assert.True(port.Open(pair.Port));
                // Open and OpenPolled run on the same port object, one after the other.
                Assert.True(port.OpenPolled(pair.Port));

                farEnd.Write(new byte[] { 1, 2, 3 });
                // time enough for an event handler left from the first Open to take them
                Thread.Sleep(500);
                // The three bytes must be counted and left in RxData for polling, not taken by the
                // earlier Open.
                WaitFor(() => port.RxCount == 3, "the bytes");
                Assert.Equal(new byte[] { 1, 2, 3 }, port.RxData);
                port.Close();
            }
        }

        [Fact]
        public void PassThroughReachesSerialNodeAndBack()
        {
            using (Pair link = new Pair(63, true))
            using (Pair client = new Pair(64, false))
            using (FileStream clientEnd = client.FarEnd())
            {
                // The adapter listens on the client pair while CommsManager drives the link pair,
                // where the vehicle serves.
                Protocol_PRO4_InterfaceAdapter adapter = new Protocol_PRO4_InterfaceAdapter { NetworkID = 3, CommsTimeout = 250 };
                Assert.True(adapter.Open(client.Port, CommPort.DefaultBaudRate));
                CommsManager comms = new CommsManager();
                comms.AttachDevice(adapter);
                comms.Start(link.Port);

                clientEnd.Write(new byte[] { 1, 2, 3, 250 });
                // Bytes written by the client are expected back, unchanged, on the same client end
                // after passing over the link.
                Assert.Equal(new byte[] { 1, 2, 3, 250 }, Read(clientEnd, 4));

                comms.Stop();
                adapter.Close();
            }
        }

        [Fact]
        public void SmartTetherPassesOtherBytesOnRaw()
        {
            using (Pair link = new Pair(65, false))
            using (Pair client = new Pair(66, false))
            using (FileStream linkEnd = link.FarEnd())
            using (FileStream clientEnd = client.FarEnd())
            {
                // No vehicle serves the link, so nothing there answers; the tether is expected to
                // copy client bytes onto the link as they are.
                InterfaceAdapter_KCF_SmartTether tether = new InterfaceAdapter_KCF_SmartTether { ROV = new ROV() };
                Assert.True(tether.Open(client.Port, CommPort.DefaultBaudRate));
                CommsManager comms = new CommsManager();
                comms.AttachDevice(tether);
                comms.Start(link.Port);

                clientEnd.Write(new byte[] { 0x41, 0x42, 0x43 });
                Assert.Equal(new byte[] { 0x41, 0x42, 0x43 }, Read(linkEnd, 3));

                comms.Stop();
                tether.Close();
            }
        }

        [Fact]
        public void StopWhileSavePendingClosesThePort()
        {
            using (Pair pair = new Pair(67, false))
            {
                // Init is skipped and a save is requested at once, so a save is already pending
                // when Stop is called.
                ROV rov = new ROV { InitMode = false, EngineRoomMode = true, SaveParameters = true };
                CommsManager comms = new CommsManager();
                comms.AttachDevice(rov);
                comms.Start(pair.Port);
                WaitFor(() => rov.SaveParametersOperationPending, "the save");

                Assert.Equal(pair.Port, comms.Stop());
                // Stopping during a save must not leave port enumeration forced to stop.
                Assert.False(CommPort.ForceStopEnumerating);
                string pty = new FileInfo(pair.Port).LinkTarget;
                // The port name is a link to a pty; scanning this process's open descriptors under
                // /proc shows when that pty is really closed.
                WaitFor(() => !Directory.GetFiles("/proc/self/fd").Any(fd => new FileInfo(fd).LinkTarget == pty), "the port to close");
            }
        }

        [Fact]
        public void AutoDetectionFindsTheVehicle()
        {
            using (Pair pair = new Pair(68, false))
            {
                ROV rov = new ROV();
                CommsManager comms = new CommsManager();
                comms.AttachDevice(rov);
                comms.Start("AUTO");
                // With nothing serving the far end, the AUTO search finds no vehicle, and Stop
                // returns null.
                Thread.Sleep(1200);
                Assert.Null(comms.Stop());

                Vehicle vehicle = new Vehicle();
                // This vehicle is not the Pair's own, so it is not ended by the Pair's Dispose.
                vehicle.Serve(pair.Port + ".far");
                comms.Start("AUTO");
                WaitFor(() => !rov.InitMode, "init");
                Assert.Equal(vehicle.Description.DeviceData.SN, rov.SN);
                Assert.Equal(pair.Port, comms.Stop());
            }
        }

        [Fact]
        public void PlugAndUnplugAreReported()
        {
            // Each handler counts its event; "either" counts both plug and unplug.
            int connected = 0, disconnected = 0, either = 0;
            Action onConnected = () => connected++, onDisconnected = () => disconnected++, onEither = () => either++;
            USBDeviceDetect.DeviceConnected += onConnected;
            USBDeviceDetect.DeviceDisconnected += onDisconnected;
            USBDeviceDetect.DeviceConnectedOrDisconnected += onEither;
            USBDeviceDetect.Start();
            try
            {
                // Creating the Pair counts as a plug and disposing it as an unplug.
                using (new Pair(69, false))
                    WaitFor(() => connected == 1 && either == 1, "the plug");
                WaitFor(() => disconnected == 1 && either == 2, "the unplug");
                // The unplug must not raise a second connect.
                Assert.Equal(1, connected);
            }
            finally
            {
                // Detection is stopped and the static events unhooked, so these counters don't
                // keep catching events from later tests.
                USBDeviceDetect.Stop();
                USBDeviceDetect.DeviceConnected -= onConnected;
                USBDeviceDetect.DeviceDisconnected -= onDisconnected;
                USBDeviceDetect.DeviceConnectedOrDisconnected -= onEither;
            }
        }
    }
}
