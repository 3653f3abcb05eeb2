/*
 * Tests settings and value helpers: quick command parsing and timed replay on Camera, round-trips
 * of a dictionary of device descriptions through ConfigurationFile, packing of descriptions into
 * their binary Buffer, and unit conversion for display. A module initializer points the data
 * folder into a temp folder for this process before any test code runs and deletes it on exit, so
 * files saved here stay out of the user's data. Description builds a PRO4 description with its
 * fields set, shared by two tests. The unit test switches the static output system and puts SI
 * back in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Xunit;

namespace SolviVia.Tests
{
    /// <summary>
    /// Hands KnowDevices.types to the serializer so values of the derived description types can be
    /// written and read back.
    /// </summary>
    public class DeviceDictionary : SerializableDictionary<string, DeviceDescriptionData>
    {
        public DeviceDictionary()
        {
            AdditionalTypes = KnowDevices.types;
        }
    }

    public class SettingsTests
    {
        // ConfigurationFile writes beside the user's local application data (its paths use
        // backslashes): point that into a folder of the tests' own, removed when they end.
        [ModuleInitializer]
        internal static void UseOwnSettingsFolder()
        {
            // The process id keeps separate test runs in separate folders.
            string folder = Path.Combine(Path.GetTempPath(), "solvivia-tests-" + Environment.ProcessId);
            // On Linux, .NET takes the local application data folder from XDG_DATA_HOME, which
            // moves where ConfigurationFile writes.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(folder, "share"));
            AppDomain.CurrentDomain.ProcessExit += (s, e) =>
            {
                // The folder exists only if some test saved a file.
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
            };
        }

        static DeviceDescriptionPRO4 Description()
        {
            var d = new DeviceDescriptionPRO4 { DataStructVersionNumber = 1, firmware = "fw", ModelShortID = "m", ModelID = "model", bootloader = "bl", BurnCmd = "burn" };
            d.DeviceData.SN = "SN-7";
            d.DeviceData.DeviceType = 1;
            d.DeviceData.ValidAppDataFlag = 5;
            // Each entry gets its own index, so a round-trip can check one slot, e.g. Revision[7]
            // is "rev 7".
            for (int r = 0; r < d.Revision.Length; r++)
                d.Revision[r] = "rev " + r;
            return d;
        }

        [Fact]
        public void QuickCommandsParseSaveLoadAndRun()
        {
            var command = new Camera.QuickCommand { ShortName = "up2", Description = "menu up up", Command = "M-UU" };
            // "M-UU" is expected to parse into MENU, UP, UP.
            Assert.Equal(new[] { Camera.CameraButtonCommands.MENU, Camera.CameraButtonCommands.UP, Camera.CameraButtonCommands.UP },
                command.GetMenuCommands());

            Camera saved = new Camera { QuickCommands = new List<Camera.QuickCommand> { command } };
            saved.SaveQuickCommands("quick-test.config");
            Camera camera = new Camera();
            // Loading into a fresh Camera shows the command came from the file, not from memory.
            Assert.True(camera.LoadQuickCommands("quick-test.config"));
            Assert.Equal("M-UU", camera.QuickCommands.Single().Command);

            camera.InvokeCameraQuickCommand(0);
            var pressed = new List<Camera.CameraButtonCommands>();
            // RunQuickCommand is polled every 20 ms until it returns true, and each change of
            // ManualButtonState is recorded once.
            while (!camera.RunQuickCommand())
            {
                if (pressed.Count == 0 || pressed.Last() != camera.ManualButtonState)
                    pressed.Add(camera.ManualButtonState);
                Thread.Sleep(20);
            }
            // The state left when the command finishes is recorded too.
            pressed.Add(camera.ManualButtonState);

            // RESET comes between each press, so every button is released before the next one is
            // pressed.
            Assert.Equal(new[] { Camera.CameraButtonCommands.RESET, Camera.CameraButtonCommands.MENU, Camera.CameraButtonCommands.RESET,
                Camera.CameraButtonCommands.UP, Camera.CameraButtonCommands.RESET, Camera.CameraButtonCommands.UP }, pressed);
            Assert.False(camera.CameraQuickCommandRunning);
        }

        [Fact]
        public void ConfigurationFileRoundTripsDictionaryOfDescriptions()
        {
            var file = new ConfigurationFile<DeviceDictionary> { SubDirectory = "Devices" };
            // A file that doesn't exist makes Load return false rather than throw.
            Assert.False(file.Load("missing.config"));

            var devices = new DeviceDictionary();
            devices["rov"] = Description();
            devices["pam"] = new DeviceDescriptionPAM { DataStructVersionNumber = 3 };
            devices["pam"].DeviceData.SN = "PAM-3";
            file.SaveFile("devices.config", devices, KnowDevices.types);

            var loaded = new ConfigurationFile<DeviceDictionary> { SubDirectory = "Devices" };
            Assert.True(loaded.Load("devices.config", KnowDevices.types));
            // The value must come back as its derived type, not as the base description.
            var rov = Assert.IsType<DeviceDescriptionPRO4>(loaded.Data["rov"]);
            Assert.Equal("SN-7", rov.DeviceData.SN);
            Assert.Equal("rev 7", rov.Revision[7]);
            Assert.Equal(3u, Assert.IsType<DeviceDescriptionPAM>(loaded.Data["pam"]).DataStructVersionNumber);
        }

        [Fact]
        public void DescriptionsRoundTripTheirBinaryLayouts()
        {
            DeviceDescriptionPRO4 original = Description();
            // Setting Buffer on a new description unpacks every field from the other's bytes.
            var copy = new DeviceDescriptionPRO4 { Buffer = original.Buffer };
            // A PRO4 description packs to 292 bytes.
            Assert.Equal(292, original.Buffer.Length);
            Assert.Equal("SN-7", copy.DeviceData.SN);
            Assert.Equal(5u, copy.DeviceData.ValidAppDataFlag);
            Assert.Equal(1u, copy.DataStructVersionNumber);
            Assert.Equal(original.Revision, copy.Revision);

            var clone = (DeviceDescriptionPRO4)original.Clone();
            Assert.Equal(original.Buffer, clone.Buffer);

            // a description with nothing set yet packs and clones too
            var empty = new DeviceDescriptionPRO4();
            // A description left at its defaults still packs, and its clone gives the same bytes.
            Assert.Equal(empty.Buffer, ((DeviceDescriptionPRO4)empty.Clone()).Buffer);

            var pam = new DeviceDescriptionPAM { DataStructVersionNumber = 2 };
            pam.DeviceData.SN = "PAM-1";
            var pamCopy = new DeviceDescriptionPAM { Buffer = pam.Buffer };
            Assert.Equal("PAM-1", pamCopy.DeviceData.SN);
            Assert.Equal(2u, pamCopy.DataStructVersionNumber);
        }

        [Fact]
        public void UnitsConvertForDisplayAndBack()
        {
            // Under SI, temperatures pass through unchanged.
            Assert.Equal(20, PhysicalUnits.Temp(20));
            Assert.Equal("m", PhysicalUnits.Length_Symbol);
            PhysicalUnits.SystemForOutput = PhysicalUnits.UnitSystem.American;
            try
            {
                // 100 °C is 212 °F, and 3.048 m is 10 ft at 0.3048 m per foot.
                Assert.Equal(212, PhysicalUnits.Temp(100), 6);
                Assert.Equal(100, PhysicalUnits.TempInverse(212), 6);
                Assert.Equal("\u00b0F", PhysicalUnits.Temp_Symbol);
                Assert.Equal(10, PhysicalUnits.Length(3.048), 6);
                Assert.Equal(3.048, PhysicalUnits.LengthInverse(10), 6);
                Assert.Equal("ft", PhysicalUnits.Length_Symbol);
            }
            finally
            {
                // SystemForOutput is static, so it is set back to SI even if an assertion fails,
                // or later tests would see American units.
                PhysicalUnits.SystemForOutput = PhysicalUnits.UnitSystem.SI;
            }
            Assert.Equal("\u00b0C", PhysicalUnits.Temp_Symbol);
            Assert.Equal(20, PhysicalUnits.TempInverse(20));
        }
    }
}
