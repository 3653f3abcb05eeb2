using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Xml.Serialization;

namespace SolviVia.Communication
{
    /// <summary>
    /// Top level PRO4 Framework Adapter with transaction based communications over a serial port.
    /// This class is designed to be inherited and built into real device specific Adaptors.
    /// </summary>
    [Serializable]
    [XmlRoot("Protocol_PRO4_InterfaceAdapter")]
    public class Protocol_PRO4_InterfaceAdapter : Protocol_PRO4_IDevice
    {
        /// <summary>
        /// Used as flags when MaxRxCount is 0: a standard response of the maximum length.
        /// </summary>
        public const byte REPLY_SEND_MAX_AVAILABLE_FLAG = Protocol_PRO4_Packet.RESPONSE_TYPE_FLAG | Protocol_PRO4_Packet.RESPONSE_LENGTH_MAX;

        // IO
        private Queue<Byte> Input;
        /// <summary>
        /// Input holds port data waiting to be sent in requests. Output holds response data waiting
        /// to go back to the port or to Read.
        /// </summary>
        private Queue<Byte> Output;

        private UInt32 BytesReceived;

        private Byte _MaxRxCount = 0;   // how many bytes we can receive back

        private CommPort port;

        #region ======= Accessors =========

        /// <summary>
        /// We consider a device lost if we miss more than 25 packets in a row
        /// </summary>
        private bool DeviceLostConnection
        {
            get
            {
                // More than 25, so the 26th consecutive miss marks the device lost.
                return ConsecutiveMissedResponseCount > 25;
            }
        }

        public virtual string DeviceName
        {
            get;
            set;
        }

        public virtual bool UsesRawComms
        {
            get;
            set;
        }

        public virtual byte DeviceType
        {
            get;
            set;
        }

        public virtual byte NetworkID
        {
            get;
            set;
        }

        /// <summary>
        /// Returns true once the bytes received since the last Tx reach ExpectedResponseLength.
        /// With a value of 0, any response completes the transaction.
        /// </summary>
        public bool HandleResponse_DeviceSpecific(int responseTypeId, byte[] buf)
        {
            // multi-part relay sync complications
            if (this.UsesRawComms == false && DeviceType == (byte)DeviceTypes.DEVICE_PROTOCOL_ADAPTER_MUX)
            {
                byte len = buf[0];

                // For device type 16 without raw comms, the first byte is not passed on.
                // BytesReceived below still counts it.
                this.Rx(buf.Skip(1).ToArray()); // starting at 1
            }
            else
                this.Rx(buf);


            BytesReceived += (UInt32)(buf.Length);

            if (BytesReceived >= ExpectedResponseLength)
                return true;
            else
                return false;
        }

        public void HandleResponse_CSR(UInt32 addr, byte[] buf)
        {
        }

        [XmlIgnore]
        public UInt32 CountPacketsToSend
        {
            // Returns 1 whenever data is queued. Otherwise, in device-initiated mode, empty polls
            // continue until the device is considered lost.
            get
            {
                // always generate a packet if we are the host
                if (Input.Count > 0) // we have data to send, so generate packet
                    return 1;
                else
                {
                    // early out if we have given up on the device
                    if (HostInitiatedComms == false)
                    {
                        if (DeviceLostConnection)
                            return 0;
                        else
                            return 1;
                    }
                    else
                        return 0;
                }
            }
        }

        [XmlIgnore]
        public Protocol_PRO4_Packet NextPacketToSend
        {
            get
            {
                return this.Tx();
            }
        }

        public virtual UInt32 CommsTimeout
        {
            get;
            set;
        }

        [XmlIgnore]
        public UInt64 ConsecutiveMissedResponseCount
        {
            get;
            set;
        }

        /// <summary> PORT NAME </summary>
        public CommPortName PortName
        {
            get;
            set;
        }

        /// <summary> BAUD RATE </summary>
        public int BaudRate
        {
            get;
            set;
        }

        /// <summary> MAX LENGTH INPUT </summary>
        public int MaxLength_input
        {
            get;
            set;
        }

        /// <summary> MAX LENGTH OUTPUT </summary>
        public int MaxLength_output
        {
            get;
            set;
        }

        /// <summary> MAX TX COUNT </summary>
        public byte MaxTxCount
        {
            get;
            set;
        }

        public virtual UInt32 ExpectedResponseLength
        {
            get;
            set;
        }

        /// <summary> MAX RX COUNT </summary>
        public Byte MaxRxCount
        {
            get
            {
                return _MaxRxCount;
            }
            set
            {
                // Values above 127 cannot fit in the 7-bit response length, so they fall back to
                // 0. Tx then uses REPLY_SEND_MAX_AVAILABLE_FLAG.
                if (value > Protocol_PRO4_Packet.RESPONSE_LENGTH_MAX)
                    _MaxRxCount = 0;
                else
                    _MaxRxCount = value;
            }
        }

        public bool ImmediateOutput
        {
            get;
            set;
        }

        public virtual bool HostInitiatedComms
        {
            get;
            set;
        }

        #endregion

        // default Constructor
        public Protocol_PRO4_InterfaceAdapter()
        {
            port = new CommPort();
            this.ConsecutiveMissedResponseCount = 0;

            port.ReceivedData += new CommPort.ReceivedDataHandler(this.Port_ReceivedData);
            this.MaxLength_input = 1024;
            this.MaxLength_output = 1024;
            // Only a capacity hint. The MaxLength limits are enforced by the checks in Write and
            // Rx.
            Input = new Queue<byte>(this.MaxLength_input);
            Output = new Queue<byte>(this.MaxLength_output);

            this.ImmediateOutput = true;
            // Caps each request payload at 127 bytes, within the 254-byte frame limit.
            this.MaxTxCount = Protocol_PRO4_Packet.RESPONSE_LENGTH_MAX;
        }

        public bool Open(string portName, int baudRate)
        {
            this.PortName = new CommPortName();
            this.PortName.SimpleName = portName;
            this.BaudRate = baudRate;
            return port.Open(portName, baudRate, true);
        }

        public bool Open()
        {
            if (this.PortName == null)
                return false;

            return port.Open(this.PortName.SimpleName, this.BaudRate, true);
        }

        public void Close()
        {
            port.Close();
        }

        public virtual void Rx(byte[] data)
        {
            if (this.ImmediateOutput)
            {
                if (data.Length > 0)
                    port.Write(data);
            }
            else
            {
                lock (Output)
                {
                    // Bytes beyond MaxLength_output are dropped without notice.
                    foreach (byte b in data)
                        if (Output.Count < MaxLength_output)
                            Output.Enqueue(b);
                }
            }
        }

        public virtual Protocol_PRO4_Packet Tx()
        {
            int bytes = Math.Min(Input.Count, this.MaxTxCount);

            Protocol_PRO4_Packet packet = new Protocol_PRO4_Packet();

            byte[] buf;

            // Prepare Payload
            if (bytes == 0)
            {
                // In host-initiated mode an empty queue sends nothing. Otherwise an empty request
                // is still sent to poll the device.
                if (this.HostInitiatedComms)
                    return null;  // no output data, so don't produce a packet
                else
                    buf = null;
            }
            else
            {
                buf = new byte[bytes];
                lock (Input)
                {
                    for (int i = 0; i < bytes; i++)
                    {
                        buf[i] = Input.Dequeue();
                    }
                }
            }
            byte flag;
            // Send Payload
            if (MaxRxCount == 0)
            {
                flag = REPLY_SEND_MAX_AVAILABLE_FLAG;
            }
            else
            {
                // MaxRxCount 20 gives flags 0x80 | 0x14 = 0x94.
                flag = (byte)(Protocol_PRO4_Packet.RESPONSE_TYPE_FLAG | this.MaxRxCount);
            }
            packet.Format_Request(this.NetworkID, flag, Protocol_PRO4_Packet.ADDR_CUSTOM_COMMAND, buf);

            // Restarts the count so that HandleResponse_DeviceSpecific measures only the reply to
            // this request.
            BytesReceived = 0;

            return packet;
        }

        /// <summary>
        /// Acquire all available data
        /// </summary>
        public virtual byte[] Read
        {
            get
            {
                byte[] outBuf = null;
                lock (Output)
                {
                    // Copying and clearing under one lock means no byte is returned twice or lost
                    // between the two steps.
                    outBuf = Output.ToArray();
                    Output.Clear();
                }
                return outBuf;
            }
        }

        [XmlIgnore]
        public int RxCount
        {
            get
            {
                return Output.Count;
            }
        }

        /// <summary>
        /// Queues up data to be sent during comm transaction
        /// </summary>
        /// <param name="buf"></param>
        public virtual bool Write(byte[] buf)
        {
            foreach (byte b in buf)
            {
                // Stops at the first byte that does not fit. Bytes before it stay queued.
                if (Write(b) == false)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Queues up data to be sent during comm transaction
        /// </summary>
        /// <param name="buf"></param>
        public virtual bool Write(byte b)
        {
            if (Input.Count < this.MaxLength_input)
            {
                lock (Input)
                {
                    Input.Enqueue(b);
                }
                return true;
            }
            else
                return false;
        }

        // We will autmatically insert data into the input buffer
        public virtual void Port_ReceivedData(object sender, CommPort.DataReceivedArgs dataArg)
        {
            // Port data is queued for later requests. The result is ignored, so bytes beyond
            // MaxLength_input are dropped.
            Write(dataArg.buffer);
        }
    }
}
