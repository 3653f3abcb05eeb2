/*
 * Models an accessory module whose state lives in a CSR byte image. Outgoing settings are packed
 * into the first bytes of the image and the first six bytes are sent as one request. Incoming
 * responses are written into the image and unpacked into the public properties. Each accepted
 * response runs PropagateCSR, which copies the image, calls UpdateCSR to pack the current settings
 * and step the servo toward its target, and then reads the copy. The constructor sets
 * CommandPending and nothing in this class clears it, so NextPacketToSend builds a packet on every
 * call.
 */
using System;
using SolviVia.Communication;
using System.Xml.Serialization;
using SolviVia;
using System.IO;


namespace SolviVia
{
    public class PAM_AccessoryModule : Protocol_PRO4_IDevice

    {
        /// <summary>
        /// This is just the abstraction of CSR data.
        /// </summary>
        private CSR csr;
        private DateTime LastCommContactTime { get; set; }
        private object _Lock;
        [XmlIgnore]
        public object Lock
        {
            get { return _Lock; }
            private set { _Lock = value; }
        }
        //Arguably the implementation of a CSR accessor-pattern should be maintained
        //ourselves at this extra level above the CSR directly or not at all.
        //In general the CSR design is useful and should not be disturbed.
        //It is reasonable with the CSR class provided to get near raw control of the CSR,
        //which is maintained under a critical section, and therefore although we can
        //use that and make a mess, no state should have been destroyed, since we can
        //use the locks to create sensible changes in one command together.

        [XmlIgnore]
        public int GPIO_DIRECTION { get; set; }
        [XmlIgnore]
        public int GPIO_DATA { get; set; }

        [XmlIgnore]
        public double Servo { get; set; }
        [XmlIgnore]
        public double ServoTarget { get; set; }
        [XmlIgnore]
        public double Slew { get; set; }
        [XmlIgnore]
        public double TimerOut { get; set; }
        [XmlIgnore]
        public double Analog { get; set; }
        [XmlIgnore]
        public double EventCount { get; set; }

        public PAM_AccessoryModule()
        {
            Lock = new object();
            csr = new CSR();
            CommandPending = true;
        }



        #region IDevice Members

        public String DeviceName
        {
            get { return "Simple Accessory Module"; }
        }

        public bool UsesRawComms
        {
            get
            {
                return false;
            }
        }

        public Byte DeviceType
        {
            get { return (byte)DeviceTypes.DEVICE_PROTOCOL_ADAPTER_MUX; }            
        }

        private byte _NetworkID;
        public Byte NetworkID
        {
            get { return _NetworkID; }
            set { _NetworkID = value; }
        }

        public bool HandleResponse_DeviceSpecific(int responseTypeId, byte[] payload)
        {
            return true;
        }

        public void HandleResponse_CSR(uint addr, byte[] payload)
        {
            uint csrSize = (uint)csr.csr_buffer.Length;
            // These tests keep the write inside the buffer. Testing addr <= csrSize first means
            // csrSize - addr can't wrap: with a 16-byte buffer and addr 10, a 6-byte payload is
            // taken and a 7-byte payload is dropped.
            if (payload != null && addr <= csrSize && (uint)payload.Length <= csrSize - addr)
            {
                csr.CSR_SetData(addr, payload);
                PropagateCSR();
            }
            // The contact time is updated even when the payload is null or out of range.
            LastCommContactTime = DateTime.Now;
        }
        private bool _CommandPending = false;
        [XmlIgnore]
        public bool CommandPending
        {
            get { return _CommandPending; }
            set { _CommandPending = value; }
        }

        [XmlIgnore]
        public uint CountPacketsToSend
        {
            get { return (CommandPending ? 1u : 0u); }
        }

        private Protocol_PRO4_Packet BuildStandardControlCommand()
        {
            // Sends bytes 0 to 5, which hold the GPIO direction, GPIO data, servo and timer fields
            // as UpdateCSR last packed them.
            return Protocol_PRO4_Packet.Build_Request(NetworkID, 0x8C, 0, csr.CSR_GetDataCopy(0, 6));
        }
        public Protocol_PRO4_Packet NextPacketToSend
        {
            get
            {
                Protocol_PRO4_Packet pkt = null;
                if (CommandPending)
                {
                    pkt = BuildStandardControlCommand();                    
                }
                return pkt;
            }
        }
        
        public bool IsConnected
        {
            get 
            {
                return true;
            }
        }

        public uint CommsTimeout
        {
            get { return 250; }
        }

        private UInt64 _consecutiveMissedResponseCount = 0;
        [XmlIgnore]
        public UInt64 ConsecutiveMissedResponseCount
        {
            get { return _consecutiveMissedResponseCount; }
            set { _consecutiveMissedResponseCount = value; }
        }

        #endregion

        public void PropagateCSR()
        {            

            int size = csr.csr_buffer.Length;
            // The copy is taken before UpdateCSR writes into the image, so the values read below
            // come from the response and not from the settings just packed.
            byte[] buffer_copy = csr.CSR_GetDataCopy(0, (uint)size);
            
            MemoryStream ms = new MemoryStream(buffer_copy, 0, buffer_copy.Length);                       
            BinaryReader br = new BinaryReader(ms);
            UpdateCSR();
            GPIO_DIRECTION = br.ReadByte();
            GPIO_DATA = br.ReadByte();
            // Bytes 2 and 3 hold the servo field and are skipped, so a response never overwrites
            // Servo.
            br.ReadInt16();
            // This is read as signed, so the 65535 that UpdateCSR writes for -1 comes back as -1.
            TimerOut = br.ReadInt16();
            Analog = br.ReadUInt16();
            Analog /= 1000;
            EventCount = br.ReadUInt32();
            
        }

        public void UpdateCSR()
        {
            UInt32 addr = 0;
            csr.CSR_SetData(ref addr, (Byte)GPIO_DIRECTION);
            csr.CSR_SetData(ref addr, (Byte)GPIO_DATA);
            // Servo is written before the slew step below, so the packed value lags by one step: a
            // Servo of 0.3 is written as 300 even if this call then moves it.
            csr.CSR_SetData(ref addr, (Int16)(Servo * 1000));
            // A TimerOut of -1 is stored as 65535; any other value is cast straight to UInt16.
            if (TimerOut == -1)
                csr.CSR_SetData(ref addr, (UInt16)65535);
            else
                csr.CSR_SetData(ref addr, (UInt16)TimerOut);

            //Deal with servo requested moves                        
            if (Servo != ServoTarget) 
                if (Math.Abs(ServoTarget) < 0.2)
                    Servo = ServoTarget;
            // A target within 0.2 of zero is reached at once. Any other target is approached by
            // Slew per call and clamped there, so Servo 0, target 0.5 and Slew 0.1 give 0.1 after
            // this call. With Slew at its default of 0, Servo moves only through that jump or
            // through Control_Servo_actual.
            if (ServoTarget > Servo)
            {
                Servo += Slew;
                if (Servo > ServoTarget) Servo = ServoTarget;
            }
            else
            {
                Servo -= Slew;
                if (Servo < ServoTarget) Servo = ServoTarget;
            }


        }


        public void Control_Servo(double servo_value)
        {
            // Values smaller than 0.1 in size become 0, and the result is clamped to ±0.75, so
            // 0.05 gives 0 and 0.9 gives 0.75. This keeps Servo * 1000 inside Int16.
            if (Math.Abs(servo_value) < 0.1) servo_value = 0;
            servo_value = Math.Min(0.75, servo_value);
            servo_value = Math.Max(-0.75, servo_value);
            ServoTarget = servo_value;
        }
        public void Control_Servo_actual(double servo_value)
        {
            Servo = servo_value;
            ServoTarget = servo_value;
        }
    }
}
