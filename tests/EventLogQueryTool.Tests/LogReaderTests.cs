/*
 * Each test resets the config and writes two events timed now, ids 12 and 1000 in two logs, then
 * reads them back through LogReader.
 */
using System;
using System.Linq;
using Xunit;

namespace EventLogQueryTool.Tests
{
    public class LogReaderTests
    {
        public LogReaderTests()
        {
            ConfigManagerTests.ResetConfig();
            TestEventLog.Write();
        }

        [Fact]
        public void RangeUnderSevenDaysReturnsTheConvertedEvents()
        {
            // Sorted by id because the read order across logs is not asserted.
            var events = new LogReader().ReadEvents(DateTime.Now.AddHours(-1), DateTime.Now.AddHours(1)).OrderBy(e => e.EventId).ToList();

            Assert.Equal(2, events.Count);
            Assert.Equal(12, events[0].EventId);
            // Id 12's description and source come from the default config, not from the written
            // entry.
            Assert.Equal("系统已启动，操作系统已加载完成", events[0].Description);
            Assert.Equal("系统启动", events[0].Source);
            Assert.Equal(EventType.Startup, events[0].Type);
            Assert.Equal("Information", events[0].Level);
            Assert.True(Math.Abs((DateTime.Now - events[0].Time).TotalMinutes) < 5);
            Assert.Equal(1000, events[1].EventId);
            Assert.Equal("应用程序错误", events[1].Description);
            Assert.Equal("Application Error", events[1].Source);
            Assert.Equal(EventType.Error, events[1].Type);
        }

        [Fact]
        public void RangeOverSevenDaysReturnsTheEventsThroughTheChunkedReader()
        {
            // A ten-day span, past the seven days the test name sets apart.
            var events = new LogReader().ReadEvents(DateTime.Now.AddDays(-10), DateTime.Now.AddHours(1));

            Assert.Equal(new[] { 12, 1000 }, events.Select(e => e.EventId).OrderBy(id => id));
        }

        [Fact]
        public void RangeWithoutEventsReturnsAnEmptyList()
        {
            // The result is an empty list, not null, when nothing falls in the range.
            Assert.Empty(new LogReader().ReadEvents(new DateTime(2000, 1, 1), new DateTime(2000, 1, 3)));
        }
    }
}
