// The library's example: plays the pilot program's part for a few seconds.
// Start: dotnet run --project examples/Pilot -- COM5   (or AUTO, the default)
using System;
using System.Threading;
using SolviVia;
using SolviVia.Communication;

namespace Pilot
{
    class Program
    {
        static void Main(string[] args)
        {
            ROV rov = new ROV();
            Manipulator gripper = new Manipulator();
            CommsManager comms = new CommsManager();
            comms.AttachDevice(rov);
            comms.AttachDevice(gripper);
            // Both devices are attached before Start, which takes the port from the first argument
            // or, with none, "AUTO".
            comms.Start(args.Length > 0 ? args[0] : "AUTO");

            // Waits in 100 ms steps while the ROV is in init mode, so the serial number and
            // version string are printed only after start-up ends.
            while (rov.InitMode)
                Thread.Sleep(100);
            Console.WriteLine("SN " + rov.SN);
            Console.WriteLine(rov.HardwareComponentVersionString);

            rov.mainLights.Control(0.5);
            // Each of the six one-second passes repeats the same thrust targets; the gripper opens
            // in passes 0 to 2 and closes in 3 to 5, and the other direction gets 0 each time.
            for (int second = 0; second < 6; second++)
            {
                rov.Control_VerticalThruster(-0.5);
                rov.Control_HorizontalThrusters(0.5, 0.1);
                gripper.Control_Open(second < 3 ? 1 : 0);
                gripper.Control_Close(second < 3 ? 0 : 1);
                Thread.Sleep(1000);
                // Depth and water temperature go through PhysicalUnits and are printed beside that
                // unit's symbol.
                Console.WriteLine("depth {0:F2} {1}, heading {2}, water {3:F2} {4}, connected {5}",
                    PhysicalUnits.Length(rov.navigation.Depth), PhysicalUnits.Length_Symbol, rov.navigation.Yaw,
                    PhysicalUnits.Temp(rov.watertemp), PhysicalUnits.Temp_Symbol, rov.IsConnected);
            }

            Console.WriteLine("stopped " + comms.Stop());
        }
    }
}
