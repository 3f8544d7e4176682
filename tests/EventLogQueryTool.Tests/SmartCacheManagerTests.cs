/*
 * Tests SmartCacheManager directly with one-event lists whose EventId is the event's hour, read
 * back through a filter that selects only the Other type.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace EventLogQueryTool.Tests
{
    public class SmartCacheManagerTests
    {
        private static readonly DateTime Day = new DateTime(2026, 1, 1);
        private static readonly SmartCacheManager.EventFilter OtherEvents = new SmartCacheManager.EventFilter { SelectedTypes = new HashSet<EventType> { EventType.Other } };

        private static EventItem Event(DateTime time) => new EventItem { Time = time, EventId = time.Hour, Type = EventType.Other, Description = "事件" };

        [Fact]
        public void FullCacheMergesNewEventsIntoACachedDay()
        {
            using (var cache = new SmartCacheManager())
            {
                // A 60-day range is added, then a single day inside it with a different event.
                cache.AddEvents(Day, Day.AddDays(60).AddSeconds(-1), new List<EventItem> { Event(Day.AddHours(8)) });
                cache.AddEvents(Day, Day.AddDays(1).AddSeconds(-1), new List<EventItem> { Event(Day.AddHours(9)) });

                // Both events come back, so the second add merges into the cached day instead of
                // replacing it.
                Assert.Equal(2, cache.GetEvents(Day, Day.AddDays(1).AddSeconds(-1), OtherEvents, out _).Count);
            }
        }

        [Fact]
        public void PartOfADayIsNeitherCachedAsTheDayNorAnsweredWithTheWholeDay()
        {
            using (var cache = new SmartCacheManager())
            {
                var morning = Event(Day.AddHours(8));
                var evening = Event(Day.AddHours(20));
                // Noon to the day's end does not count as the whole day, so asking for the whole
                // day returns null.
                cache.AddEvents(Day.AddHours(12), Day.AddDays(1).AddSeconds(-1), new List<EventItem> { evening });
                Assert.Null(cache.GetEvents(Day, Day.AddDays(1).AddSeconds(-1), OtherEvents, out _));

                cache.AddEvents(Day, Day.AddDays(1).AddSeconds(-1), new List<EventItem> { morning, evening });
                // With the day cached, half-day queries return only the events inside them: the
                // 08:00 event before noon and the 20:00 event after it.
                Assert.Equal(new[] { morning }, cache.GetEvents(Day, Day.AddHours(12), OtherEvents, out _));
                Assert.Equal(new[] { evening }, cache.GetEvents(Day.AddHours(12), Day.AddDays(1).AddSeconds(-1), OtherEvents, out _));
            }
        }
    }
}
