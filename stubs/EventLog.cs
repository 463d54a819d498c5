// Stand-in for the Windows event log reader (the real System.Diagnostics.EventLog package throws PlatformNotSupportedException off Windows).
// The log named path is the file <path>.xml in the folder EVENT_LOG_DIR names: an <Events> element holding <Event> elements
// in the Windows event XML form; each <Data> of an event is one property. A log file that does not exist is an empty log.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace System.Diagnostics.Eventing.Reader
{
    public enum PathType { LogName = 1 }

    public class EventLogQuery
    {
        internal readonly string LogName, Query;

        public EventLogQuery(string path, PathType pathType, string query)
        {
            LogName = path;
            Query = query;
        }
    }

    /// <summary>
    /// Reads the events of the query's provider whose SystemTime lies between the query's two bounds, compared as UTC times.
    /// </summary>
    public class EventLogReader
    {
        private readonly Queue<EventRecord> records = new Queue<EventRecord>();

        public EventLogReader(EventLogQuery eventQuery)
        {
            string file = Path.Combine(Environment.GetEnvironmentVariable("EVENT_LOG_DIR"), eventQuery.LogName + ".xml");
            if (!File.Exists(file))
            {
                return;
            }

            // Only the provider name and the two SystemTime bounds are read from the query. Any
            // other condition in the XPath is ignored, unlike Windows, which applies the whole
            // query.
            string provider = Regex.Match(eventQuery.Query, @"Provider\[@Name = '([^']*)'\]").Groups[1].Value;
            DateTime after = QueryTime(eventQuery, ">="), before = QueryTime(eventQuery, "<=");
            foreach (XElement eventElement in XElement.Load(file).Elements())
            {
                XNamespace ns = eventElement.Name.Namespace;
                XElement system = eventElement.Element(ns + "System");
                DateTime created = ParseTime((string)system.Element(ns + "TimeCreated").Attribute("SystemTime"));
                if ((string)system.Element(ns + "Provider").Attribute("Name") == provider && created >= after && created <= before)
                {
                    records.Enqueue(new EventRecord { Properties = eventElement.Elements(ns + "EventData").Elements(ns + "Data").Select(data => new EventProperty { Value = data.Value }).ToList() });
                }
            }
        }

        /// <returns>The next event, null after the last.</returns>
        public EventRecord ReadEvent() => records.Count > 0 ? records.Dequeue() : null;

        private static DateTime QueryTime(EventLogQuery eventQuery, string comparison) =>
            ParseTime(Regex.Match(eventQuery.Query, "@SystemTime " + comparison + " '([^']*)'").Groups[1].Value);

        private static DateTime ParseTime(string time) =>
            DateTime.Parse(time, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
    }

    public class EventRecord
    {
        public IList<EventProperty> Properties { get; internal init; }
    }

    public class EventProperty
    {
        public object Value { get; internal init; }
    }
}
