using System;
using System.Collections.Generic;
using System.Linq;

namespace EventLogQueryTool
{
    /// <summary>
    /// Wraps the date-range cache behind string keys of the form "yyyyMMdd_yyyyMMdd"; any other key
    /// shape is treated as a miss on Get and ignored on Add.
    /// </summary>
    public class CacheManager : IDisposable
    {
        private readonly SmartCacheManager _smartCache;
        private bool _disposed = false;

        public CacheManager()
        {
            _smartCache = new SmartCacheManager();
        }

        public List<EventItem> Get(string key)
        {
            if (_disposed) return null;
            
            try
            {
                // Get always asks for every event type, so a cached range returns all types, not
                // the filter a caller may have used when reading.
                if (TryParseDateKey(key, out DateTime startTime, out DateTime endTime))
                {
                    var filter = new SmartCacheManager.EventFilter
                    {
                        SelectedTypes = new HashSet<EventType> 
                        { 
                            EventType.Startup, EventType.Shutdown, EventType.Hibernate, 
                            EventType.Error, EventType.Other 
                        }
                    };
                    
                    return _smartCache.GetEvents(startTime, endTime, filter, out int totalCount);
                }
                return null;
            }
            catch (Exception)
            {
                // Any cache failure is reported as a miss (null) so the caller falls back to
                // reading the logs.
                return null;
            }
        }

        public void Add(string key, List<EventItem> data)
        {
            // A null list is never cached, so a later Get for that key still misses.
            if (_disposed || data == null) return;
            
            try
            {
                if (TryParseDateKey(key, out DateTime startTime, out DateTime endTime))
                {
                    _smartCache.AddEvents(startTime, endTime, data, null);
                }
            }
            catch (Exception)
            {
            }
        }

        public void Clear()
        {
            if (_disposed) return;
            _smartCache.ClearAll();
        }

        /// <summary>
        /// Returns null after Dispose, so callers must check before using the inner cache.
        /// </summary>
        public SmartCacheManager GetSmartCache() => _disposed ? null : _smartCache;

        private bool TryParseDateKey(string key, out DateTime start, out DateTime end)
        {
            start = DateTime.MinValue;
            end = DateTime.MinValue;
            
            // A key without '_' or with more than one '_' is not a date range key.
            if (string.IsNullOrEmpty(key) || !key.Contains("_"))
                return false;

            try
            {
                var parts = key.Split('_');
                if (parts.Length != 2)
                    return false;

                string startDateStr = parts[0];
                string endDateStr = parts[1];

                if (DateTime.TryParseExact(startDateStr, "yyyyMMdd", null, 
                    System.Globalization.DateTimeStyles.None, out start) &&
                    DateTime.TryParseExact(endDateStr, "yyyyMMdd", null, 
                    System.Globalization.DateTimeStyles.None, out end))
                {
                    // The end date is widened to the last second of its day, e.g.
                    // "20240101_20240103" covers Jan 1 00:00:00 to Jan 3 23:59:59.
                    end = end.Date.AddDays(1).AddSeconds(-1);
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        public void Dispose()
        {
            if (!_disposed)
            {
                _smartCache?.Dispose();
                _disposed = true;
            }
        }
    }
}
