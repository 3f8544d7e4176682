/*
 * Gives Chinese labels for event types and defines EventItem, the record LogReader produces and
 * the detail form shows.
 */
using System;
using System.Collections.Generic;

namespace EventLogQueryTool
{
    public static class EventTypeDisplay
    {
        public static readonly Dictionary<EventType, string> DisplayNames = new Dictionary<EventType, string>
        {
            { EventType.Startup, "启动" },
            { EventType.Shutdown, "关机" },
            { EventType.Hibernate, "休眠/唤醒" },
            { EventType.Error, "错误" },
            { EventType.Other, "其他" }
        };

        /// <summary>
        /// A type missing from the table falls back to its enum name instead of throwing.
        /// </summary>
        public static string GetDisplayName(EventType type) => 
            DisplayNames.TryGetValue(type, out string name) ? name : type.ToString();
    }
    
    public class EventItem
    {
        public DateTime Time { get; set; }
        public int EventId { get; set; }
        public string Level { get; set; }
        public string Source { get; set; }
        public EventType Type { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Computed on each read, so it follows changes to Type.
        /// </summary>
        public string TypeDisplayName => EventTypeDisplay.GetDisplayName(Type);
    }
}
