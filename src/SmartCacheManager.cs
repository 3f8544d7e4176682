/*
 * Caches event lists in two layers: per-day lists of raw events, and filtered, sorted results
 * stored under an exact range-plus-filter key that record which days they were built from.
 * GetEvents answers from a stored result, or rebuilds one from the day lists when every day in the
 * range is present; otherwise it returns null, so the caller must fetch the events and pass them
 * to AddEvents. A reverse index from day key to result keys lets any change to a day, or its
 * removal, drop the results built on it. One lock guards all state and is shared with a timer that
 * sweeps out entries idle past the time-to-live.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace EventLogQueryTool
{
    /// <summary>
    /// Tells the statistics whether a hit came straight from a stored filtered result or was
    /// rebuilt from per-day lists.
    /// </summary>
    public enum CacheType
    {
        Base = 0,    // 基础数据缓存
        Composite = 1 // 组合结果缓存
    }

    /// <summary>
    /// The numeric values set the order when sorting by Type and the order of type names inside a
    /// filter key.
    /// </summary>
    public enum EventType
    {
        Startup = 0,
        Shutdown = 1,
        Hibernate = 2,
        Error = 3,
        Other = 4
    }

    public class SmartCacheManager : IDisposable
    {
        /// <summary>
        /// Reaching either count makes the next new entry evict the least recently accessed one
        /// first.
        /// </summary>
        private const int MAX_DAILY_CACHE_ITEMS = 60;
        private const int MAX_COMPOSITE_CACHE_ITEMS = 100;
        /// <summary>
        /// Not enforced; TotalEvents is tracked but never compared with this
        /// value.
        /// </summary>
        private const int MAX_TOTAL_EVENTS = 1_000_000;
        /// <summary>
        /// Applies to both layers; the timer sweep removes entries whose last access is older than
        /// this.
        /// </summary>
        private const int CACHE_TTL_MINUTES = 60;

        // 日级基础缓存
        private readonly Dictionary<string, DailyCacheItem> _dailyCache = new Dictionary<string, DailyCacheItem>();

        // 组合结果缓存
        private readonly Dictionary<string, CompositeCacheItem> _compositeCache = new Dictionary<string, CompositeCacheItem>();

        // 反向依赖索引 (dateKey -> composite cache keys)
        private readonly Dictionary<string, HashSet<string>> _reverseDeps = new Dictionary<string, HashSet<string>>();

        /// <summary>
        /// Guards both dictionaries, the reverse index and the statistics, because the cleanup
        /// timer runs on a thread-pool thread alongside callers of the public methods.
        /// </summary>
        private readonly object _lock = new object();
        private readonly Timer _cleanupTimer;
        private readonly CacheStatistics _statistics = new CacheStatistics();
        private bool _disposed = false;

        /// <summary>
        /// The first sweep runs five minutes after construction and then every five minutes.
        /// </summary>
        public SmartCacheManager()
        {
            // 启动清理定时器
            _cleanupTimer = new Timer(CleanupCallback, null, TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(5));
        }

        /// <summary>
        /// Runs only when Dispose was never called; it passes false, so it just marks the object
        /// disposed without touching the timer or the caches.
        /// </summary>
        ~SmartCacheManager()
        {
            Dispose(false);
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The _disposed flag makes repeated calls do nothing; stopping the timer and emptying the
        /// caches happen only on the path from Dispose().
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // 释放托管资源
                    _cleanupTimer?.Dispose();
                    ClearAll();
                }

                _disposed = true;
            }
        }

        /// <summary>
        /// 获取指定时间范围内的事件
        /// </summary>
        public List<EventItem> GetEvents(DateTime start, DateTime end, EventFilter filter, out int originalCount)
        {
            // originalCount is the number of in-range events before filtering; it stays 0 when the
            // method returns null.
            originalCount = 0;

            // A null filter becomes the default one, which selects no types, so the result will be
            // empty.
            if (filter == null)
                filter = new EventFilter();

            lock (_lock)
            {
                // 尝试从组合缓存获取
                var compositeKey = GenerateCompositeKey(start, end, filter);
                // A stored result matches only when the range to the second and the filter hash
                // are identical; a hit refreshes LastAccess, which LRU eviction and the
                // time-to-live sweep both read.
                if (_compositeCache.TryGetValue(compositeKey, out var compositeItem))
                {
                    compositeItem.LastAccess = DateTime.Now;
                    _statistics.RecordHit(CacheType.Composite);
                    originalCount = compositeItem.OriginalCount;
                    // Copied so callers cannot alter the cached list; the EventItem objects
                    // themselves are shared.
                    return compositeItem.Data.ToList(); // 返回副本
                }

                // 获取涉及的日级缓存日期
                var dateKeys = GetDateKeysInRange(start, end);
                var cachedDailyData = new Dictionary<string, List<EventItem>>();
                // Every day in the range must be in the daily layer; the loop stops at the first
                // missing day because a partial set cannot rebuild the range.
                var allCached = true;

                // 检查日级缓存
                foreach (var dateKey in dateKeys)
                {
                    if (_dailyCache.TryGetValue(dateKey, out var dailyCache))
                    {
                        cachedDailyData[dateKey] = dailyCache.Data;
                    }
                    else
                    {
                        allCached = false;
                        break;
                    }
                }

                // Count > 0 also rules out a range that ends on an earlier day than it starts,
                // which yields no day keys.
                if (allCached && cachedDailyData.Count > 0)
                {
                    // 从日级缓存重建数据
                    var mergedEvents = new List<EventItem>();
                    foreach (var kvp in cachedDailyData)
                    {
                        // Day lists cover whole days, so events are trimmed to the exact range; a
                        // range from Monday 10:00 to Tuesday 09:00 keeps Monday's events from
                        // 10:00 and Tuesday's up to 09:00.
                        mergedEvents.AddRange(kvp.Value.Where(e => e.Time >= start && e.Time <= end));
                    }

                    originalCount = mergedEvents.Count;

                    // 应用过滤器
                    var filteredEvents = ApplyFilter(mergedEvents, filter);

                    // 缓存组合结果
                    var dependencies = new HashSet<string>(dateKeys);
                    // The rebuilt result is stored with every day in the range as a dependency, so
                    // the next identical query hits the composite layer.
                    AddToCompositeCache(compositeKey, filteredEvents, originalCount, dependencies);

                    _statistics.RecordHit(CacheType.Base);
                    return filteredEvents.ToList(); // 返回副本
                }

                // A miss returns null rather than an empty list, so it can be told apart from a
                // range that simply has no events.
                _statistics.RecordMiss();
                return null;
            }
        }

        /// <summary>
        /// 添加事件到缓存
        /// </summary>
        public void AddEvents(DateTime start, DateTime end, List<EventItem> events, EventFilter filter = null)
        {
            // A null list stores nothing; an empty list still creates empty entries for the whole
            // days in the range.
            if (events == null) return;

            lock (_lock)
            {
                // 按天分割数据存入基础缓存
                var dailySplit = SplitEventsByDay(start, end, events);

                foreach (var kvp in dailySplit)
                {
                    // A day that is already cached is merged with the new events, which also drops
                    // the results built on that day.
                    AddToDailyCache(kvp.Key, kvp.Value);
                }

                // 对指定过滤器进行预缓存
                if (filter != null)
                {
                    // The supplied filter's result is stored at once; its original count is
                    // events.Count, the whole list passed in, not a count trimmed to the range the
                    // way GetEvents computes it.
                    var filteredEvents = ApplyFilter(events, filter);
                    var compositeKey = GenerateCompositeKey(start, end, filter);
                    // Dependencies are the day keys written by SplitEventsByDay, so a later change
                    // to any of those days drops this result.
                    var dependencies = new HashSet<string>(dailySplit.Keys);
                    AddToCompositeCache(compositeKey, filteredEvents, events.Count, dependencies);
                }
            }
        }

        /// <summary>
        /// 清除所有缓存
        /// </summary>
        public void ClearAll()
        {
            lock (_lock)
            {
                _dailyCache.Clear();
                _compositeCache.Clear();
                _reverseDeps.Clear();
                // Statistics are reset together with the data, so hit and miss counts start over.
                _statistics.Reset();
            }
        }

        /// <summary>
        /// 获取缓存统计
        /// </summary>
        public CacheStatistics GetStatistics()
        {
            lock (_lock)
            {
                // Taken under the lock so the counters are not read in the middle of an update.
                return _statistics.Clone();
            }
        }

        #region 私有方法

        /// <summary>
        /// Every day that the range covers whole, from 00:00:00 to 23:59:59, gets a list; events on
        /// a partly covered day are left out, so that day is not cached as complete. An event dated
        /// outside the range gets its own day key rather than being dropped.
        /// </summary>
        private Dictionary<string, List<EventItem>> SplitEventsByDay(DateTime start, DateTime end, List<EventItem> events)
        {
            var result = new Dictionary<string, List<EventItem>>();

            // 初始化每一天
            for (var date = start.TimeOfDay == TimeSpan.Zero ? start.Date : start.Date.AddDays(1); date.AddDays(1).AddSeconds(-1) <= end; date = date.AddDays(1))
            {
                // Example: start Monday 10:00, end Wednesday 23:59:59 begins at Tuesday because
                // start is not midnight; Tuesday and Wednesday both end by the end time and
                // Thursday does not, so two keys are made.
                result[date.ToString("yyyyMMdd")] = new List<EventItem>();
            }

            // 分配事件到对应的天
            foreach (var evt in events)
            {
                var dateKey = evt.Time.Date.ToString("yyyyMMdd");
                if (result.ContainsKey(dateKey))
                    result[dateKey].Add(evt);
                else if (evt.Time < start || evt.Time > end)
                {
                    // A later event on the same outside day is added by the first branch, since
                    // its key now exists.
                    result[dateKey] = new List<EventItem> { evt };
                }
            }

            return result;
        }

        /// <summary>
        /// Only a day that is not cached yet can evict another day; merging into a cached day
        /// evicts nothing.
        /// </summary>
        private void AddToDailyCache(string dateKey, List<EventItem> data)
        {
            // 检查缓存大小限制
            if (_dailyCache.Count >= MAX_DAILY_CACHE_ITEMS && !_dailyCache.ContainsKey(dateKey))
                RemoveLeastUsedDailyItem();

            // 如果已存在，合并数据
            if (_dailyCache.TryGetValue(dateKey, out var existing))
            {
                // Duplicates are events with equal Time, EventId and Description; the cached copy
                // comes first in the concatenation and is the one kept, and a new list is built
                // rather than appending in place.
                var mergedData = existing.Data.Concat(data).GroupBy(e => new { e.Time, e.EventId, e.Description }).Select(g => g.First()).ToList();
                // Replacing the item resets its LastAccess to now; results built on the old list
                // are dropped next because they no longer match the day's data.
                _dailyCache[dateKey] = new DailyCacheItem(dateKey, mergedData);
                // TotalEvents grows by the net number of new events: 40 cached plus 15 incoming
                // with 5 duplicates gives 50 and adds 10.
                _statistics.TotalEvents += mergedData.Count - existing.EventCount;

                // 使依赖此日的组合缓存失效
                InvalidateCompositeCachesDependingOn(dateKey);
            }
            else
            {
                // The list built by SplitEventsByDay is stored as is, with TotalEvents raised by
                // its length.
                _dailyCache[dateKey] = new DailyCacheItem(dateKey, data);
                _statistics.TotalEvents += data.Count;
            }
        }

        /// <summary>
        /// Keeps _reverseDeps in step with _compositeCache, so every stored result is listed under
        /// each of its day keys.
        /// </summary>
        private void AddToCompositeCache(string key, List<EventItem> data, int originalCount, HashSet<string> dependencies)
        {
            // 检查缓存大小限制
            if (_compositeCache.Count >= MAX_COMPOSITE_CACHE_ITEMS)
                RemoveLeastUsedCompositeItem();

            // 移除旧的反向依赖
            if (_compositeCache.TryGetValue(key, out var oldItem))
            {
                // Without this, a day dropped from the new dependency set would still invalidate
                // the replacing entry.
                RemoveReverseDeps(oldItem.Dependencies, key);
            }

            // 添加新缓存
            _compositeCache[key] = new CompositeCacheItem(key, data, originalCount, dependencies);

            // 建立反向依赖
            AddReverseDeps(dependencies, key);
        }

        /// <summary>
        /// Removing a day also drops the stored results built on it and subtracts its events from
        /// TotalEvents.
        /// </summary>
        private void RemoveLeastUsedDailyItem()
        {
            // Nothing ever updates a daily item's LastAccess after it is created, so this
            // orders by insertion time.
            var lruItem = _dailyCache.Values.OrderBy(i => i.LastAccess).FirstOrDefault();
            // FirstOrDefault yields null only for an empty cache, which the caller's count check
            // already excludes.
            if (lruItem != null)
            {
                _statistics.TotalEvents -= lruItem.EventCount;
                _dailyCache.Remove(lruItem.DateKey);
                InvalidateCompositeCachesDependingOn(lruItem.DateKey);
            }
        }

        /// <summary>
        /// LastAccess is refreshed on each composite hit, so this evicts the result that has gone
        /// unused the longest.
        /// </summary>
        private void RemoveLeastUsedCompositeItem()
        {
            var lruItem = _compositeCache.Values.OrderBy(i => i.LastAccess).FirstOrDefault();
            if (lruItem != null)
            {
                _compositeCache.Remove(lruItem.Key);
                RemoveReverseDeps(lruItem.Dependencies, lruItem.Key);
            }
        }

        private void InvalidateCompositeCachesDependingOn(string dateKey)
        {
            if (_reverseDeps.TryGetValue(dateKey, out var compositeKeys))
            {
                // Copied because RemoveReverseDeps removes from this same set and may drop it from
                // _reverseDeps once it is empty.
                var keysToInvalidate = compositeKeys.ToList(); // 避免遍历时修改
                foreach (var compositeKey in keysToInvalidate)
                {
                    if (_compositeCache.TryGetValue(compositeKey, out var item))
                    {
                        _compositeCache.Remove(compositeKey);
                        RemoveReverseDeps(item.Dependencies, compositeKey);
                    }
                }
            }
        }

        /// <summary>
        /// A day key with no set yet gets an empty one first.
        /// </summary>
        private void AddReverseDeps(HashSet<string> dependencies, string compositeKey)
        {
            foreach (var dep in dependencies)
            {
                if (!_reverseDeps.ContainsKey(dep))
                    _reverseDeps[dep] = new HashSet<string>();

                _reverseDeps[dep].Add(compositeKey);
            }
        }

        /// <summary>
        /// Empty sets are removed so _reverseDeps holds only days that still back at least one
        /// result.
        /// </summary>
        private void RemoveReverseDeps(HashSet<string> dependencies, string compositeKey)
        {
            foreach (var dep in dependencies)
            {
                if (_reverseDeps.TryGetValue(dep, out var set))
                {
                    set.Remove(compositeKey);
                    if (set.Count == 0)
                        _reverseDeps.Remove(dep);
                }
            }
        }

        private List<EventItem> ApplyFilter(List<EventItem> events, EventFilter filter)
        {
            if (events == null || !events.Any())
                return new List<EventItem>();

            // Types are a required filter: with none selected the result is empty, not unfiltered.
            IEnumerable<EventItem> filtered = events;

            // 类型过滤
            if (filter.SelectedTypes.Any())
                filtered = filtered.Where(e => filter.SelectedTypes.Contains(e.Type));
            else
                return new List<EventItem>();

            // 文本搜索
            if (!string.IsNullOrEmpty(filter.SearchText))
            {
                // Lowercased once; an event matches if its Description, Source or Level contains
                // the text, and a null field counts as no match.
                var search = filter.SearchText.ToLower();
                filtered = filtered.Where(e =>
                    (e.Description?.ToLower().Contains(search) == true) ||
                    (e.Source?.ToLower().Contains(search) == true) ||
                    (e.Level?.ToLower().Contains(search) == true));
            }

            // 排序
            filtered = SortEvents(filtered, filter.SortColumn, filter.SortAscending);

            // ToList runs the deferred filter and sort once, so the stored result is not evaluated
            // again later.
            return filtered.ToList();
        }

        /// <summary>
        /// Matching is case-insensitive, and a null or unknown column sorts by Time just as "Time"
        /// does; LINQ ordering is stable, so equal keys keep their input order.
        /// </summary>
        private IEnumerable<EventItem> SortEvents(IEnumerable<EventItem> events, string sortColumn, bool ascending)
        {
            switch (sortColumn?.ToLower())
            {
                case "time":
                    return ascending ? events.OrderBy(e => e.Time) : events.OrderByDescending(e => e.Time);
                case "eventid":
                    return ascending ? events.OrderBy(e => e.EventId) : events.OrderByDescending(e => e.EventId);
                case "level":
                    return ascending ? events.OrderBy(e => e.Level) : events.OrderByDescending(e => e.Level);
                case "source":
                    return ascending ? events.OrderBy(e => e.Source) : events.OrderByDescending(e => e.Source);
                case "type":
                    return ascending ? events.OrderBy(e => e.Type) : events.OrderByDescending(e => e.Type);
                default:
                    return ascending ? events.OrderBy(e => e.Time) : events.OrderByDescending(e => e.Time);
            }
        }

        /// <summary>
        /// Only the dates are compared, so Monday 22:00 to Wednesday 01:00 gives Monday, Tuesday
        /// and Wednesday; an end on an earlier day gives no keys.
        /// </summary>
        private List<string> GetDateKeysInRange(DateTime start, DateTime end)
        {
            var keys = new List<string>();
            for (var date = start.Date; date <= end.Date; date = date.AddDays(1))
            {
                keys.Add(date.ToString("yyyyMMdd"));
            }
            return keys;
        }

        /// <summary>
        /// Builds the same format as CacheKeyGenerator.GenerateFilterKey; the two must stay
        /// identical or a lookup will not find the stored entry. The key holds the times to the
        /// second, so two ranges on the same days with other times of day get their own entries.
        /// </summary>
        private string GenerateCompositeKey(DateTime start, DateTime end, EventFilter filter)
        {
            var baseKey = $"{start:yyyyMMddHHmmss}_{end:yyyyMMddHHmmss}";
            // Types, search text and sort order all enter the key, so the same range sorted
            // another way is stored separately.
            var filterHash = filter.GetHashString();
            return $"{baseKey}_{filterHash}";
        }

        /// <summary>
        /// Runs on a thread-pool thread; exceptions are discarded so a failing sweep does not end
        /// the process, and the next tick tries again.
        /// </summary>
        private void CleanupCallback(object state)
        {
            try
            {
                lock (_lock)
                {
                    CleanupExpiredItems();
                }
            }
            catch (Exception)
            {
            }
        }

        private void CleanupExpiredItems()
        {
            // One timestamp is used for the whole sweep, so daily and composite entries are judged
            // against the same moment.
            var now = DateTime.Now;
            var expireTime = TimeSpan.FromMinutes(CACHE_TTL_MINUTES);

            // 清理过期的日级缓存
            var expiredDaily = _dailyCache.Where(kvp => now - kvp.Value.LastAccess > expireTime).Select(kvp => kvp.Key).ToList();

            // Each expired day also drops the results built on it before the composite pass runs.
            foreach (var key in expiredDaily)
            {
                _statistics.TotalEvents -= _dailyCache[key].EventCount;
                _dailyCache.Remove(key);
                InvalidateCompositeCachesDependingOn(key);
            }

            // 清理过期的组合缓存
            var expiredComposite = _compositeCache.Where(kvp => now - kvp.Value.LastAccess > expireTime).Select(kvp => kvp.Key).ToList();

            // This list was built after the daily pass, so results already dropped along with
            // their days are not looked up again.
            foreach (var key in expiredComposite)
            {
                var item = _compositeCache[key];
                _compositeCache.Remove(key);
                RemoveReverseDeps(item.Dependencies, key);
            }
        }

        #endregion

        #region 缓存项类

        /// <summary>
        /// One day's events under a yyyyMMdd key; the constructor turns a null list into an empty
        /// one, so EventCount is the list's length.
        /// </summary>
        private class DailyCacheItem
        {
            public string DateKey { get; }
            public List<EventItem> Data { get; }
            public DateTime LastAccess { get; set; }
            public int EventCount => Data?.Count ?? 0;

            public DailyCacheItem(string dateKey, List<EventItem> data)
            {
                DateKey = dateKey;
                Data = data ?? new List<EventItem>();
                LastAccess = DateTime.Now;
            }
        }

        /// <summary>
        /// A filtered, sorted result together with the unfiltered count it came from and the day
        /// keys it depends on; the lists are held by reference.
        /// </summary>
        private class CompositeCacheItem
        {
            public string Key { get; }
            public List<EventItem> Data { get; }
            public int OriginalCount { get; }
            public DateTime LastAccess { get; set; }
            public HashSet<string> Dependencies { get; }

            public CompositeCacheItem(string key, List<EventItem> data, int originalCount, HashSet<string> dependencies)
            {
                Key = key;
                Data = data ?? new List<EventItem>();
                OriginalCount = originalCount;
                Dependencies = dependencies ?? new HashSet<string>();
                LastAccess = DateTime.Now;
            }
        }

        /// <summary>
        /// Describes a query: which event types to keep, optional case-insensitive search text, and
        /// the sort column and direction. The defaults select no types and sort newest first.
        /// </summary>
        public class EventFilter
        {
            public HashSet<EventType> SelectedTypes { get; set; } = new HashSet<EventType>();
            public string SearchText { get; set; } = string.Empty;
            public string SortColumn { get; set; } = "Time";
            public bool SortAscending { get; set; } = false;

            /// <summary>
            /// Example: types {Error, Startup} give "Startup|Error" because they are ordered by
            /// value; the search and sort parts are string hash codes, so equal settings give equal
            /// strings.
            /// </summary>
            public string GetHashString()
            {
                var typesHash = string.Join("|", SelectedTypes.OrderBy(t => t));
                var searchHash = SearchText?.GetHashCode().ToString() ?? "0";
                var sortHash = $"{SortColumn}_{SortAscending}".GetHashCode().ToString();
                return $"{typesHash}_{searchHash}_{sortHash}";
            }
        }

        #endregion
    }
}
