// Stand-in for System.Diagnostics.Eventing.Reader (Windows' own event-log reader), which Mono
// lacks. It is compiled only off Windows and holds just the members LogReader calls: the reader
// reads the named log through the classic System.Diagnostics.EventLog and hands out the entries
// whose time lies within the two @SystemTime bounds of the query's XPath.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Diagnostics.Eventing.Reader
{
    public enum PathType
    {
        LogName = 1
    }

    public class EventLogQuery
    {
        public string Path { get; }
        public string Query { get; }

        public EventLogQuery(string path, PathType pathType, string query)
        {
            Path = path;
            Query = query;
        }
    }

    public class EventLogReader : IDisposable
    {
        private readonly IEnumerator<EventLogEntry> _entries;

        public EventLogReader(EventLogQuery eventQuery)
        {
            DateTime from = SystemTimeBound(eventQuery.Query, ">=");
            DateTime to = SystemTimeBound(eventQuery.Query, "<=");
            using (var eventLog = new EventLog(eventQuery.Path))
            {
                _entries = eventLog.Entries.Cast<EventLogEntry>()
                    .Where(e => e.TimeGenerated.ToUniversalTime() >= from && e.TimeGenerated.ToUniversalTime() <= to)
                    .ToList()
                    .GetEnumerator();
            }
        }

        private static DateTime SystemTimeBound(string query, string comparison)
        {
            var match = Regex.Match(query, "@SystemTime\\s*" + comparison + "\\s*'([^']+)'");
            return DateTime.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
        }

        public EventRecord ReadEvent() => _entries.MoveNext() ? new EventRecord(_entries.Current) : null;

        public void Dispose()
        {
            _entries.Dispose();
        }
    }

    public class EventRecord : IDisposable
    {
        private readonly EventLogEntry _entry;

        internal EventRecord(EventLogEntry entry)
        {
            _entry = entry;
        }

        public int Id => (int)(_entry.InstanceId & 0xFFFF);
        public string ProviderName => _entry.Source;
        public DateTime? TimeCreated => DateTime.SpecifyKind(_entry.TimeGenerated, DateTimeKind.Local);
        public string LevelDisplayName => _entry.EntryType.ToString();

        public string FormatDescription() => _entry.Message;

        public void Dispose()
        {
        }
    }
}
