using System;

namespace EventLogQueryTool
{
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
        /// Percentage from 0 to 100, not a fraction; with no hits and no misses it reports 0 rather
        /// than dividing by zero. 3 hits and 1 miss give 75.
        /// </summary>
        public double HitRate => TotalHits + TotalMisses > 0 ? 
            (double)TotalHits / (TotalHits + TotalMisses) * 100 : 0;

        /// <summary>
        /// Every hit adds to TotalHits, but only Base and Composite hits have their own counter, so
        /// the two breakdown counters can sum to less than the total.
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
        /// Returns a snapshot so callers can read the figures outside the manager's lock while the
        /// live object keeps changing.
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
        /// <summary>
        /// Day precision only, so any two times on the same pair of dates give the same key.
        /// </summary>
        public string GenerateBaseKey(DateTime start, DateTime end)
        {
            return $"{start:yyyyMMdd}_{end:yyyyMMdd}";
        }

        public string GenerateFilterKey(DateTime start, DateTime end, SmartCacheManager.EventFilter filter)
        {
            var baseKey = GenerateBaseKey(start, end);
            var filterHash = filter.GetHashString();
            return $"{baseKey}_{filterHash}";
        }
    }
}
