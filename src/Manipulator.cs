using System;
using System.Xml.Serialization;
using SolviVia.Communication;

namespace SolviVia
{
	/// <summary>
	/// Sends a three-state gripper command and repeats it on a timer. Responses are ignored.
	/// </summary>
	public class Manipulator : Protocol_PRO4_IDevice
	{
        private object _Lock;
		public object Lock
		{
            get { return _Lock; }
            private set { _Lock = value; }
		}
		public bool IsOpening
		{
			get
			{
				return state == State.Opening;
			}
		}
		public bool IsClosing
		{
			get
			{
				return state == State.Closing;
			}
		}

		private State state = State.Stationary;
		private UInt32 RetryCount = 0;
		/// <summary>
		/// 15 retries at 100 ms, with the interval set by RetryTimeout.
		/// </summary>
		private const UInt32 Retries = 15; //15 retries at 100ms, is about 1.5 sec to complete the command
		private Int32 RetryTimeout = 100;
		private DateTime LastCommandTransmissionTime;

		/// <summary>
		/// The manipulator uses two different sets of CSR (System memory), for different manipulators.
		/// The Address and Content of our Read and Write we're certain of, without having a device in
		/// our hands. The response to our inquiries, at this time, we don't know how to interpret.		
		/// </summary>
        private CSR _csr;
		private CSR csr
		{
            get { return _csr; }
            set { _csr = value; }
		}
        private UInt64 _consecutiveMissedResponseCount;
        [XmlIgnore]
        public UInt64 ConsecutiveMissedResponseCount
        {
            get { return _consecutiveMissedResponseCount; }
            set { _consecutiveMissedResponseCount = value; }
        }

		/// <summary>
		/// Only a change of state queues a send, so a held button does not restart the retry count.
		/// </summary>
		private void SetState(Manipulator.State _state)
		{
			if (_state != state)
			{
				state = _state;
				CommandPending = true; //Send a command now..
				RetryCount = Manipulator.Retries;
			}
		}

		/// <summary>
		/// A positive duration starts Opening. A release stops motion only if the state is still
		/// Opening, so letting go of one button does not cancel the other.
		/// </summary>
		public void Control_Open(Double btn_duration)
		{
			if (btn_duration > 0)
			{
				SetState(Manipulator.State.Opening);
			}
			else
			{
				if (state == Manipulator.State.Opening)
					SetState(Manipulator.State.Stationary);
			}
		}
		public void Control_Close(Double btn_duration)
		{
			if (btn_duration > 0)
			{
				SetState(Manipulator.State.Closing);
			}
			else
			{
				if (state == Manipulator.State.Closing)
					SetState(Manipulator.State.Stationary);
			}
		}

        //Control commands refer to the Summary level commands that the Summary will call
        //when on-timer event triggered pushes a control command.

		private bool _CommandPending = false;
        public bool CommandPending
        {
            // Pending when flagged, or when retries remain and at least RetryTimeout ms have
            // passed. After SetState the first send goes at once and 14 resends follow, one per
            // 100 ms or more: 15 sends over about 1.4 s.
            get { return _CommandPending || (RetryCount > 0 && ((DateTime.Now - LastCommandTransmissionTime).TotalMilliseconds >= RetryTimeout)); }
            set { _CommandPending = value; }
        }

        public uint CountPacketsToSend
        {
            get { return (CommandPending ? 1u : 0u); }
        }

        private Byte[] Manip_Payload = { 0x35, 0x49, 0, 0, 0, 0, 0, 0 };
        private Protocol_PRO4_Packet BuildPacket_Open()
        {            
            // Byte 6 carries the motion code (3, 2 or 0); the other payload bytes never change.
            Manip_Payload[6] = 3;
            return Protocol_PRO4_Packet.Build_Request(NetworkID, Protocol_PRO4_Packet.NO_RESPONSE, Protocol_PRO4_Packet.ADDR_CUSTOM_COMMAND, Manip_Payload);
        }
        private Protocol_PRO4_Packet BuildPacket_Close()
        {            
            Manip_Payload[6] = 2;
            return Protocol_PRO4_Packet.Build_Request(NetworkID, Protocol_PRO4_Packet.NO_RESPONSE, Protocol_PRO4_Packet.ADDR_CUSTOM_COMMAND, Manip_Payload);
        }
        private Protocol_PRO4_Packet BuildPacket_Stationary()
        {            
            Manip_Payload[6] = 0;
            return Protocol_PRO4_Packet.Build_Request(NetworkID, Protocol_PRO4_Packet.NO_RESPONSE, Protocol_PRO4_Packet.ADDR_CUSTOM_COMMAND, Manip_Payload);
        }

        public Protocol_PRO4_Packet NextPacketToSend
        {
            get
            {
                Protocol_PRO4_Packet pkt = null;
                if (CommandPending || (RetryCount > 0 && ((DateTime.Now - LastCommandTransmissionTime).TotalMilliseconds >= RetryTimeout)))
                {
                    switch (state)
                    {
                        case (State.Opening):
                            pkt = BuildPacket_Open();
                            break;
                        case (State.Closing):
                            pkt = BuildPacket_Close();
                            break;
                        case (State.Stationary):
                            pkt = BuildPacket_Stationary();
                            break;
                    }
                    // Timestamp and decrement happen only when a packet is taken, so polling
                    // CountPacketsToSend alone uses up no retries.
                    LastCommandTransmissionTime = DateTime.Now;
                    if (RetryCount > 0)
                        RetryCount--;
                    CommandPending = false;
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

        public UInt32 CommsTimeout
        {
            get { return 250; }
        }

		public enum State
		{
			Stationary,
			Opening, //Don't forget this is ACTUALLY closing the jaws, due to thruster polarity
			Closing  //Don't forget this is ACTUALLY opening the jaws, due to thruster polarity
		}

		public Manipulator()
		{
            Lock = new object();
		}

		#region IDevice Members

        public String DeviceName
        {
            get { return "Simple Manipulator"; }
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
            get { return (byte)DeviceTypes.DEVICE_MANIPULATOR; }
        }

        public Byte NetworkID
		{
            // Always 66; assignments are ignored.
            get { return 66; }
            set { }
		}

        public bool HandleResponse_DeviceSpecific(int responseTypeId, byte[] payload)
        {
            return true;
        }

        public  void HandleResponse_CSR(UInt32 addr, byte[] payload)
		{            
		}
		#endregion		
	}
}
