// Stand-in for Windows' WMI (System.Management), compiled into the library off Windows, where
// the real package only throws PlatformNotSupportedException. It holds only the members that
// CommPort.EnumeratePorts and USBDeviceDetect use. The machine's serial devices are the entries
// named COM<n> in the working folder (the links CommPort opens by that name here): a search
// answers one object per entry, named "<what it links to> (COM<n>)", and an event watcher
// reports each entry that appears or goes away.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace System.Management
{
    internal class ManagementException : Exception
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    internal class ManagementBaseObject
    {
        protected readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public object this[string propertyName]
        {
            get { return properties[propertyName]; }
            set { properties[propertyName] = value; }
        }

        /// <summary>
        /// Full path of each COM<n> entry in the working folder, with what it links to.
        /// </summary>
        internal static Dictionary<string, string> SerialDevices()
        {
            return Directory.GetFileSystemEntries(".")
                .Where(entry => Regex.IsMatch(Path.GetFileName(entry), "^COM[0-9]+$"))
                .ToDictionary(entry => Path.GetFullPath(entry), entry => new FileInfo(entry).LinkTarget ?? Path.GetFullPath(entry));
        }
    }

    /// <summary>
    /// The device at a path that an event named.
    /// </summary>
    internal class ManagementObject : ManagementBaseObject, IDisposable
    {
        private readonly string path;

        public ManagementObject(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// Answers what the entry links to (the only property asked, "DeviceID"), and throws
        /// once the entry is gone.
        /// </summary>
        public object GetPropertyValue(string propertyName)
        {
            string target;
            if (!SerialDevices().TryGetValue(path, out target))
                throw new ManagementException("Not found: " + path);
            return target;
        }

        public void Dispose()
        {
        }
    }

    internal class ManagementObjectCollection : IEnumerable<ManagementBaseObject>
    {
        private readonly List<ManagementBaseObject> objects;

        internal ManagementObjectCollection(List<ManagementBaseObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator<ManagementBaseObject> GetEnumerator()
        {
            return objects.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// Answers its query (the serial ports of Win32_PnPEntity) from the working folder.
    /// </summary>
    internal class ManagementObjectSearcher
    {
        public ManagementObjectSearcher(string queryString)
        {
        }

        public ManagementObjectCollection Get()
        {
            return new ManagementObjectCollection(ManagementBaseObject.SerialDevices().Select(device =>
            {
                ManagementBaseObject port = new ManagementBaseObject();
                port["Name"] = device.Value + " (" + Path.GetFileName(device.Key) + ")";
                return port;
            }).ToList());
        }
    }

    internal class ConnectionOptions
    {
        public bool EnablePrivileges { get; set; }
    }

    internal class ManagementScope
    {
        public ManagementScope(string path)
        {
            Options = new ConnectionOptions();
        }

        public ConnectionOptions Options { get; private set; }
    }

    internal class ManagementOperationObserver
    {
    }

    internal class WqlEventQuery
    {
        public string EventClassName { get; set; }
        public TimeSpan WithinInterval { get; set; }
        public string Condition { get; set; }
    }

    internal class EventArrivedEventArgs : EventArgs
    {
        internal EventArrivedEventArgs(ManagementBaseObject newEvent)
        {
            NewEvent = newEvent;
        }

        public ManagementBaseObject NewEvent { get; private set; }
    }

    internal delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    /// <summary>
    /// Once started, looks every WithinInterval and raises EventArrived for each entry that
    /// appeared or went away, its TargetInstance's "Dependent" naming the entry.
    /// </summary>
    internal class ManagementEventWatcher : IDisposable
    {
        private readonly WqlEventQuery query;
        private Timer timer;
        private Dictionary<string, string> devices;

        public event EventArrivedEventHandler EventArrived;

        public ManagementEventWatcher(ManagementScope scope, WqlEventQuery query)
        {
            this.query = query;
        }

        public void Start()
        {
            devices = ManagementBaseObject.SerialDevices();
            timer = new Timer(Look, null, query.WithinInterval, query.WithinInterval);
        }

        private void Look(object state)
        {
            Dictionary<string, string> now = ManagementBaseObject.SerialDevices();
            List<string> changed = now.Keys.Except(devices.Keys).Concat(devices.Keys.Except(now.Keys)).ToList();
            devices = now;
            foreach (string entry in changed)
            {
                ManagementBaseObject target = new ManagementBaseObject();
                target["Dependent"] = entry;
                ManagementBaseObject newEvent = new ManagementBaseObject();
                newEvent["TargetInstance"] = target;
                if (EventArrived != null)
                    EventArrived(this, new EventArrivedEventArgs(newEvent));
            }
        }

        public void Stop()
        {
            if (timer != null)
                timer.Dispose();
            timer = null;
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
