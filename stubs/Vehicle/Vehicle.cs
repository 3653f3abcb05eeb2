// Stand-in for the vehicle, which is not here: a console program that makes a pseudo-terminal
// pair with socat (COM<n> in the current folder for the topside, COM<n>.far for itself) and
// answers PRO4 requests on the far end as the vehicle (node 1), its gripper (node 66), an
// accessory module (node 2) and a serial node behind it (node 3) would, until Ctrl+C.
// Start: dotnet run --project stubs/Vehicle -- COM5
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using SolviVia.Communication;

namespace SolviVia.Stubs
{
    public class Vehicle
    {
        const byte ROV_ID = 1, ACCESSORY_ID = 2, SERIAL_NODE_ID = 3, GRIPPER_ID = 66;
        const double SURFACE_MBAR = 1013;
        // Offsets in the vehicle's register image, as ROV.PropagateCSR reads it.
        const int POWER_AVAILABLE = 95, PRESSURE = 102, YAW = 104, WATER_TEMP = 122, INTERNAL_TEMP = 130, HUMIDITY = 132, SAVE = 0xEE;

        readonly byte[] registers = new byte[240];
        readonly byte[] accessory = new byte[12];
        readonly byte[] commands = new byte[11];
        byte[] savedSettings;
        int gripper = -1;
        double pressure = SURFACE_MBAR, heading;
        FileStream link;

        public DeviceDescriptionPRO4 Description { get; } = new DeviceDescriptionPRO4 { DataStructVersionNumber = 1 };

        public Vehicle()
        {
            Description.DeviceData.DeviceType = (ushort)DeviceTypes.DEVICE_PRO4_ROV;
            Description.DeviceData.SN = "SV-STAND-IN-1";
            for (int r = 0; r < Description.Revision.Length; r++)
                Description.Revision[r] = (DeviceDescriptionPRO4.REVISION_FIELDS)r + " rev 1";
            registers[POWER_AVAILABLE] = 100;
            Put(registers, INTERNAL_TEMP, BitConverter.GetBytes((ushort)25));
            Put(registers, HUMIDITY, BitConverter.GetBytes((ushort)30));
            Move();
        }

        /// <summary>
        /// Starts socat with the topside end linked as port and this end as port + ".far".
        /// </summary>
        public static Process MakePair(string port)
        {
            Process socat = Process.Start("socat", "pty,raw,echo=0,link=" + port + " pty,raw,echo=0,link=" + port + ".far");
            while (!socat.HasExited && !(File.Exists(port) && File.Exists(port + ".far")))
                Thread.Sleep(20);
            return socat;
        }

        public static void EndPair(Process socat, string port)
        {
            socat.Kill();
            socat.WaitForExit();
            File.Delete(port);
            File.Delete(port + ".far");
        }

        /// <summary>
        /// Answers on the far end until the pair ends.
        /// </summary>
        public void Serve(string farEnd)
        {
            link = new FileStream(farEnd, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
            Protocol_PRO4_Parser parser = new Protocol_PRO4_Parser();
            parser.PacketRx += (s, e) => Answer(e.packet);
            new Thread(() =>
            {
                byte[] buffer = new byte[1024];
                int count;
                try
                {
                    while ((count = link.Read(buffer, 0, buffer.Length)) > 0)
                        parser.parse(buffer.Take(count).ToArray());
                }
                catch (IOException)
                {
                }
            }) { IsBackground = true }.Start();
        }

        static void Put(byte[] image, int address, byte[] data)
        {
            if (address + data.Length <= image.Length)
                data.CopyTo(image, address);
        }

        void Reply(byte id, byte flags, byte address, DeviceTypes type, byte[] data)
        {
            link.Write(Protocol_PRO4_Packet.Build_Response(id, flags, address, (byte)type, data).PacketBuffer);
        }

        void Answer(Protocol_PRO4_Packet request)
        {
            byte flags = request.header.flags, address = request.header.address;
            byte[] data = request.payload;
            switch (request.header.id)
            {
                case ROV_ID:
                    Put(registers, address, data);
                    if (address == 0 && data.Length > 0)
                        Control();
                    if (flags == 0x01)
                        Reply(ROV_ID, flags, address, DeviceTypes.DEVICE_PRO4_ROV, null);
                    else if (flags == Protocol_PRO4_Packet.RESPONSE_TYPE_FLAG && address == Protocol_PRO4_Packet.ADDR_CONFIG_DATA)
                        SendDescription(flags, address);
                    else if ((flags & Protocol_PRO4_Packet.RESPONSE_TYPE_FLAG) != 0)
                    {
                        if (BitConverter.ToInt16(registers, SAVE) == Protocol_PRO4_Packet.CSR_SAVE_SETTINGS_PASSWORD)
                        {
                            savedSettings = registers.Take(SAVE).ToArray();
                            Put(registers, SAVE, BitConverter.GetBytes(Protocol_PRO4_Packet.CSR_SAVE_SETTINGS_COMPLETE));
                            Console.WriteLine("settings saved");
                        }
                        Reply(ROV_ID, flags, address, DeviceTypes.DEVICE_PRO4_ROV, registers.Skip(address).ToArray());
                    }
                    else if (flags >= 2 && flags <= 4)
                        Reply(ROV_ID, flags, address, DeviceTypes.DEVICE_PRO4_ROV, Telemetry(flags));
                    break;
                case GRIPPER_ID:
                    if (data.Length > 6 && data[6] != gripper)
                    {
                        gripper = data[6];
                        Console.WriteLine(gripper == 3 ? "gripper opening" : gripper == 2 ? "gripper closing" : "gripper stopped");
                    }
                    break;
                case ACCESSORY_ID:
                    Put(accessory, address, data);
                    Put(accessory, 6, BitConverter.GetBytes((ushort)(2500 + BitConverter.ToInt16(accessory, 2))));
                    Put(accessory, 8, BitConverter.GetBytes(BitConverter.ToUInt32(accessory, 8) + 1));
                    if (flags != 0)
                        Reply(ACCESSORY_ID, flags, 0, DeviceTypes.DEVICE_PROTOCOL_ADAPTER_MUX, accessory);
                    break;
                case SERIAL_NODE_ID:
                    if (address == Protocol_PRO4_Packet.ADDR_CUSTOM_COMMAND && flags != 0)
                        Reply(SERIAL_NODE_ID, (byte)(flags & Protocol_PRO4_Packet.RESPONSE_LENGTH_MASK), address, DeviceTypes.DEVICE_PROTOCOL_ADAPTER_MUX, data);
                    break;
            }
        }

        // The description is longer than a plain frame holds: one extended-length frame carries
        // the device type and the description.
        void SendDescription(byte flags, byte address)
        {
            byte[] data = new byte[] { (byte)DeviceTypes.DEVICE_PRO4_ROV }.Concat(Description.Buffer).ToArray();
            byte low = (byte)data.Length, high = (byte)(data.Length >> 8);
            byte[] header = { Protocol_PRO4_Packet.SYNC_RESPONSE_1, Protocol_PRO4_Packet.SYNC_RESPONSE_2, ROV_ID, flags, address, Protocol_PRO4_Packet.LENGTH_EXTENDED };
            byte[] frame = header.Concat(new byte[] { header.Aggregate((x, b) => (byte)(x ^ b)), low, high, (byte)(low ^ high) })
                .Concat(data).Concat(new byte[] { data.Aggregate((x, b) => (byte)(x ^ b)) }).ToArray();
            link.Write(frame);
        }

        // yaw, pitch, roll and pressure; 3 adds the water temperature, 4 the internal temperature,
        // humidity and power available.
        byte[] Telemetry(byte type)
        {
            byte[] data = registers.Skip(YAW).Take(6).Concat(registers.Skip(PRESSURE).Take(2)).ToArray();
            if (type == 3)
                return data.Concat(registers.Skip(WATER_TEMP).Take(2)).ToArray();
            if (type == 4)
                return data.Concat(registers.Skip(INTERNAL_TEMP).Take(4)).Concat(new[] { registers[POWER_AVAILABLE] }).ToArray();
            return data;
        }

        void Control()
        {
            if (!registers.Take(commands.Length).SequenceEqual(commands))
            {
                Array.Copy(registers, commands, commands.Length);
                Console.WriteLine("thrusters {0} {1} {2}, lights {3}, camera tilt {4} focus {5} control {6} buttons {7}",
                    BitConverter.ToInt16(commands, 0), BitConverter.ToInt16(commands, 2), BitConverter.ToInt16(commands, 4),
                    commands[6], (sbyte)commands[7], (sbyte)commands[8], commands[9], commands[10]);
            }
            Move();
        }

        // Downward thrust (a negative vertical target) raises the pressure, never above the
        // surface; the horizontal targets' difference turns the heading; the water cools with depth.
        void Move()
        {
            short port = BitConverter.ToInt16(registers, 0), starboard = BitConverter.ToInt16(registers, 2), vertical = BitConverter.ToInt16(registers, 4);
            pressure = Math.Max(SURFACE_MBAR, pressure - vertical / 100.0);
            heading = ((heading + (port - starboard) / 100.0) % 360 + 360) % 360;
            Put(registers, PRESSURE, BitConverter.GetBytes((ushort)pressure));
            Put(registers, YAW, BitConverter.GetBytes((short)heading));
            Put(registers, WATER_TEMP, BitConverter.GetBytes((short)(1500 - (pressure - SURFACE_MBAR) / 10)));
        }

        static void Main(string[] args)
        {
            string port = args.Length > 0 ? args[0] : "COM5";
            Process socat = MakePair(port);
            Vehicle vehicle = new Vehicle();
            vehicle.Serve(port + ".far");
            Console.WriteLine("Vehicle stand-in " + vehicle.Description.DeviceData.SN + " behind " + port + "; Ctrl+C ends it.");
            ManualResetEvent end = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; end.Set(); };
            end.WaitOne();
            EndPair(socat, port);
        }
    }
}
