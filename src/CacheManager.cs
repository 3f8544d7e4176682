/*
 * Maps string-keyed cache calls onto time ranges in a SmartCacheManager: a key made of two
 * yyyyMMdd dates joined by one underscore becomes a whole-day range, and any other key is ignored.
 * Get and Add swallow every exception, so a null from Get means either a miss or a failure. After
 * Dispose the other public members do nothing or return null. CacheStatistics tallies hits and
 * misses, and GenerateBaseKey writes keys in the format TryParseDateKey reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EventLogQueryTool
{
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
                if (TryParseDateKey(key, out DateTime startTime, out DateTime endTime))
                {
                    // The filter names the types Startup, Shutdown, Hibernate, Error and Other,
                    // the same set EventTypeDisplay labels. The second output of GetEvents is
                    // discarded.
                    var filter = new SmartCacheManager.EventFilter
                    {
                        SelectedTypes = new HashSet<EventType> 
                        { 
                            EventType.Startup, EventType.Shutdown, EventType.Hibernate, 
                            EventType.Error, EventType.Other 
                        }
                    };
                    
                    return _smartCache.GetEvents(startTime, endTime, filter, out _);
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public void Add(string key, List<EventItem> data)
        {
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

        public SmartCacheManager GetSmartCache() => _disposed ? null : _smartCache;

        private bool TryParseDateKey(string key, out DateTime start, out DateTime end)
        {
            start = DateTime.MinValue;
            end = DateTime.MinValue;
            
            // This is a cheap rejection before splitting. A key with two or more underscores, such
            // as a_b_c, still fails the length check below, as do keys from GenerateFilterKey.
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
                    // Widens the end to the last second of its day, so a key naming the 1st and
                    // 7th covers 00:00:00 on the 1st through 23:59:59 on the 7th. On the last
                    // representable day AddDays throws, and the catch below turns that into false.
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

    /// <summary>
    /// 缓存统计信息
    /// </summary>
    public class CacheStatistics
    {
        public int TotalHits { get; private set; }
        public int BaseCacheHits { get; private set; }
        public int CompositeCacheHits { get; private set; }
        public int TotalMisses { get; private set; }
        public int TotalEvents { get; set; }
        public DateTime LastReset { get; private set; } = DateTime.Now;

        /// <summary>
        /// The rate is a percentage, not a fraction: 3 hits and 1 miss give 75. With no lookups yet
        /// it is 0 rather than a division by zero.
        /// </summary>
        public double HitRate => TotalHits + TotalMisses > 0 ? 
            (double)TotalHits / (TotalHits + TotalMisses) * 100 : 0;

        /// <summary>
        /// Every hit counts in TotalHits; only the Base and Composite kinds also raise their own
        /// counter.
        /// </summary>
        public void RecordHit(CacheType type)
        {
            TotalHits++;
            if (type == CacheType.Base) BaseCacheHits++;
            else if (type == CacheType.Composite) CompositeCacheHits++;
        }

        public void RecordMiss()
        {
            TotalMisses++;
        }

        public void Reset()
        {
            TotalHits = BaseCacheHits = CompositeCacheHits = TotalMisses = TotalEvents = 0;
            LastReset = DateTime.Now;
        }

        /// <summary>
        /// The private setters are reachable because the initializer runs inside the class, so the
        /// copy keeps LastReset instead of taking the current time.
        /// </summary>
        public CacheStatistics Clone()
        {
            return new CacheStatistics
            {
                TotalHits = TotalHits,
                BaseCacheHits = BaseCacheHits,
                CompositeCacheHits = CompositeCacheHits,
                TotalMisses = TotalMisses,
                TotalEvents = TotalEvents,
                LastReset = LastReset
            };
        }

        public override string ToString()
        {
            return $"命中率: {HitRate:F1}% (基础: {BaseCacheHits}, 组合: {CompositeCacheHits}, 未命中: {TotalMisses}, 总事件: {TotalEvents})";
        }
    }

    /// <summary>
    /// 缓存键生成器
    /// </summary>
    public class CacheKeyGenerator
    {
        public string GenerateBaseKey(DateTime start, DateTime end)
        {
            return $"{start:yyyyMMdd}_{end:yyyyMMdd}";
        }

        /// <summary>
        /// Builds a key to the second plus the filter's hash string, so the same range with
        /// different filters gets different keys. These keys have at least two underscores, so
        /// CacheManager.TryParseDateKey never accepts them.
        /// </summary>
        public string GenerateFilterKey(DateTime start, DateTime end, SmartCacheManager.EventFilter filter)
        {
            var baseKey = $"{start:yyyyMMddHHmmss}_{end:yyyyMMddHHmmss}";
            var filterHash = filter.GetHashString();
            return $"{baseKey}_{filterHash}";
        }
    }
}
