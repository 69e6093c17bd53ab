// Stand-in for the maker's framework: Torrozo.Core.RT.Log.LogDefineManager, the level of each log event.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Torrozo.Core.RT.Event;
using Torrozo.Core.Util;

namespace Torrozo.Core.RT.Log
{
    public static class LogDefineManager
    {
        private static readonly ConcurrentDictionary<eEvent, EventLevel> _levels = new ConcurrentDictionary<eEvent, EventLevel>();

        /// <summary>
        /// Reads optional overrides from a JSON object { "ERR_XXX": "Warning", ... } (levels
        /// Information, Warning, Alarm, Fatal). Without an entry (the shipped file has none) an event
        /// keeps the level of its name: ERR_/EXCEP/ALARM_ → Alarm, WARN → Warning, else Information.
        /// </summary>
        public static void Initialize(string path)
        {
            _levels.Clear();
            if (path == null || !File.Exists(path))
            {
                Singleton<LogManager>.Instance.Write("INFO", "System", "", $"No log definitions at {path}; event levels follow the event names");
                return;
            }
            var map = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path));
            foreach (var p in map)
                _levels[(eEvent)Enum.Parse(typeof(eEvent), p.Key)] = (EventLevel)Enum.Parse(typeof(EventLevel), p.Value, true);
        }

        public static EventLevel GetLevel(eEvent id)
        {
            if (_levels.TryGetValue(id, out var level))
                return level;
            string name = id.ToString();
            if (name.StartsWith("ERR") || name.StartsWith("EXCEP") || name.StartsWith("ALARM"))
                return EventLevel.Alarm;
            if (name.StartsWith("WARN"))
                return EventLevel.Warning;
            return EventLevel.Information;
        }
    }
}
