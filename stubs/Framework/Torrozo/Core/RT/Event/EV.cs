// Stand-in for the maker's framework: Torrozo.Core.RT.Event.EV, static access to the EventManager.
using System.Linq;
using System.Collections.Generic;
using Torrozo.Core.RT.Log;
using Torrozo.Core.Util;

namespace Torrozo.Core.RT.Event
{
    public static class EV
    {
        private static EventManager Manager => Singleton<EventManager>.Instance;

        public static void PostInfoLog(string module, string message) => Manager.PostLog(module, EventLevel.Information, null, message);

        public static void PostInfoLog(string module, eEvent id, string message) => Manager.PostLog(module, EventLevel.Information, id.ToString(), message);

        public static void PostWarningLog(string module, string message) => Manager.PostLog(module, EventLevel.Warning, null, message);

        public static void PostWarningLog(string module, eEvent id, string message) => Manager.PostLog(module, EventLevel.Warning, id.ToString(), message);

        public static void PostAlarmLog(string module, string message) => Manager.PostLog(module, EventLevel.Alarm, null, message);

        public static void PostAlarmLog(string module, eEvent id, string message) => Manager.PostLog(module, EventLevel.Alarm, id.ToString(), message);

        /// <summary>Posts a predefined message as an information event; Custom joins the arguments.</summary>
        public static void PostMessage(string module, EventEnum eventEnum, params object[] args)
        {
            string text = string.Join(" ", (args ?? new object[0]).Select(a => a?.ToString()));
            Manager.PostLog(module, EventLevel.Information, eventEnum.ToString(), text);
        }

        public static void Subscribe(EventItem item) => Manager.Subscribe(item);

        public static void Notify(string eventName) => Manager.Notify(eventName);

        public static void Notify(string eventName, SerializableDictionary<string, string> data) => Manager.Notify(eventName, data);

        public static void Notify(string eventName, SerializableDictionary<string, object> data) => Manager.Notify(eventName, data);

        public static List<EventItem> GetAlarmEvent() => Manager.GetAlarmEvent();
    }
}
