/*
 * Wraps one System.IO.Ports.SerialPort so a COM port can be opened by any name that contains
 * "COMn", bytes can be written, and received bytes can be taken either through the ReceivedData
 * event or by polling RxCount and RxData. Open reconfigures the same underlying port on each call,
 * so one CommPort can be closed and reopened on another port. The static EnumeratePorts and Check
 * need no instance and use their own temporary SerialPort objects; the only thing they share with
 * callers is the static stop flag. Dispose releases the wrapped port, either directly or from the
 * finalizer.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Management;

namespace SolviVia.Communication
{
    public class CommPort : IDisposable
	{
        public class DataReceivedArgs : EventArgs
        {
            /// <summary>
            /// Holds exactly the bytes returned by one Read call in the receive handler, already
            /// trimmed to that count.
            /// </summary>
            public byte[] buffer;
            public DataReceivedArgs(byte[] _buffer)
            {
                buffer = _buffer;
            }
        }
        public delegate void ReceivedDataHandler(object sender, DataReceivedArgs dataArg);
        private SerialPort port;
        public const int DefaultBaudRate = 115200;

        /// <summary>
        /// Holds only the "COMn" part that Open cuts out, not the full name the caller passed.
        /// </summary>
        private string simpleName;
        public string SimpleName
        {
            get { return simpleName; }
            protected set { simpleName = value; }
        }

        public CommPort()
        {
            port = new SerialPort();
        }

        public bool Open(string portName, int baudRate, bool eventDriven)
        {
            try
            {
                //A match checks if the given string could be found, it does not correct the string
                Match m = Regex.Match(portName, "COM[0-9]*");
                // The first match is cut out, so "USB Serial Device (COM7)" yields "COM7". With no
                // match the result is empty, the port name setter or Open rejects it, and the
                // catch turns that into false.
                SimpleName = portName.Substring(m.Index, m.Length);
                // The port name can't be changed while the port is open, so a reopen on the same
                // object has to close first.
                port.Close();
                port.PortName = SimpleName;
                port.BaudRate = baudRate;
                port.DtrEnable = true;
                port.RtsEnable = true;
                port.Handshake = Handshake.None;
                // These 500 ms values overwrite anything set earlier through WriteTimeout or
                // ReadTimeout, so changes to those properties only last if made after Open.
                port.WriteTimeout = 500;
                port.ReadTimeout = 500;
                // With eventDriven false no handler is attached, and data is only taken by polling
                // RxCount and RxData. A handler from an earlier Open is taken off first.
                port.DataReceived -= new SerialDataReceivedEventHandler(port_SerialDataReceived);
                if (eventDriven)
                    port.DataReceived += new SerialDataReceivedEventHandler(port_SerialDataReceived);
                port.Open();
                return port.IsOpen;
            }
            catch
            {
                // Any failure, including a port held by another program, is reported only as false
                // and the exception is dropped.
                return false;
            }
        }

        public bool Open(string portname)
        {
            Trace.WriteLine("CommPort Open " + portname);
            return Open(portname, CommPort.DefaultBaudRate, true);
        }

        public bool OpenPolled(string portname)
        {
            Trace.WriteLine("CommPort Open polled " + portname);
            return Open(portname, CommPort.DefaultBaudRate, false);
        }

        public void Close()
        {
            port.Close();
        }

        public bool Write(byte[] buf)
        {
            try
            {
                // This may block up to WriteTimeout. A timeout, an I/O error or a closed port each
                // give false, while other exception types reach the caller.
                port.Write(buf, 0, buf.Length);
                return true;
            }
            catch (System.TimeoutException)
            {
                return false;
            }
            catch (System.IO.IOException)
            {
                return false;
            }
            catch (System.InvalidOperationException)
            {
                return false;
            }
        }

        public bool Write(byte b)
        {
            byte[] buf = new byte[1];
            buf[0] = b;
            return Write(buf);
        }

        /// <summary>
        /// This flag is static, so every caller and thread shares it. EnumeratePorts checks it on
        /// each loop pass and returns the partial list. Nothing in this class sets it back to
        /// false, so later enumerations also stop at their first candidate until a caller clears
        /// it.
        /// </summary>
        private static bool forceStopEnumerating = false;
        public static bool ForceStopEnumerating
        {
            get { return forceStopEnumerating; }
            set { forceStopEnumerating = value; }
        }

        /// <summary>
        /// Runs two passes. The first takes driver-reported devices that name a COM port, and the
        /// second takes raw port names not already covered. With withOpenableCheck, a candidate is
        /// kept only if Check can open it, so ports held by another program are left out.
        /// </summary>
        public static List<CommPortName> EnumeratePorts(bool withOpenableCheck)
        {
            Trace.WriteLine("CommPort Enumerate ports");
            String[] rawSimpleNames = SerialPort.GetPortNames();
            List<CommPortName> result = new List<CommPortName>();

            ManagementObjectCollection collection;
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_PnPEntity WHERE ClassGUID = '{4D36E978-E325-11CE-BFC1-08002BE10318}'");
            collection = searcher.Get();
            //Search results will be locations where USB-to-serial adapters attached
            //The search results are how the adapter presents itself to the OS, which is its "friendly name" so to speak
            foreach (var device in collection)
            {
                if (forceStopEnumerating)
                    return result;
                CommPortName p = new CommPortName();
                p.FriendlyName = device["Name"].ToString();
                if (p.FriendlyName.Contains("COM"))
                {
                    Match m = Regex.Match(p.FriendlyName, "COM[0-9]*");
                    p.SimpleName = p.FriendlyName.Substring(m.Index, m.Length);
                    Trace.WriteLine("CommPort Enumerate check " + p.SimpleName);
                    // A port rejected here never enters result, so the second pass finds no
                    // duplicate for it and runs Check on it a second time.
                    if (!withOpenableCheck || Check(p.SimpleName))
                    {
                        result.Add(p);
                    }
                    Trace.WriteLine("CommPort Enumerate check ok");
                }


            }

            //All "non-USB" serial ports should show up as these
            //We can't really get "Friendly Names" for ports like this
            foreach (string n in rawSimpleNames)
            {
                if (forceStopEnumerating)
                    return result;
                if (n.Contains("COM"))
                {
                    bool found = false;
                    // The duplicate test is a linear scan by SimpleName. If COM5 was already added
                    // from "USB Serial Port (COM5)", a raw "COM5" is skipped. A raw "COM1" is
                    // added with only a SimpleName, so its BestName is "COM1".
                    foreach (CommPortName p in result)
                    {
                        if (p.SimpleName == n)
                        {
                            found = true;
                        }
                    }
                    if (!found)
                    {
                        Trace.WriteLine("CommPort Enumerate check " + n);
                        if (!withOpenableCheck || Check(n))
                        {
                            CommPortName p = new CommPortName();
                            p.SimpleName = n;
                            result.Add(p);
                        }
                        Trace.WriteLine("CommPort Enumerate check ok");
                    }
                }
            }
            return result;
        }

        //A mini class to let us check if a port is open, or at least if we can get access to it
        public static bool Check(string portName)
        {
            Trace.WriteLine("CommPort Check "+portName);
            SerialPort p = new SerialPort(portName);
            try
            {
                p.WriteTimeout = 100;
                p.DtrEnable = false;
                p.Handshake = Handshake.None;
                Trace.WriteLine("CommPort Check Open");
                p.Open();
                Trace.WriteLine("CommPort Check Ok");
            }
            catch
            {
                Trace.WriteLine("CommPort Check Could not open");
                // Any open failure, such as the port being in use or absent, counts as not
                // openable.
                return false;
            } //could not open
            // After a successful open, a failure to discard or close is only traced and the port
            // still counts as openable.
            try
            {
                Trace.WriteLine("CommPort Check Close");
                p.DiscardInBuffer();
                p.Close();
                Trace.WriteLine("CommPort Check Done");
            }
            catch
            {
                Trace.WriteLine("Commport Check could not close");
            }
            return true;
        }

        public void DiscardBuffers()
        {
            // Discarding on a closed port throws, so for a closed port the call does nothing.
            if (port.IsOpen)
            {
                port.DiscardInBuffer();
                port.DiscardOutBuffer();
            }
        }

        public int WriteTimeout
        {
            get
            {
                return port.WriteTimeout;
            }
            set
            {
                port.WriteTimeout = value;
            }
        }

        public int ReadTimeout
        {
            get
            {
                return port.ReadTimeout;
            }
            set
            {
                port.ReadTimeout = value;
            }
        }

        public bool IsOpen
        {
            get
            {
                return port.IsOpen;
            }
        }
        public int RxCount
        {
            get
            {
                return port.BytesToRead;
            }
        }
        public byte[] RxData
        {
            get
            {
                // Returns null when no bytes are waiting or when the read throws.
                byte[] buffer = null;
                if (port.BytesToRead > 0)
                {
                    int length = port.BytesToRead;
                    buffer = new byte[length];
                    try
                    {
                        // Read may return fewer bytes than requested, so the array is shrunk to
                        // the count actually read: 10 bytes waiting and 6 read give a 6-byte
                        // array.
                        Array.Resize(ref buffer, port.Read(buffer, 0, length));
                    }
                    catch
                    {
                        buffer = null;
                    }

                }
                return buffer;
            }
        }

        public event ReceivedDataHandler ReceivedData;

        /// <summary>
        /// SerialPort raises this on a secondary thread, so ReceivedData subscribers run on that
        /// thread and not on the UI thread.
        /// </summary>
        private void port_SerialDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            int numBytes;

            try
            {
                numBytes = port.BytesToRead;
            }
            catch (System.InvalidOperationException)
            {
                return;
            }

            // Reading continues until the receive buffer is empty, so bytes that arrive while
            // subscribers run are delivered in this same call as further events.
            while (numBytes > 0)
            {
                byte[] buffer = new byte[numBytes];
                try
                {
                    Array.Resize(ref buffer, port.Read(buffer, 0, numBytes));
                }
                catch
                {
                    // A failed read drops that chunk without raising an event, and the loop goes
                    // on with the new byte count.
                    buffer = null;
                }
                if (buffer != null && (ReceivedData != null))
                {
                    DataReceivedArgs args = new DataReceivedArgs(buffer);
                    ReceivedData(this, args);
                }

                try
                {
                    numBytes = port.BytesToRead;
                }
                catch (System.InvalidOperationException)
                {
                    return;
                }
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The wrapped port is disposed on both the Dispose() path and the finalizer path, because
        /// it is the only resource this class holds.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // If disposing equals true, dispose all managed
                // and unmanaged resources.
            }

            // Call the appropriate methods to clean up
            // unmanaged resources here.
            // If disposing is false,
            // only the following code is executed.
            if (port != null)
                port.Dispose();

        }

        ~CommPort()
        {
            Dispose(false);
        }

        #endregion
    }
}
