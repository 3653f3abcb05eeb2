namespace SolviVia.Communication
{
    /// <summary>
    /// Pairs the name SerialPort accepts (SimpleName) with the optional name a driver reports.
    /// Ports found only by raw name have no friendly name.
    /// </summary>
    public class CommPortName
    {
        private string simpleName;
        private string friendlyName;
        //BestName will return the Friendly Name if it is known, and the Simple Name otherwise
        public string BestName
        {
            get
            {
                if (friendlyName != null) return friendlyName;
                else return simpleName;
            }
        }
        //SimpleName is what windows shows as some identifier of a port, that can be used
        //in such things as a Serial Port class
        public string SimpleName
        {
            get
            {
                return simpleName;
            }
            set
            {
                simpleName = value;
            }
        }
        //The Friendly Name is what happens to be reported by some device drivers
        //it is more detailed, but this identifier is NOT what you would use to
        //access an object in something like a Serial Port class
        public string FriendlyName
        {
            get
            {
                // Never returns null. BestName reads the field rather than this property, so it
                // falls back to SimpleName instead of the placeholder.
                if (friendlyName == null)
                    return "Not Available";
                else
                    return friendlyName;
            }
            set
            {
                friendlyName = value;
            }
        }
    }
}
