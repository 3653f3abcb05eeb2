/*
 * Keeps a vehicle's thrusters, camera, lights, power limits and sensor readings in step with a
 * device through a shared CSR byte buffer. Control methods set object fields, UpdateCSR packs them
 * into the buffer at fixed offsets, and NextPacketToSend sends slices of that buffer as PRO4
 * requests. Replies are written into the same buffer by HandleResponse_CSR or
 * HandleResponse_DeviceSpecific, then PropagateCSR decodes the whole buffer back into the fields
 * under Lock. A countdown in init mode first asks for config data, then sends empty reads, and
 * ends init after enough replies. USBDeviceDetect watches WMI USB events and raises connect and
 * disconnect events.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;

using SolviVia.Communication;

using System.Xml.Serialization;
using System.IO.Ports;
using System.IO;

using System.Management;

namespace SolviVia
{
    public class ROV : Protocol_PRO4_IDevice
    {
        /// <summary>
        /// These sizes also set how many values PropagateCSR reads for adc_raw and servo_raw, so
        /// changing them moves every later field it decodes from the buffer.
        /// </summary>
        private const int MAX_ACCESSORIES = 10;
        private const int ADC_CHANNELS = 8;
        private const int SERVO_CHANNELS = 9;

        /// <summary>
        /// Matched against responseTypeId in HandleResponse_DeviceSpecific; ACK has no case there,
        /// so an ACK only triggers PropagateCSR and returns false.
        /// </summary>
        public enum DeviceSpecificResponsePacketType
        {
            ACK = 1,
            FULL_ATTITUDE_DEPTH = 2,
            FULL_ATTITUDE_DEPTH_WATER_TEMP = 3,
            FULL_ATTITUDE_DEPTH_HEALTH = 4
        }

        /// <summary>
        /// Stored as bit 0 of mainCamera.ControlState by currentCamera rather than in a field of
        /// its own.
        /// </summary>
        public enum SelectedCamera
        {
            MainCamera = 0,
            ExternalCamera = 1
        }

        /// <summary>
        /// Taken by PropagateCSR for the whole decode of the buffer into the object's fields.
        /// </summary>
        public object Lock { get; private set; }

        /// <summary>
        /// Gives "N/A" until a config reply has filled the serial number.
        /// </summary>
        public string SN
        {
            get
            {
                if (hardwareConfig.DeviceData.SN == null)
                    return "N/A";
                return hardwareConfig.DeviceData.SN;
            }
        }
        public string[] HardwareComponentVersion
        {
            get
            {
                return hardwareConfig.Revision;
            }
        }
        /// <summary>
        /// Stays "N/A" until ParseHardwareConfigData runs.
        /// </summary>
        public string HardwareComponentVersionString = "N/A";
        /// <summary>
        /// The null start keeps a newline from coming before the first entry: revisions {"A","B"}
        /// give "A\nB". If Revision is empty, tmp stays null and the string becomes null, not
        /// "N/A".
        /// </summary>
        private void SetHardwareComponentVersionString()
        {
            if (hardwareConfig.DataStructVersionNumber == 1)
            {
                string tmp = null;
                foreach (string r in hardwareConfig.Revision)
                {
                    if (tmp == null)
                        tmp = "";
                    else
                        tmp += "\n";

                    tmp += r;
                }
                HardwareComponentVersionString = tmp;
            }
            else
                HardwareComponentVersionString = "N/A";
        }

        /// <summary>
        /// Filled by PropagateCSR from three bytes near the end of the buffer, after the reserved
        /// block.
        /// </summary>
        public byte[] FirmwareVersion = new byte[3];
        /// <summary>
        /// Save handshake state: 0x0000 at start, the save password once SaveParameters is set,
        /// 0x1235 once NextPacketToSend has sent the save request, and CSR_SAVE_SETTINGS_COMPLETE
        /// when PropagateCSR sees that reply.
        /// </summary>
        private int SaveParametersCode = 0x0000;

        /// <summary>
        /// Buffer offsets that HandleResponse_DeviceSpecific copies payload bytes to, so
        /// PropagateCSR decodes them like any other field: 102 is read as Pressure, 104 as Yaw, 122
        /// as watertemp, 130 as InternalTemp and 95 as PowerAvailable.
        /// </summary>
        private uint StartAddress_Depth = 102;
        private uint StartAddress_Attitude = 104;
        private uint StartAddress_WaterTemp = 122;
        private uint StartAddress_InternalTemp = 130;
        private uint StartAddress_TotalPower = 95;
        private DeviceDescriptionPRO4 hardwareConfig;
        public RovControlGains controlGains;

        public Thruster[] thruster;
        public AutoMode[] autoMode;
        public Navigation navigation;
        public PowerManager powerManager;

        public Camera mainCamera;
        public Lights mainLights;

        public Health health;

        public int AccessoryCnt;
        public uint[] AccessoryID;

        #region PRO RAW ADC READINGS
            public int[] adc_raw;
            public int[] servo_raw;
            public int servo_timebase;
        #endregion

        private bool _InitMode;

        /// <summary>
        /// Setting true restarts the init countdown at INIT_COMMANDS_USED, so the config and
        /// empty-read sequence in NextPacketToSend runs again.
        /// </summary>
        public bool InitMode
        {
            get { return _InitMode; }
            set 
            {
                _InitMode = value;

                if (_InitMode)
                {
                    initCommandsToSend = INIT_COMMANDS_USED;
                }
            }
        }

        

        private CSR csr;

        public double watertemp { get; set; }

        #region CAMERA LOGIC
        /// <summary>
        /// Only bit 0 of ControlState is read or changed; the setter keeps the other bits.
        /// </summary>
        public ROV.SelectedCamera currentCamera
        {
            get
            {
                if ((mainCamera.ControlState & 0x01) == 0)
                    return SelectedCamera.MainCamera;
                else
                    return SelectedCamera.ExternalCamera;
            }
            set
            {
                if (value == SelectedCamera.MainCamera)
                    mainCamera.ControlState &= ~0x01;
                else
                    mainCamera.ControlState |= 0x01;
            }
        }
        #endregion

        public DateTime LastCommContactTime { get; set; }

        /// <summary>
        /// Counted down by HandleResponse_CSR; NextPacketToSend asks for config data while
        /// GetSNMode holds, then sends empty reads until init ends.
        /// </summary>
        public const int INIT_COMMANDS_USED = 10;
        private int initCommandsToSend;

        public bool EngineRoomMode { get; set; }

        /// <summary>
        /// With 10 commands, 10/2 is 5, so this is true while the countdown is 6 to 10, giving five
        /// config-data requests before the empty reads start.
        /// </summary>
        public bool GetSNMode { get { return (initCommandsToSend > INIT_COMMANDS_USED / 2); } }

        /// <summary>
        /// The password reaches the buffer only when UpdateCSR runs, so the save packet holds it
        /// only if UpdateCSR has run since this was set true. Setting false marks the request as
        /// pending.
        /// </summary>
        public bool SaveParameters
        {
            get
            {
                return (SaveParametersCode == Protocol_PRO4_Packet.CSR_SAVE_SETTINGS_PASSWORD);
            }
            set
            {
                if (value)
                    SaveParametersCode = Protocol_PRO4_Packet.CSR_SAVE_SETTINGS_PASSWORD;
                else
                    SaveParametersCode = 0x1235;
            }
        }

        /// <summary>
        /// True from the moment NextPacketToSend sends the save request until the device replies
        /// with the complete code.
        /// </summary>
        public bool SaveParametersOperationPending
        {
            get
            {
                return SaveParametersCode == 0x1235;
            }
        }

        /// <summary>
        /// Also true for the starting 0x0000, so no save in progress counts as complete;
        /// CommsTimeout uses this.
        /// </summary>
        public bool SaveParametersOperationComplete
        {
            get
            {
                return (SaveParametersCode == Protocol_PRO4_Packet.CSR_SAVE_SETTINGS_COMPLETE || SaveParametersCode == 0x0000);
            }
        }

        /// <summary>
        /// The InitMode setter already resets the countdown, so the next assignment repeats it.
        /// </summary>
        public ROV()
        {

            Lock = new object();

            InitMode = true;
            EngineRoomMode = false;

            initCommandsToSend = INIT_COMMANDS_USED;

            controlGains = new RovControlGains();
            thruster = new Thruster[3];
            for (int ii = 0; ii < thruster.Length; ii++)
                thruster[ii] = new Thruster();

            autoMode = new AutoMode[4];
            for (int ii = 0; ii < autoMode.Length; ii++)
                autoMode[ii] = new AutoMode();
            navigation = new Navigation();
            powerManager = new PowerManager();
            mainCamera = new Camera();
            // Must come after mainCamera is created, since the setter changes
            // mainCamera.ControlState.
            currentCamera = SelectedCamera.MainCamera;
            mainLights = new Lights();

            AccessoryCnt = 0;
            AccessoryID = new uint[MAX_ACCESSORIES];

            health = new Health();
            adc_raw = new int[ADC_CHANNELS];
            servo_raw = new int[SERVO_CHANNELS];
            hardwareConfig = new DeviceDescriptionPRO4();
            csr = new CSR();
        }

        /// <summary>
        /// Called only from HandleResponse_CSR. The PropagateCSR in that same call then runs
        /// UpdateCSR for the first time, writing the values decoded during init back into the
        /// buffer.
        /// </summary>
        private void InitDone()
        {
            InitMode = false;

            // Calibrate pressure offset
            navigation.PressureOffset_Set();
        }


        /// <summary>
        /// The layout written here must match the order of reads in PropagateCSR. The offsets line
        /// up only if each CSR_SetData call moves stream_offset forward by the size of the value it
        /// writes.
        /// </summary>
        public void UpdateCSR()
        {
            uint stream_offset = 0;

            // send new packet data
            for (int ii = 0; ii < 3; ii++)
            {
                // An inverted thruster is stored negated, and PropagateCSR negates it again. A
                // target of 50 is written as -50 and read back as 50.
                if (thruster[ii].InvertThrusterRotation)
                    csr.CSR_SetData(ref stream_offset, (short)(-1 * thruster[ii].Target));
                else
                    csr.CSR_SetData(ref stream_offset, (short)(thruster[ii].Target));
            }

            // Thrusters take bytes 0-5 and these four bytes take 6-10. The two autoMode targets
            // below take 11-14, giving the 15 bytes that BuildStandardControlCommand sends.
            csr.CSR_SetData(ref stream_offset, (byte)(mainLights.Target));
            csr.CSR_SetData(ref stream_offset, (byte)(mainCamera.Tilt));
            csr.CSR_SetData(ref stream_offset, (byte)(mainCamera.Focus));
            csr.CSR_SetData(ref stream_offset, (byte)(mainCamera.ControlState));
            csr.CSR_SetData(ref stream_offset, (byte)(mainCamera.ManualButtonState));
            // Only autoMode 0 and 1 are written. The slots for 2 and 3 (bytes 15-18) and padding
            // byte 19 keep whatever the buffer last held, and PropagateCSR still reads them.
            csr.CSR_SetData(ref stream_offset, (short)(autoMode[0].Target));
            csr.CSR_SetData(ref stream_offset, (short)(autoMode[1].Target));


            // The jump leaves bytes 15-19 untouched. This block fills 20-37 with deadband, maximum
            // limit and slew rate for each thruster.
            stream_offset = 20;

            csr.CSR_SetData(ref stream_offset, (short)(thruster[0].Deadband * 1000)); // 0.1 > 100
            csr.CSR_SetData(ref stream_offset, (short)(thruster[1].Deadband * 1000)); // 0.1 > 100
            csr.CSR_SetData(ref stream_offset, (short)(thruster[2].Deadband * 1000)); // 0.1 > 100
            csr.CSR_SetData(ref stream_offset, (short)(thruster[0].Max_limit_set * 1000));
            csr.CSR_SetData(ref stream_offset, (short)(thruster[1].Max_limit_set * 1000));
            csr.CSR_SetData(ref stream_offset, (short)(thruster[2].Max_limit_set * 1000));
            // Slew rate is scaled by ten thousand, so 0.0025 is sent as 25. Values above 3.2767 do
            // not fit a short.
            csr.CSR_SetData(ref stream_offset, (short)(thruster[0].Slew_rate * 10000));
            csr.CSR_SetData(ref stream_offset, (short)(thruster[1].Slew_rate * 10000));
            csr.CSR_SetData(ref stream_offset, (short)(thruster[2].Slew_rate * 10000));

            // PID gains go into 38-53, four shorts per autoMode, scaled by ten thousand: a P of
            // 1.5 is sent as 15000.
            stream_offset = 38;

            csr.CSR_SetData(ref stream_offset, (short)(autoMode[0].pid.P * 10000));
            csr.CSR_SetData(ref stream_offset, (short)(autoMode[0].pid.I * 10000));
            csr.CSR_SetData(ref stream_offset, (short)(autoMode[0].pid.D * 10000));
            csr.CSR_SetData(ref stream_offset, (short)(autoMode[0].pid.K * 10000));
            csr.CSR_SetData(ref stream_offset, (short)(autoMode[1].pid.P * 10000));
            csr.CSR_SetData(ref stream_offset, (short)(autoMode[1].pid.I * 10000));
            csr.CSR_SetData(ref stream_offset, (short)(autoMode[1].pid.D * 10000));
            csr.CSR_SetData(ref stream_offset, (short)(autoMode[1].pid.K * 10000));

            // Bytes 70-89 hold power limits. This block ends where BuildFullControlCommand's
            // 90-byte slice ends.
            stream_offset = 70;
            // Written as short but read back by PropagateCSR as unsigned, so only values from zero
            // up round-trip. For example, a 12.5 current limit is sent as 1250.
            csr.CSR_SetData(ref stream_offset, (short)(powerManager.Current_LimitMax * 100));
            csr.CSR_SetData(ref stream_offset, (short)(powerManager.Voltage_LimitMin * 100));
            csr.CSR_SetData(ref stream_offset, (short)(powerManager.PowerAvailable_Voltage_decrement * 1000));
            csr.CSR_SetData(ref stream_offset, (short)(powerManager.PowerAvailable_Voltage_increment * 1000));
            csr.CSR_SetData(ref stream_offset, (short)(powerManager.PowerAvailable_Current_decrement * 1000));
            csr.CSR_SetData(ref stream_offset, (short)(powerManager.PowerAvailable_Current_increment * 1000));
            csr.CSR_SetData(ref stream_offset, (short)(powerManager.ThrustDelta_LimitMax * 1000));
            csr.CSR_SetData(ref stream_offset, (short)(powerManager.PowerAvailable_MaxThrust_clamp * 1000));
            csr.CSR_SetData(ref stream_offset, (short)(powerManager.PowerAvailable_MaxThrust_increment * 1000));
            // Rounded before the byte cast: 0.75 becomes 75, and PropagateCSR divides it back to
            // 0.75.
            csr.CSR_SetData(ref stream_offset, (byte)Math.Round(powerManager.Absolute_Power_min * 100));
            csr.CSR_SetData(ref stream_offset, (byte)Math.Round(powerManager.Absolute_Power_max * 100));

            // The save code is written only while a save is requested, at the fixed save address
            // that BuildSaveParametersCommand reads.
            if (SaveParameters)
            {
                stream_offset = (uint)SolviVia.Communication.CSR.CSR_ADDRESS.CSR_REQUEST_SAVE_PARAMETERS;
                csr.CSR_SetData(ref stream_offset, (short)SaveParametersCode);
            }
        }
        /// <summary>
        /// During init the buffer is not refilled from the fields, so decoding copies only device
        /// data into them. After init, each call first writes the fields out and then reads the
        /// whole buffer back.
        /// </summary>
        public void PropagateCSR()
        {
            if (!InitMode)
                UpdateCSR();

            lock (Lock)
            {
                byte[] csr_buffer;
                // Works on a copy of the full buffer, so the reads below are not affected by later
                // CSR_SetData calls.
                csr_buffer = csr.CSR_GetDataCopy(0, (uint)csr.csr_buffer.Length);

                MemoryStream ms = new MemoryStream(csr_buffer, 0, csr_buffer.Length);
                BinaryReader b = new BinaryReader(ms);

                for (int ii = 0; ii < 3; ii++)
                {
                    thruster[ii].Target = b.ReadInt16();
                    if (thruster[ii].InvertThrusterRotation)
                        thruster[ii].Target *= -1;
                }

                // Tilt and focus are written as byte but read as signed byte, so 255 comes back as
                // -1.
                mainLights.Target = b.ReadByte();

                mainCamera.Tilt = b.ReadSByte();
                mainCamera.Focus = b.ReadSByte();
                mainCamera.ControlState = b.ReadByte();
                mainCamera.ManualButtonState = (Camera.CameraButtonCommands)b.ReadByte();

                for (int ii = 0; ii < 4; ii++)
                    autoMode[ii].Target = b.ReadInt16();


                // Byte 19; keeps the reader aligned with offset 20, where UpdateCSR's
                // thruster-limit block begins.
                b.ReadByte(); // PADDING


                for (int ii = 0; ii < 3; ii++)
                {
                    thruster[ii].Deadband = b.ReadInt16();
                    thruster[ii].Deadband /= 1000.0;
                }
                for (int ii = 0; ii < 3; ii++)
                {
                    thruster[ii].Max_limit_set = b.ReadInt16();
                    thruster[ii].Max_limit_set /= 1000.0;
                }
                for (int ii = 0; ii < 3; ii++)
                {
                    thruster[ii].Slew_rate = b.ReadInt16();
                    thruster[ii].Slew_rate /= 10000.0;
                }

                // The four autoMode PID blocks fill 38-69, including the two blocks UpdateCSR
                // never writes.
                for (int ii = 0; ii < 4; ii++)
                {
                    PID pid = autoMode[ii].pid;
                    pid.P = b.ReadInt16();
                    pid.I = b.ReadInt16();
                    pid.D = b.ReadInt16();
                    pid.K = b.ReadInt16();

                    pid.P /= 10000.0;
                    pid.I /= 10000.0;
                    pid.D /= 10000.0;
                    pid.K /= 10000.0;
                }

                powerManager.Current_LimitMax = b.ReadUInt16();
                powerManager.Current_LimitMax /= 100.0;
                powerManager.Voltage_LimitMin = b.ReadUInt16();
                powerManager.Voltage_LimitMin /= 100.0;
                powerManager.PowerAvailable_Voltage_decrement = b.ReadUInt16();
                powerManager.PowerAvailable_Voltage_decrement /= 1000.0;
                powerManager.PowerAvailable_Voltage_increment = b.ReadUInt16();
                powerManager.PowerAvailable_Voltage_increment /= 1000.0;
                powerManager.PowerAvailable_Current_decrement = b.ReadUInt16();
                powerManager.PowerAvailable_Current_decrement /= 1000.0;
                powerManager.PowerAvailable_Current_increment = b.ReadUInt16();
                powerManager.PowerAvailable_Current_increment /= 1000.0;
                powerManager.ThrustDelta_LimitMax = b.ReadUInt16();
                powerManager.ThrustDelta_LimitMax /= 1000.0;
                powerManager.PowerAvailable_MaxThrust_clamp = b.ReadUInt16();
                powerManager.PowerAvailable_MaxThrust_clamp /= 1000.0;
                powerManager.PowerAvailable_MaxThrust_increment = b.ReadUInt16();
                powerManager.PowerAvailable_MaxThrust_increment /= 1000.0;
                powerManager.Absolute_Power_min = b.ReadByte();
                powerManager.Absolute_Power_min /= 100.0;
                powerManager.Absolute_Power_max = b.ReadByte();
                powerManager.Absolute_Power_max /= 100.0;

                // Skips 90-94, so PowerAvailable is read at 95, where
                // HandleResponse_DeviceSpecific copies the health byte.
                ms.Seek(5, SeekOrigin.Current); // RESERVED

                powerManager.PowerAvailable = b.ReadByte();

                powerManager.Tether_voltage_drop = b.ReadByte();

                // Thrusters 0 and 1 share one reported percentage byte: 80 gives 0.8. Thruster 2's
                // actual limit is simply its set limit.
                thruster[0].Max_limit_actual = thruster[1].Max_limit_actual = (b.ReadByte() / 100.0);
                thruster[2].Max_limit_actual = thruster[2].Max_limit_set;

                // Skips 98-101, so the pressure read lands at 102 and Yaw at 104, the offsets
                // Handle_Attitude writes.
                ms.Seek(4, SeekOrigin.Current); // RESERVED

                // Attitude
                navigation.Pressure = b.ReadUInt16();
                navigation.Yaw = b.ReadInt16();
                navigation.Pitch = b.ReadInt16();
                navigation.Roll = b.ReadInt16();
                navigation.YawAcceleration = b.ReadInt16();
                navigation.PitchAcceleration = b.ReadInt16();
                navigation.RollAcceleration = b.ReadInt16();
                navigation.SurgeAcceleration = b.ReadInt16();
                navigation.SwayAcceleration = b.ReadInt16();
                navigation.HeaveAcceleration = b.ReadInt16();

                // Given in hundredths at offset 122: 2150 reads as 21.5.
                watertemp = b.ReadInt16();
                watertemp = watertemp / 100.0;

                // Raw readings are multiplied by ten, so 1234 becomes 12340.
                powerManager.Voltage_Tether = b.ReadUInt16() * 10;
                powerManager.Voltage_12v = b.ReadUInt16() * 10;
                powerManager.Current_12v = b.ReadUInt16();

                // Starts at offset 130, where a health reply's four bytes land, so InternalTemp
                // and InternalHumidity come from that reply.
                health.InternalTemp = b.ReadUInt16();
                health.InternalHumidity = b.ReadUInt16();
                health.CommunicationErrorCount = b.ReadUInt16();

                health.MaxiumDepth = b.ReadUInt16();
                health.MaximumHumidity = b.ReadUInt16();
                health.TotalRuntime = b.ReadInt32();

                for (int ii = 0; ii < ADC_CHANNELS; ii++)
                    adc_raw[ii] = b.ReadUInt16();
                for (int ii = 0; ii < SERVO_CHANNELS; ii++)
                    servo_raw[ii] = b.ReadUInt16();
                servo_timebase = b.ReadUInt16();

                autoMode[0].pid.P_error = b.ReadInt16();
                autoMode[0].pid.I_error = b.ReadInt16();
                autoMode[0].pid.D_error = b.ReadInt16();
                autoMode[0].pid.RawOutput = b.ReadInt16();
                autoMode[0].pid.RawOutput /= 10000.0;

                autoMode[1].pid.P_error = b.ReadInt16();
                autoMode[1].pid.I_error = b.ReadInt16();
                autoMode[1].pid.D_error = b.ReadInt16();
                autoMode[1].pid.RawOutput = b.ReadInt16();
                autoMode[1].pid.RawOutput /= 10000.0;

                // Skips 196-234, putting the firmware bytes at 235-237 and the save reply at
                // 238-239.
                ms.Seek(39, SeekOrigin.Current); // RESERVED

                FirmwareVersion[0] = b.ReadByte();
                FirmwareVersion[1] = b.ReadByte();
                FirmwareVersion[2] = b.ReadByte();

                // Only the complete code is taken over. Any other reply leaves the requested or
                // pending state as it is, so CommsTimeout stays long.
                UInt16 SaveParametersReqReply = b.ReadUInt16();
                if (SaveParametersReqReply == Protocol_PRO4_Packet.CSR_SAVE_SETTINGS_COMPLETE)
                {
                    SaveParametersCode = SaveParametersReqReply;
                }

                ms.Seek(1, SeekOrigin.Current); // RESERVED
                
                // RESERVED
                ms.Seek(7, SeekOrigin.Current);

                b.Close();
                ms.Close();
            }
        }


        #region PACKET CONSTRUCTION

        /// <summary>
        /// Sends bytes 0-14: thruster, light and camera settings and the first two autoMode
        /// targets.
        /// </summary>
        private Protocol_PRO4_Packet BuildStandardControlCommand(byte desiredResponse)
        {
            byte address = ((byte)SolviVia.Communication.CSR.CSR_ADDRESS.CSR_CONTROL_MOTOR1);

            return Protocol_PRO4_Packet.Build_Request(NetworkID, desiredResponse, address, csr.CSR_GetDataCopy(0, 15));
        }
        /// <summary>
        /// Sends bytes 0-89: all control targets, thruster limits, PID gains and power limits.
        /// </summary>
        private Protocol_PRO4_Packet BuildFullControlCommand(byte desiredResponse)
        {
            #region build command packet based on globals
            byte address = ((byte)SolviVia.Communication.CSR.CSR_ADDRESS.CSR_CONTROL_MOTOR1);

            return Protocol_PRO4_Packet.Build_Request(NetworkID, desiredResponse, address, csr.CSR_GetDataCopy(0, 90));
            #endregion
        }
        /// <summary>
        /// An empty request with address 0 and no payload, used during init only to get the CSR
        /// dump reply.
        /// </summary>
        private Protocol_PRO4_Packet BuildNullReadCommand(byte desiredResponse)
        {
            return Protocol_PRO4_Packet.Build_Request(NetworkID, desiredResponse, 0x00, null);
        }
        /// <summary>
        /// Sends from the motor address up to TOP_OF_CSR in a single request.
        /// </summary>
        private Protocol_PRO4_Packet BuildFullCSRControlCommand(byte desiredResponse)
        {
            #region build command packet based on globals
            byte address = ((byte)SolviVia.Communication.CSR.CSR_ADDRESS.CSR_CONTROL_MOTOR1);

            return Protocol_PRO4_Packet.Build_Request(NetworkID, desiredResponse, address, csr.CSR_GetDataCopy(address, Protocol_PRO4_Packet.TOP_OF_CSR));
            #endregion

        }
        /// <summary>
        /// Sends the two-byte save code that UpdateCSR last wrote at the save address.
        /// </summary>
        private Protocol_PRO4_Packet BuildSaveParametersCommand(byte desiredResponse)
        {
            byte address = ((byte)SolviVia.Communication.CSR.CSR_ADDRESS.CSR_REQUEST_SAVE_PARAMETERS);

            return Protocol_PRO4_Packet.Build_Request(NetworkID, desiredResponse, address, csr.CSR_GetDataCopy(address, 2));
        }
        #endregion

        public string DeviceName { get { return "PRO4 Rov"; } }

        public bool UsesRawComms { get { return false; } }

        public byte DeviceType { get { return ((byte)Protocol_PRO4_Packet.kDeviceType.DEVICE_TYPE_BLACK_ROV); } }
        /// <summary>
        /// Always 0x01; the setter ignores the value it is given.
        /// </summary>
        public byte NetworkID { get { return 0x01; } set { ; } }

        /// <summary>
        /// The payload holds yaw, pitch and roll in bytes 0-5 and pressure in bytes 6-7. They are
        /// copied to the offsets PropagateCSR reads for those fields.
        /// </summary>
        private void Handle_Attitude(byte[] payload)
        {
            csr.CSR_SetData(StartAddress_Attitude, payload, 0, 6);
            csr.CSR_SetData(StartAddress_Depth, payload, 6, 2);
        
        }
        /// <summary>
        /// Copies the reply's bytes into the buffer, then decodes the whole buffer and stamps the
        /// contact time that IsConnected checks. Unknown types still decode and stamp, but return
        /// false.
        /// </summary>
        public bool HandleResponse_DeviceSpecific(int responseTypeId, byte[] payload)
        {
            bool result = false;
            switch ((DeviceSpecificResponsePacketType)responseTypeId)
            {
                case DeviceSpecificResponsePacketType.FULL_ATTITUDE_DEPTH:
                    Handle_Attitude(payload);
                    result = true;
                    break;
                case DeviceSpecificResponsePacketType.FULL_ATTITUDE_DEPTH_WATER_TEMP:
                    // Water temperature is in payload bytes 8-9, after the eight attitude and
                    // depth bytes.
                    csr.CSR_SetData(StartAddress_WaterTemp, payload, 8, 2);
                    Handle_Attitude(payload);
                    result = true;
                    break;
                case DeviceSpecificResponsePacketType.FULL_ATTITUDE_DEPTH_HEALTH:
                    Handle_Attitude(payload);
                    // The health reply puts four bytes at 130 (internal temperature and humidity)
                    // and one byte at 95, which PropagateCSR reads as PowerAvailable.
                    csr.CSR_SetData(StartAddress_InternalTemp, payload, 8, 4);
                    csr.CSR_SetData(StartAddress_TotalPower, payload, 12, 1);
                    result = true;
                    break;
            }

            PropagateCSR();
            LastCommContactTime = DateTime.Now;
            return result;
        }


        public void ParseHardwareConfigData(byte[] rawData)
        {
            hardwareConfig.Buffer = rawData;
            SetHardwareComponentVersionString();
        }

        /// <summary>
        /// The hardware version reply is parsed as config data and not stored in the buffer; any
        /// other address is copied into the buffer at that address.
        /// </summary>
        public void HandleResponse_CSR(uint addr, byte[] payload)
        {
            if (addr == (uint)SolviVia.Communication.CSR.CSR_ADDRESS.CSR_REQ_HARDWARE_COMPONENT_VERSIONS)
            {
                ParseHardwareConfigData(payload);
            }
            else
            {
                csr.CSR_SetData(addr, payload);
            }

            // The countdown reaches zero only after INIT_COMMANDS_USED + 1 replies; InitDone then
            // runs once, while init is still on.
            if (initCommandsToSend == 0)
            {
                if (InitMode)
                    InitDone();
            }
            else
            {
                initCommandsToSend--;
            }

            PropagateCSR();
            LastCommContactTime = DateTime.Now;
        }
        public uint CountPacketsToSend
        {
            get
            {
                return 1;
            }
        }

        /// <summary>
        /// Counts down on each packet built. At zero, one health request is sent and the count goes
        /// back to 50, so every 51st call asks for health.
        /// </summary>
        private int RequestHealthResponseTimeout = HEALTH_REQUEST_PERIOD;
        private const int HEALTH_REQUEST_PERIOD = 50;
        public Protocol_PRO4_Packet NextPacketToSend
        {
            get
            {
                Protocol_PRO4_Packet command = null;
                byte desiredResponse;

                // mostly to allow health reporting to lag a bit
                // to offload some USB bandwidth during non
                // init transfers.
                if (RequestHealthResponseTimeout == 0)
                {
                    desiredResponse = (byte)Protocol_PRO4_Packet.kRequest.REQ_FULL_ATTITUDE_DEPTH_HEALTH;
                    RequestHealthResponseTimeout = HEALTH_REQUEST_PERIOD;
                }
                else
                {
                    desiredResponse = (byte)Protocol_PRO4_Packet.kRequest.REQ_FULL_ATTITUDE_DEPTH_WATER_TEMP;
                    RequestHealthResponseTimeout--;
                }

                if (command == null)
                {

                    // In init and engine room modes the response chosen above is replaced by a CSR
                    // dump, but the health count has still moved on.
                    if (InitMode)
                    {
                        if(GetSNMode)
                        {
                            desiredResponse = Protocol_PRO4_Packet.RESPONSE_CSR_DUMP;
                            command = Protocol_PRO4_Packet.Build_Request_ConfigData(NetworkID);
                        }
                        else
                        {
                            desiredResponse = Protocol_PRO4_Packet.RESPONSE_CSR_DUMP;
                            command = BuildNullReadCommand(desiredResponse);
                        }
                    }
                    else if (EngineRoomMode)
                    {
                        desiredResponse = Protocol_PRO4_Packet.RESPONSE_CSR_DUMP;
                        // The save request goes out once; clearing the flag moves the handshake to
                        // pending, so the next call sends the full control command again.
                        if (SaveParameters)
                        {
                            command = BuildSaveParametersCommand(desiredResponse);
                            SaveParameters = false;
                        }
                        else
                            command = BuildFullControlCommand(desiredResponse);
                    }
                    else
                    {
                        // Normal running sends only the 15-byte control slice and asks for
                        // attitude with water temperature or with health.
                        command = BuildStandardControlCommand(desiredResponse);
                    }
                }

                return command;
            }
        }
        public bool IsConnected
        {
            // Connected means a reply was handled within the last 500 ms.
            get { return (DateTime.Now - LastCommContactTime).TotalMilliseconds < 500; }
        }
        public uint CommsTimeout
        {
            get
            {
                // Gives 2000 ms while a save is requested or pending, since the device may take
                // longer to answer; otherwise 250 ms.
                if (!SaveParametersOperationComplete)
                    return 2000;

                return 250; 
            }
        }
        #region System Variables
        [XmlIgnore]
        public ulong ConsecutiveMissedResponseCount { get; set; }
        #endregion

        /// <summary>
        /// The magnitudes come from the gains, and their signs come from cos and sin of theta. With
        /// both gains at 1, surge 1 and yaw 0 set both thrusters to 100. Surge 0 and yaw 1 set 100
        /// and -100. Surge 1 and yaw 1 give about 1.414 (clamped to 1) and 0, so targets of 100 and
        /// 0.
        /// </summary>
        public void Control_HorizontalThrusters(double surge, double yaw)
        {
            // Rover-Relative Thruster Control
            double theta = Math.Atan2(surge, yaw);
            double yawModTmp = Math.Abs(controlGains.Yaw * yaw);
            double surgeModTmp = Math.Abs(controlGains.Surge * surge);
            double yaw_projection = yawModTmp * Math.Cos(theta);
            double surge_projection = surgeModTmp * Math.Sin(theta);

            double thruster1mod = surge_projection;
            double thruster2mod = surge_projection;

            thruster1mod += yaw_projection;
            thruster2mod -= yaw_projection;

            thruster1mod = Math.Min(thruster1mod, 1.0);
            thruster1mod = Math.Max(thruster1mod, -1.0);
            thruster2mod = Math.Min(thruster2mod, 1.0);
            thruster2mod = Math.Max(thruster2mod, -1.0);

            thruster1mod *= 100.0;
            thruster2mod *= 100.0;

            // The cast cuts off the fraction, so 99.9 becomes 99.
            thruster[0].Target = (int)thruster1mod;
            thruster[1].Target = (int)thruster2mod;
        }
        /// <summary>
        /// Zero and negative input use the Down gain. The result is clamped to -1..1 and stored on
        /// thruster 2 as a whole percentage.
        /// </summary>
        public void Control_VerticalThruster(double heave)
        {
            int thrusterIndex = 2;
            if(heave > 0)
                heave *= controlGains.Up;
            else
                heave *= controlGains.Down;

            heave = Math.Min(heave, 1.0);
            heave = Math.Max(heave, -1.0);

            thruster[thrusterIndex].Target = (int)(heave * 100.0);

        }

        private bool CameraSwitching = false;
        /// <summary>
        /// Toggles once per press. A zero duration re-arms the switch, so holding the button with
        /// positive durations does not keep flipping cameras. Negative durations neither re-arm nor
        /// toggle.
        /// </summary>
        public void Control_SwitchCamera(double btn_duration)
        {
            if (btn_duration == 0)
                CameraSwitching = false;

            if (!CameraSwitching)
                if (btn_duration > 0)
                {
                    CameraSwitching = true;
                    if (currentCamera == ROV.SelectedCamera.MainCamera)
                        currentCamera = ROV.SelectedCamera.ExternalCamera;
                    else
                        currentCamera = ROV.SelectedCamera.MainCamera;

                }
        }
    }

    public static class USBDeviceDetect
    {
        private static ManagementEventWatcher w = null;
        private static ManagementOperationObserver observer = null;
        private static ManagementScope scope = null;
        public static event Action DeviceConnected;
        public static event Action DeviceDisconnected;
        public static event Action DeviceConnectedOrDisconnected;

        /// <summary>
        /// Watches every creation, deletion or change of a USB controller link, with WMI checking
        /// every 3 seconds. Any error while setting it up is swallowed, so no events arrive.
        /// </summary>
        public static void Start()
        {

            observer = new ManagementOperationObserver();
            scope = new ManagementScope("root\\CIMV2");
            scope.Options.EnablePrivileges = true;
            try
            {

                WqlEventQuery q;
                q = new WqlEventQuery();

                q.EventClassName = "__InstanceOperationEvent";
                q.WithinInterval = new TimeSpan(0, 0, 3);
                q.Condition = @"TargetInstance ISA 'Win32_USBControllerDevice'";
                w = new ManagementEventWatcher(scope, q);

                w.EventArrived += new EventArrivedEventHandler(UsbEventArrived);
                w.Start();
            }
            catch
            {
            }
        }


        public static void Stop()
        {
            // w stays null when Start could not create the watcher.
            w?.Stop();
            w?.Dispose();

        }

        /// <summary>
        /// Runs from the WMI watcher's callback. If the device linked to the event still answers
        /// with a DeviceID, it counts as connected. If reading it throws ManagementException, it
        /// counts as gone. Each case also raises the combined event.
        /// </summary>
        private static void UsbEventArrived(object sender, EventArrivedEventArgs e)
        {
            ManagementBaseObject evt = e.NewEvent["TargetInstance"] as ManagementBaseObject;

            
            if (evt == null)
                return;


            using (var device = new ManagementObject(evt["Dependent"].ToString()))
            {
                if(device == null)
                    return;

                string deviceID;
                try
                {
                    deviceID = device.GetPropertyValue("DeviceID").ToString();
                    if (deviceID != string.Empty)
                    {
                        if(DeviceConnected != null)
                            DeviceConnected();

                        if (DeviceConnectedOrDisconnected != null)
                            DeviceConnectedOrDisconnected();
                    }
                }
                catch(ManagementException)
                {
                    if (DeviceDisconnected != null)
                        DeviceDisconnected();
                    if (DeviceConnectedOrDisconnected != null)
                        DeviceConnectedOrDisconnected();
                }

            }
        }
    }

}
