// Stand-in for the maker's framework: Torrozo.Core.RT.Event.EventManager, raises events and keeps the alarms.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Torrozo.Core.RT.Log;
using Torrozo.Core.Util;

namespace Torrozo.Core.RT.Event
{
    public class EventManager
    {
        private readonly ConcurrentDictionary<string, EventItem> _events = new ConcurrentDictionary<string, EventItem>();
        private readonly List<EventItem> _alarms = new List<EventItem>();
        private readonly object _alarmLock = new object();

        /// <summary>Raised for every event posted or notified, on the caller's thread.</summary>
        public event Action<EventItem> FireEvent;

        /// <summary>
        /// Loads the event definitions, if the file exists: &lt;root&gt;&lt;event name="..." description="..." level="Alarm" /&gt;&lt;/root&gt;
        /// (level optional, Information by default). The shipped file lists none: the events the
        /// callers raise are subscribed in code.
        /// </summary>
        public void Initialize(string eventDefineFile)
        {
            if (eventDefineFile == null || !File.Exists(eventDefineFile))
            {
                LOG.WriteSingeLine(eEvent.EV_DEVICE_INFO, "System", $"No event definitions at {eventDefineFile}; only the events subscribed in code are known");
                return;
            }
            var doc = new XmlDocument();
            doc.Load(eventDefineFile);
            foreach (XmlElement e in doc.DocumentElement.SelectNodes("event"))
            {
                var level = e.HasAttribute("level") ? (EventLevel)Enum.Parse(typeof(EventLevel), e.GetAttribute("level"), true) : EventLevel.Information;
                Subscribe(new EventItem("Event", e.GetAttribute("name"), e.GetAttribute("description"), level,
                    level >= EventLevel.Alarm ? EventType.Alarm : EventType.EventUI_Notify));
            }
        }

        public void Terminate()
        {
            FireEvent = null;
        }

        /// <summary>Registers a named event so that Notify can raise it.</summary>
        public void Subscribe(EventItem item)
        {
            if (item == null || string.IsNullOrEmpty(item.EventEnum))
                throw new ArgumentException("event item without a name");
            _events[item.EventEnum] = item;
        }

        public bool IsSubscribed(string eventName) => eventName != null && _events.ContainsKey(eventName);

        /// <summary>Raises the registered event with the data values; an unknown name is logged and not raised.</summary>
        public void Notify(string eventName, SerializableDictionary<string, string> data = null)
        {
            if (eventName == null || !_events.TryGetValue(eventName, out var def))
            {
                LOG.WriteSingeLine(eEvent.WARN_DEFAULT_WARN, "System", $"Event {eventName} is not subscribed, not raised");
                return;
            }
            var item = def.Clone();
            item.DVID = data ?? new SerializableDictionary<string, string>();
            Raise(item);
        }

        /// <summary>Raises the registered event with object data values (kept in ObjDVID); an unknown name is logged and not raised.</summary>
        public void Notify(string eventName, SerializableDictionary<string, object> data)
        {
            if (eventName == null || !_events.TryGetValue(eventName, out var def))
            {
                LOG.WriteSingeLine(eEvent.WARN_DEFAULT_WARN, "System", $"Event {eventName} is not subscribed, not raised");
                return;
            }
            var item = def.Clone();
            item.DVID = new SerializableDictionary<string, string>();
            item.ObjDVID = data ?? new SerializableDictionary<string, object>();
            Raise(item);
        }

        /// <summary>Raises a log event of the level from the module (already written to the log by the caller).</summary>
        public void PostLogEvent(string module, EventLevel level, string eventName, string message)
        {
            var item = new EventItem("Event", eventName ?? level.ToString(), message, level,
                level >= EventLevel.Alarm ? EventType.Alarm : EventType.EventUI_Notify)
            {
                Source = module ?? "System",
                DVID = new SerializableDictionary<string, string>(),
            };
            Raise(item);
        }

        /// <summary>Writes the message to the log and raises it as an event of the level.</summary>
        public void PostLog(string module, EventLevel level, string eventName, string message)
        {
            Singleton<LogManager>.Instance.Write(level == EventLevel.Information ? "INFO" : level == EventLevel.Warning ? "WARN" : "ALARM",
                module, eventName ?? "", message);
            PostLogEvent(module, level, eventName, message);
        }

        /// <summary>The alarm-level events raised so far (newest last).</summary>
        public List<EventItem> GetAlarmEvent()
        {
            lock (_alarmLock)
                return _alarms.ToList();
        }

        public void ClearAlarmEvent()
        {
            lock (_alarmLock)
                _alarms.Clear();
        }

        private void Raise(EventItem item)
        {
            item.OccuringTime = DateTime.Now;
            if (item.Level >= EventLevel.Alarm)
            {
                lock (_alarmLock)
                    _alarms.Add(item);
            }
            var handlers = FireEvent;
            if (handlers == null)
                return;
            foreach (Action<EventItem> handler in handlers.GetInvocationList())
            {
                try
                {
                    handler(item);
                }
                catch (Exception ex)
                {
                    Singleton<LogManager>.Instance.Write("ERROR", "System", "", $"Event handler failed for {item.EventEnum}: {ex}");
                }
            }
        }
    }
}
