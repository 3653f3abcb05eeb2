/*
 * Holds six integer health readings as plain get/set properties, with no checks, units or logic of
 * their own.
 */
using SolviVia.Communication;
using System.Xml.Serialization;

namespace SolviVia
{
    public class Health
    {
        public int InternalTemp { get; set; }
        public int InternalHumidity { get; set; }
        public int CommunicationErrorCount { get; set; }
        public int MaxiumDepth { get; set; }
        public int MaximumHumidity { get; set; }
        public int TotalRuntime { get; set; }
    }
}
