// Stand-in for the maker's framework: Torrozo.Core.RT.Event.EventItem, one event as it is raised.
using System;
using System.Collections.Generic;
using Torrozo.Core.Util;

namespace Torrozo.Core.RT.Event
{
    [Serializable]
    public class EventItem
    {
        /// <summary>The kind of item, e.g. "Event".</summary>
        public string Type { get; set; }

        /// <summary>The event name (for log events the eEvent name, or the level's name).</summary>
        public string EventEnum { get; set; }

        public string Description { get; set; }
        public EventLevel Level { get; set; }
        public EventType Action { get; set; }

        /// <summary>The module the event comes from.</summary>
        public string Source { get; set; } = "System";

        public DateTime OccuringTime { get; set; }

        /// <summary>The event's data values (as given to EV.Notify).</summary>
        public SerializableDictionary<string, string> DVID { get; set; }

        /// <summary>The event's data values that are not plain text.</summary>
        public SerializableDictionary<string, object> ObjDVID { get; set; }

        public EventItem()
        {
        }

        public EventItem(string type, string eventEnum, string description, EventLevel level = EventLevel.Information, EventType action = EventType.EventUI_Notify)
        {
            Type = type;
            EventEnum = eventEnum;
            Description = description;
            Level = level;
            Action = action;
        }

        /// <summary>A copy to be raised, with its own time and data.</summary>
        public EventItem Clone()
        {
            var copy = (EventItem)MemberwiseClone();
            copy.DVID = DVID == null ? null : Copy(DVID);
            copy.ObjDVID = ObjDVID == null ? null : Copy(ObjDVID);
            return copy;
        }

        private static SerializableDictionary<string, T> Copy<T>(IDictionary<string, T> source)
        {
            var d = new SerializableDictionary<string, T>();
            foreach (var p in source)
                d[p.Key] = p.Value;
            return d;
        }

        public override string ToString() => $"{OccuringTime:yyyy-MM-dd HH:mm:ss.fff} {Level} {Source} {EventEnum}: {Description}";
    }
}
