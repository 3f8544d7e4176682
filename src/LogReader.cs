/*
 * Reads events over a time range from three fixed logs, trying the EventLogReader query API first.
 * For spans of seven days or less that find nothing, it falls back to the classic EventLog class
 * and then to WMI. Each raw record becomes an EventItem through one of three converters, which
 * share ConfigManager for descriptions, OptimizeSourceName for the source label and GetEventType
 * for the category. Longer spans are read in chunks of a few days, with at most 10000 events per
 * chunk and a short pause between chunks. Failures are swallowed throughout, so a log that cannot
 * be read contributes no events.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Principal;

namespace EventLogQueryTool
{
    public class LogReader
    {
        private bool _hasAdminPrivileges = false;
        private bool _privilegeChecked = false;
        /// <summary>
        /// IsLogAvailable treats these three names as available without asking the system.
        /// GetAvailableLogNames therefore yields all of them, and a missing log shows up only as a
        /// swallowed read failure.
        /// </summary>
        private readonly string[] _logNames = new[] { "System", "Application", "Microsoft-Windows-Diagnostics-Performance/Operational" };

        public List<EventItem> ReadEvents(DateTime start, DateTime end)
        {
            CheckAdminPrivileges();
            var availableLogs = GetAvailableLogNames().ToList();

            if (availableLogs.Count > 0)
            {
                // Over seven days the chunked result is returned as is, even when it is empty, so
                // the EventLog and WMI fallbacks run only for shorter spans that found nothing.
                if ((end - start).TotalDays > 7)
                {
                    return ReadWithEventLogReaderInChunks(start, end, availableLogs);
                }
                else
                {
                    var events = ReadWithEventLogReader(start, end, availableLogs);
                    if (events.Count > 0)
                        return events;
                }
            }

            try
            {
                var events = ReadWithEventLog(start, end);
                if (events.Count > 0)
                    return events;
            }
            catch (Exception) { }

            try
            {
                var events = ReadWithWmi(start, end);
                if (events.Count > 0)
                    return events;
            }
            catch (Exception) { }

            // Never returns null: when no method finds events, the caller gets an empty list.
            return new List<EventItem>();
        }

        private List<EventItem> ReadWithEventLogReader(DateTime start, DateTime end, IEnumerable<string> logNames)
        {
            var allEvents = new List<EventItem>();
            var validLogNames = logNames.Where(IsLogAvailable).ToList();
            
            if (validLogNames.Count == 0)
                return allEvents;

            // Uses two workers for spans over seven days and four otherwise. With three logs, four
            // workers means each log gets its own.
            var maxParallelism = (end - start).TotalDays > 7 ? 2 : 4;
            
            // The logs are read concurrently, so events from different logs are appended in no
            // fixed order, while events within one log keep reader order.
            Parallel.ForEach(validLogNames, new ParallelOptions { MaxDegreeOfParallelism = maxParallelism }, logName =>
            {
                var logEvents = SafeReadEventLog(logName, start, end);
                
                // List<T> is not thread-safe, so each worker appends its whole batch under the
                // list's lock.
                lock (allEvents)
                {
                    allEvents.AddRange(logEvents);
                }
            });

            return allEvents;
        }

        private List<EventItem> ReadWithEventLogReaderInChunks(DateTime start, DateTime end, IEnumerable<string> logNames)
        {
            var allEvents = new List<EventItem>();
            // Chunk size grows with the span: over 30 days it uses 5-day chunks, over 7 days 3-day
            // chunks, otherwise 1 day. A 10-day range per log becomes the chunks 0–3, 3–6, 6–9 and
            // 9–10 days, each boundary shifted by one tick, for four queries.
            var totalDays = (end - start).TotalDays;
            
            // 动态分块
            var chunkSize = totalDays > 30 ? TimeSpan.FromDays(5) :
                           totalDays > 7 ? TimeSpan.FromDays(3) : TimeSpan.FromDays(1);

            // Logs are read one after another here, unlike the parallel path, and
            // SafeReadEventLogChunk caps each chunk at 10000 events.
            foreach (var logName in logNames)
            {
                if (!IsLogAvailable(logName))
                    continue;

                var currentStart = start;

                while (currentStart < end)
                {
                    var currentEnd = currentStart + chunkSize;
                    // The last chunk is clamped to end. Query bounds are inclusive, so the next
                    // chunk starts one tick after this one ends.
                    if (currentEnd > end) currentEnd = end;

                    var chunkEvents = SafeReadEventLogChunk(logName, currentStart, currentEnd);
                    if (chunkEvents.Count > 0)
                        allEvents.AddRange(chunkEvents);

                    currentStart = currentEnd.AddTicks(1);
                    if (currentStart < end)
                        Thread.Sleep(50);
                }
            }

            return allEvents;
        }

        private List<EventItem> ReadWithEventLog(DateTime start, DateTime end)
        {
            var events = new List<EventItem>();
            foreach (var logName in _logNames)
            {
                if (!EventLog.Exists(logName))
                {
                    continue;
                }

                // A log that fails partway keeps the entries already added, and reading moves on
                // to the next log.
                try
                {
                    using (var eventLog = new EventLog(logName))
                    {
                        // EventLog.Entries offers no query, so every entry is read and the range
                        // check is done here, inclusive at both ends, in local time.
                        foreach (EventLogEntry entry in eventLog.Entries)
                        {
                            if (entry.TimeGenerated >= start && entry.TimeGenerated <= end)
                            {
                                var eventItem = ConvertEventLogEntry(entry);
                                if (eventItem != null)
                                    events.Add(eventItem);
                            }
                        }
                    }
                }
                catch (Exception) { }
            }
            return events;
        }

        private List<EventItem> ReadWithWmi(DateTime start, DateTime end)
        {
            var events = new List<EventItem>();
            try
            {
                string startTime = ManagementDateTimeConverter.ToDmtfDateTime(start);
                string endTime = ManagementDateTimeConverter.ToDmtfDateTime(end);
                // Win32_NTLogEvent is queried with no Logfile condition, so this path covers every
                // log that class exposes, not just the three names above. Times go into the query
                // in DMTF form.
                string query = $"SELECT * FROM Win32_NTLogEvent WHERE TimeGenerated >= '{startTime}' AND TimeGenerated <= '{endTime}'";

                using (var searcher = new ManagementObjectSearcher(query))
                using (var results = searcher.Get())
                {
                    foreach (ManagementObject obj in results)
                    {
                        var eventItem = ConvertManagementObject(obj);
                        if (eventItem != null)
                            events.Add(eventItem);
                    }
                }
            }
            catch (Exception) { }
            return events;
        }

        /// <summary>
        /// A failure in FormatDescription or anywhere else makes this return null, and every caller
        /// drops null items. A missing TimeCreated becomes DateTime.MinValue.
        /// </summary>
        private EventItem ConvertEventRecord(EventRecord record)
        {
            try
            {
                int eventId = record.Id;
                string source = record.ProviderName;
                string description = ConfigManager.GetEventDescription(eventId, source, record.FormatDescription());

                return new EventItem
                {
                    Time = record.TimeCreated?.ToLocalTime() ?? DateTime.MinValue,
                    EventId = eventId,
                    Level = record.LevelDisplayName,
                    Source = OptimizeSourceName(source),
                    Type = GetEventType(eventId, source),
                    Description = description
                };
            }
            catch
            {
                return null;
            }
        }

        private EventItem ConvertEventLogEntry(EventLogEntry entry)
        {
            try
            {
                // Keeps the low 16 bits of InstanceId, dropping the qualifier bits: InstanceId
                // 0x80001775 masks to 0x1775, which is 6005.
                int eventId = (int)(entry.InstanceId & 0xFFFF);
                string source = entry.Source;
                string description = ConfigManager.GetEventDescription(eventId, source, entry.Message);

                return new EventItem
                {
                    Time = entry.TimeGenerated,
                    EventId = eventId,
                    Level = entry.EntryType.ToString(),
                    Source = OptimizeSourceName(source),
                    Type = GetEventType(eventId, source),
                    Description = description
                };
            }
            catch
            {
                return null;
            }
        }

        private EventItem ConvertManagementObject(ManagementObject obj)
        {
            try
            {
                // WMI returns the event code and time as objects, and any failed conversion here
                // drops the record through the catch.
                int eventId = Convert.ToInt32(obj["EventCode"]);
                string source = obj["SourceName"]?.ToString() ?? "";
                string level = obj["Type"]?.ToString() ?? "";
                DateTime? time = ManagementDateTimeConverter.ToDateTime(obj["TimeGenerated"]?.ToString());
                string description = ConfigManager.GetEventDescription(eventId, source, obj["Message"]?.ToString() ?? "");

                return new EventItem
                {
                    Time = time ?? DateTime.MinValue,
                    EventId = eventId,
                    Level = level,
                    Source = OptimizeSourceName(source),
                    Type = GetEventType(eventId, source),
                    Description = description
                };
            }
            catch
            {
                return null;
            }
        }

        private EventType GetEventType(int eventId, string source)
        {
            // Checks run top to bottom and the first match wins, so Kernel-Power is tested before
            // "Power" and "Kernel".
            if (source.Contains("Shutdown") || source.Contains("Kernel-Power")) return EventType.Shutdown;
            // For example, Microsoft-Windows-Power-Troubleshooter stops here as Other, while
            // Microsoft-Windows-Kernel-Power has already returned Shutdown above, whatever its
            // event ID. All tests are case-sensitive Contains checks on the source alone.
            if (source.Contains("Power") || source.Contains("Power-Troubleshooter")) return EventType.Other;
            if (source.Contains("Security") || source.Contains("SPP")) return EventType.Other;
            if (source.Contains("Service") || source.Contains("Control Manager")) return EventType.Other;
            if (source.Contains("Winlogon") || source.Contains("User Profiles")) return EventType.Other;

            // Startup is tested before the general Kernel check, so Microsoft-Windows-Kernel-Boot
            // is Startup. A source containing both Kernel and Sleep lands on Other, because
            // Hibernate is tested after Kernel.
            if (source.Contains("Startup") || source.Contains("Boot") || source.Contains("Kernel-Boot")) return EventType.Startup;
            if (source.Contains("Hardware") || source.Contains("Kernel") || source.Contains("Driver")) return EventType.Other;
            if (source.Contains("Hibernate") || source.Contains("Sleep") || source.Contains("Resume")) return EventType.Hibernate;
            if (source.Contains("Error") || source.Contains("Critical") || source.Contains("Failure")) return EventType.Error;
            return EventType.Other;
        }

        private string OptimizeSourceName(string source)
        {
            if (string.IsNullOrEmpty(source)) return "未知来源";
            
            // The table is built on every call. Its comparer plays no part in the matching below,
            // which uses case-sensitive Contains in the dictionary's enumeration order, and the
            // first hit wins.
            var sourceMapping = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                {"Microsoft-Windows-Kernel-Power", "电源管理"},
                {"Microsoft-Windows-Kernel-Boot", "系统启动"},
                {"Microsoft-Windows-Power-Troubleshooter", "电源问题"},
                {"Service Control Manager", "服务管理器"},
                {"EventLog", "事件日志"},
                {"Microsoft-Windows-Diagnostics-Performance", "性能诊断"},
                {"Microsoft-Windows-Winlogon", "用户登录"},
                {"Microsoft-Windows-Security-SPP", "软件保护"},
                {"Microsoft-Windows-FilterManager", "文件系统"},
                {"Microsoft-Windows-Ntfs", "NTFS文件系统"},
                {"Microsoft-Windows-WLAN-AutoConfig", "无线网络"},
                {"Microsoft-Windows-Schannel", "安全连接"}
            };

            foreach (var kvp in sourceMapping)
                if (source.Contains(kvp.Key)) return kvp.Value;

            // Unmapped system providers lose the prefix, any channel after '/', and their hyphens:
            // Microsoft-Windows-Kernel-General becomes Kernel General.
            if (source.StartsWith("Microsoft-Windows-"))
            {
                string simplified = source.Substring("Microsoft-Windows-".Length);
                var slashIndex = simplified.IndexOf('/');
                if (slashIndex > 0) simplified = simplified.Substring(0, slashIndex);
                simplified = simplified.Replace("-", " ");
                // Names still over 30 characters keep only their last word, which is cut to 30
                // characters plus an ellipsis if it is itself too long.
                if (simplified.Length > 30)
                {
                    var words = simplified.Split(' ');
                    simplified = words.Length > 1 ? words[words.Length - 1] : simplified;
                    if (simplified.Length > 30) simplified = simplified.Substring(0, 30) + "...";
                }
                return simplified;
            }

            // Other sources keep their name, cut to 30 characters plus an ellipsis when longer.
            return source.Length > 30 ? source.Substring(0, 30) + "..." : source;
        }

        private bool CheckAdminPrivileges()
        {
            // The first answer is cached for the life of this instance. Any failure to query the
            // identity counts as not an administrator.
            if (_privilegeChecked) return _hasAdminPrivileges;
            try
            {
                var identity = WindowsIdentity.GetCurrent();
                var principal = new WindowsPrincipal(identity);
                _hasAdminPrivileges = principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { _hasAdminPrivileges = false; }
            _privilegeChecked = true;
            return _hasAdminPrivileges;
        }

        /// <summary>
        /// 获取当前权限的提示信息
        /// </summary>
        public string GetPrivilegeWarningMessage()
        {
            if (CheckAdminPrivileges())
            {
                return "当前具有管理员权限，可以读取所有事件日志。";
            }
            else
            {
                return "当前权限不足，只能读取部分事件日志。建议以管理员身份运行程序以获得完整功能。";
            }
        }

        private bool IsLogAvailable(string logName)
        {
            // Configured names short-circuit to true. For any other name the EventLog.Exists check
            // decides, and an exception counts as unavailable.
            if (_logNames.Contains(logName, StringComparer.OrdinalIgnoreCase))
                return true;
            try { return EventLog.Exists(logName); } catch { return false; }
        }

        private List<EventItem> SafeReadEventLog(string logName, DateTime start, DateTime end)
        {
            // Spans over seven days go to the chunked reader, which caps each chunk at 10000
            // events. Shorter spans are read in one uncapped query.
            if (end - start > TimeSpan.FromDays(7))
                return ReadEventLogInChunks(logName, start, end);

            var events = new List<EventItem>();
            // The XPath filter compares the record's UTC creation time, in round-trip format,
            // inclusive at both ends. ToUniversalTime treats an Unspecified start or end as local
            // time.
            string queryString = $"*[System[TimeCreated[@SystemTime >= '{start.ToUniversalTime():o}' and @SystemTime <= '{end.ToUniversalTime():o}']]]";

            try
            {
                using (var reader = new EventLogReader(new EventLogQuery(logName, PathType.LogName, queryString)))
                {
                    EventRecord record;
                    while ((record = reader.ReadEvent()) != null)
                    {
                        // Each record is disposed as soon as it has been converted, so only the
                        // EventItem outlives the loop.
                        using (record)
                        {
                            var eventItem = ConvertEventRecord(record);
                            if (eventItem != null)
                                events.Add(eventItem);
                        }
                    }
                }
            }
            catch (Exception) { }
            // A failure during reading keeps the events gathered before it.
            return events;
        }
        /// <summary>
        /// Uses the same chunk sizing and one-tick stepping as ReadWithEventLogReaderInChunks, for
        /// a single log.
        /// </summary>
        private List<EventItem> ReadEventLogInChunks(string logName, DateTime start, DateTime end)
        {
            var events = new List<EventItem>();
            var totalDays = (end - start).TotalDays;
            var chunkSize = totalDays > 30 ? TimeSpan.FromDays(5) :
                           totalDays > 7 ? TimeSpan.FromDays(3) : TimeSpan.FromDays(1);

            var currentStart = start;

            while (currentStart < end)
            {
                var currentEnd = currentStart + chunkSize;
                if (currentEnd > end) currentEnd = end;

                var chunkEvents = SafeReadEventLogChunk(logName, currentStart, currentEnd);
                if (chunkEvents.Count > 0)
                    events.AddRange(chunkEvents);

                currentStart = currentEnd.AddTicks(1);
                if (currentStart < end)
                    Thread.Sleep(50);
            }

            return events;
        }

        private List<EventItem> SafeReadEventLogChunk(string logName, DateTime start, DateTime end)
        {
            var events = new List<EventItem>();
            string queryString = $"*[System[TimeCreated[@SystemTime >= '{start.ToUniversalTime():o}' and @SystemTime <= '{end.ToUniversalTime():o}']]]";

            try
            {
                using (var reader = new EventLogReader(new EventLogQuery(logName, PathType.LogName, queryString)))
                {
                    EventRecord record;
                    int count = 0;
                    // The cap counts only converted events, so records that fail conversion do not
                    // use it up. Events past the 10000th in a chunk are never read.
                    while (count < 10000 && (record = reader.ReadEvent()) != null)
                    {
                        using (record)
                        {
                            var eventItem = ConvertEventRecord(record);
                            if (eventItem != null)
                            {
                                events.Add(eventItem);
                                count++;
                            }
                        }
                    }
                }
            }
            catch { }
            return events;
        }
        private IEnumerable<string> GetAvailableLogNames()
        {
            // Evaluated lazily: the availability checks run only as the caller enumerates, which
            // ReadEvents forces with ToList.
            foreach (var name in _logNames)
                if (IsLogAvailable(name)) yield return name;
        }
    }
}
