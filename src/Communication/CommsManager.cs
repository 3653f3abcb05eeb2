using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Diagnostics;
using System.Threading;

namespace SolviVia.Communication
{
    public class CommsManager
    {
        //communications thread - run serial client, read incoming
        //  packets, write outgoing packets
        Thread thread;

        //communication to the comms-loop thread that it got a 
        //packet. this is how the comms-loop knows a) to proceed 
        //with the next packet and b) not to count it as an 
        //error/missed packet
        ManualResetEvent GotResponse;

        //use this to lock the list of devices from being modified
        object deviceListSync;
        //when false, devices can be added to device dictionary
        bool deviceListIsLocked;

        //list of devices to poll
        Dictionary<int, Protocol_PRO4_IDevice> device;

        //communication to thread to kill it
        bool kill;

        //what serial port is active - if a device exists
        //  that uses a protocol other than the PRO4 protocol
        //  then there is some work having to do with detecting
        //  which protocol is in use...
        CommPort ActivePort;

        //for PRO4: parses the serial port stream and
        //  fires events
        Protocol_PRO4_Parser Protocol_pro4;

        //how many missed responses there have been
        ulong MissedResponseCount;
        //how many errors - drive at it!
        ulong ErrorCount;

        //track last packetRx time and last turn-around time
        static DateTime LastPacketTime;
        static TimeSpan ConsecutiveRXTimeSpan;
        public static double CurrentTurnAroundTime { get { return ConsecutiveRXTimeSpan.TotalMilliseconds; } }

        public CommsManager()
        {
            Protocol_pro4 = new Protocol_PRO4_Parser();
            Protocol_pro4.PacketRx += Protocol_pro4_PacketRx;

            ActivePort = new CommPort();
            ActivePort.ReceivedData += ActivePort_ReceivedData;

            GotResponse = new ManualResetEvent(false);
            deviceListSync = new object();
            deviceListIsLocked = false;
            device = new Dictionary<int, Protocol_PRO4_IDevice>();
        }

        /// <summary>
        /// Add a PRO4 device - none will communicate unless devices are attached.
        /// This can only be done when the comms loop is not running.
        /// </summary>
        /// <param name="dev">Device with its ability to generate and parse packets</param>
        public void AttachDevice(Protocol_PRO4_IDevice dev)
        {
            lock (deviceListSync)
            {
                if (deviceListIsLocked)
                    throw new InvalidOperationException("Devices can only be attached when comm loop is inactive");

                device.Add(dev.NetworkID, dev);
            }
        }
        public void SwitchDeviceID(Protocol_PRO4_IDevice dev, int oldId)
        {
            lock (deviceListSync)
            {
                if (deviceListIsLocked)
                    throw new InvalidOperationException("Devices ID's can only be altered when comm loop is inactive");

                device.Remove(oldId);
                device.Add(dev.NetworkID, dev);
            }
        }

        
        private Protocol_PRO4_IDevice currentDevice;

        private Protocol_PRO4_IDevice CurrentDevice
        {
            get { return currentDevice; }
            set { currentDevice = value; }
        }

        void ActivePort_ReceivedData(object sender, CommPort.DataReceivedArgs dataArg)
        {
            if (CurrentDevice != null)
            {
                //determine which system should handle this
                if (CurrentDevice.UsesRawComms)
                {
                    if (CurrentDevice.HandleResponse_DeviceSpecific(0, dataArg.buffer))
                        GotResponse.Set();
                }
                else
                {
                    ErrorCount += Protocol_pro4.parse(dataArg.buffer);
                }
            }
        }

        /// <summary>
        /// Goes through the following sequence of activities:
        /// 1. enumerates serial ports
        /// 2. opens the first port
        /// 3. asks for ID on all nodes to initialize, then 
        /// 4. starts a thread that polls the system looking for changes in commanded values
        /// </summary>
        public void Start(string CommPortName)
        {
#if TRACE
            Trace.WriteLine("CommsManager Start " + CommPortName);
#endif
            LastPacketTime = DateTime.Now;

            ErrorCount = 0;

            kill = false;

            if(CommPortName == null) CommPortName = "AUTO";
            if (CommPortName.ToUpper() != "AUTO")
            {
                ActivePort.Open(CommPortName);

                //the loop polls the devices at once: DO NOT ALLOW attaching devices...
                lock (deviceListSync)
                {
                    deviceListIsLocked = true;
                }
            }
            
            thread = new Thread(CommsLoop);

            //fork off the thread, and pass it 'this' for shared 
            thread.Start(this);
#if TRACE
            Trace.WriteLine("CommsManager Start Done");
#endif
        }

        /// <summary>
        /// This is how the thread is stopped: kill is set and the loop is waited for
        /// </summary>
        public string Stop()
        {
            try
            {
                kill = true;
                //if detection was running, this should shut it off
                CommPort.ForceStopEnumerating = true;
#if TRACE
                Trace.WriteLine("CommsManager Stopping Thread");
#endif
                if (thread.ThreadState != System.Threading.ThreadState.Stopped)
                    if (thread.Join(500) == false)
                    {
                        //the loop ends by itself once kill is set
                        thread.Join();
#if TRACE
                        Trace.WriteLine("CommsManager Thread had to be waited for");
#endif
                    }

#if TRACE
                Trace.WriteLine("CommsManager Thread stopped.");
#endif
                lock (deviceListSync)
                {
                    deviceListIsLocked = false;
                }

                try
                {
#if TRACE
                    Trace.WriteLine("CommsManager Closing port.");
#endif
                    ActivePort.Close();
                }
                catch (Exception e)
                {
                    Trace.
                        WriteLine("CommsManager Exception: " + e.Message);
                }
#if TRACE
                Trace.WriteLine("CommsManager Thread stop done.");
#endif
                CommPort.ForceStopEnumerating = false;
                return ActivePort.SimpleName;
            }
            catch
            { }
            return null;
        }

        /// <summary>
        /// PRO4 parser uses this to tell comms manager that a packet was received
        /// </summary>
        void Protocol_pro4_PacketRx(object sender, Protocol_PRO4_Packet_EventArgs e)
        {
            if (e.packet.IsResponse)
            {
                //track last packet time and turn-around time
                ConsecutiveRXTimeSpan = DateTime.Now - LastPacketTime;
                LastPacketTime = DateTime.Now;

                //find the device - there should only be one!
                Protocol_PRO4_IDevice d;
                try
                {
                    d = device[e.packet.header.id];
                }
                catch (KeyNotFoundException)
                {
                    d = null;
                }
                if (d != null)
                {
                    if (e.packet.IsDeviceSpecific)
                    {
                        d.HandleResponse_DeviceSpecific(e.packet.header.flags, e.packet.payload);
                    }
                    else
                    {
                        d.HandleResponse_CSR(e.packet.header.address, e.packet.payload);
                    }
                }
                //clear the response flag
                GotResponse.Set();
            }
            else
            {
                //it is unexpected to have a case in v1 product 
                //  where an "Auto-discover" packet is recieved...
                //  c'est tout.
            }
        }

        /// <summary>
        /// The override loop - not sure how much overhead this is causing..
        /// The pump spins at full speed...
        /// need to implement a timer or a system where the IDevice can tell
        /// us how/when to behave...
        /// </summary>
        /// <param name="commsManagerObj"></param>
        static void CommsLoop(object commsManagerObj)
        {
#if TRACE
            Trace.WriteLine("CommsManager Starting Comms Loop");
#endif
            CommsManager comms = (CommsManager)commsManagerObj;

            do
            {
                if (comms.ActivePort.IsOpen)
                {
                    //talk to devices
                    foreach (Protocol_PRO4_IDevice d in comms.device.Values)
                    {
                        comms.CurrentDevice = d;
                        for (int i = 0; i < d.CountPacketsToSend; i++)
                        {
                            if (comms.kill == true) break;

                            Protocol_PRO4_Packet p = d.NextPacketToSend;
                            //clear the response variable...
                            comms.GotResponse.Reset();

                            //device may decide to use raw comms...
                            if (d.UsesRawComms)
                            {
                                comms.ActivePort.Write(p.payload);
                            }
                            else
                                comms.ActivePort.Write(p.PacketBuffer);

                            //only potentially expect a response if it was 
                            //  a request - a device could report to the comms
                            //  manager that it has a response error count...
                            //  or something - whatever...
                            if (p.header.flags != 0)
                            {
                                //wait up to the comms-timeout to get a response
                                if (comms.GotResponse.WaitOne((int)d.CommsTimeout) == false)
                                {
                                    comms.MissedResponseCount++;
                                    comms.ErrorCount++;
                                    d.ConsecutiveMissedResponseCount++;
                                }
                                else
                                {
                                    d.ConsecutiveMissedResponseCount = 0;
                                }
                            }
                        }//for packet...
                    }//for each device...
                }
                else
                {
                    comms.AutoDetectionLoop();

                    //DO NOT ALLOW attaching devices...
                    lock (comms.deviceListSync)
                    {
                        comms.deviceListIsLocked = true;
                    }
                }
            } while (comms.kill == false);
#if TRACE
            Trace.WriteLine("CommsManager Comms Loop Done");
#endif
        }

        private void AutoDetectionLoop()
        {
            //detect comms
            AutoDetect autoDetect = new AutoDetect();

            while (!autoDetect.DeviceDetected && !kill)
            {
                autoDetect.SendExploratory();

                //give things a chance to develop...
                Thread.Sleep(500);
            }

            //stop trying to communicate
            autoDetect.Done();

            if (autoDetect.DeviceDetected)
            {
#if TRACE
                Trace.WriteLine("CommsManager Autodetect OK " + autoDetect.ConnectionName);
#endif
                //open the port
                ActivePort.Open(autoDetect.ConnectionName);
            }
        }
    }//CommsManager

    public class AutoDetect
    {
        CommPort[] Ports;
        Dictionary<CommPort, Protocol_PRO4_Parser> parser;

        public bool DeviceDetected { get; protected set; }
        public string ConnectionName { get; protected set; }

        public AutoDetect()
        {
#if TRACE
            Trace.WriteLine("CommsManager Autodetect start");
            Trace.WriteLine("CommsManager Enumerate ports");
#endif
            List<CommPortName> list = CommPort.EnumeratePorts(true);
            Ports = new CommPort[list.Count];
#if TRACE
            Trace.WriteLine("CommsManager Create parser");
#endif
            parser = new Dictionary<CommPort, Protocol_PRO4_Parser>();
#if TRACE
            Trace.WriteLine("CommsManager Autodetect " + list.Count + " ports");
#endif

            //create and open all
            for (int i = 0; i < list.Count; i++)
            {
#if TRACE
                Trace.WriteLine("CommsManager Autodetect " + list[i].SimpleName);
#endif
                CommPort port = new CommPort();
                Ports[i] = port;
                if (port.Open(list[i].SimpleName))
                {
                    port.ReceivedData += port_ReceivedData;

                    parser[port] = new Protocol_PRO4_Parser(port);
                    parser[port].PacketRx += AutoDetect_PacketRx;
                }
                else
                {
#if TRACE
                    Trace.WriteLine("CommsManager Autodetect could not open " + list[i].SimpleName);
#endif
                }
            }
#if TRACE
            Trace.WriteLine("CommsManager Autodetect started.");
#endif
        }

        void AutoDetect_PacketRx(object sender, Protocol_PRO4_Packet_EventArgs e)
        {
            //the only way a zero-length packet will be received is if the 
            //  drive is outside of range of device id's to explore...
            //  so we know that there are no drives on that port
            if (e.packet.header.length == 0)
            {
                (sender as Protocol_PRO4_Parser).AttachedPort.DiscardBuffers();
                (sender as Protocol_PRO4_Parser).AttachedPort.Close();
                (sender as Protocol_PRO4_Parser).PacketRx -= AutoDetect_PacketRx;
            }
            else
            {
                //it's valid!
                DeviceDetected = true;

                ConnectionName = (sender as Protocol_PRO4_Parser).AttachedPort.SimpleName;
            }
        }

        void port_ReceivedData(object sender, CommPort.DataReceivedArgs dataArg)
        {
            CommPort port = sender as CommPort;
            //send to the parser...
            parser[port].parse(dataArg.buffer);
        }

        public void Done()
        {
            foreach (CommPort port in Ports)
            {
                port.ReceivedData -= port_ReceivedData;
                try
                {
                    parser[port].PacketRx -= AutoDetect_PacketRx;
                }
                catch (KeyNotFoundException)
                {
                    Console.WriteLine("Parser not there");
                }
                port.Close();
                port.Dispose();
            }
        }

		public static List<byte> AutoDetectId = new List<byte>();
		
		int idIndex = 0;
        /// <summary>
        /// Sends a REQUEST packet with a zero-length EXPLORATORY.
        /// </summary>
        public void SendExploratory()
        {
            byte exploratoryId;
			
			if(AutoDetectId.Count == 0)
				exploratoryId = 1;
			else
            	exploratoryId = AutoDetectId[idIndex++];
			
			
            if (idIndex >= AutoDetectId.Count) idIndex = 0;

            //packet with no address designation...
            Protocol_PRO4_Packet p = Protocol_PRO4_Packet.
                Build_Request(exploratoryId, 1, 0, null);

            foreach (CommPort port in Ports)
            {
                if (port.IsOpen)
                {
                    port.Write(p.PacketBuffer);
                }
            }
        }
    }//AutoDetect
}
