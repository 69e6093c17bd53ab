// Stand-in for the maker's framework: SecsGem.Core.Application.SecGemApplication, the SECS/GEM link to the factory host. No host link is opened: it keeps what it is given and logs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SecsGem.Core.EnumData;
using Torrozo.Core.RT.Log;
using Torrozo.Core.Util;

namespace SecsGem.Core.Application
{
    /// <summary>
    /// Events and alarms meant for the host are kept (newest last) and logged; a host remote
    /// command (an RtHost line "HOST &lt;command&gt; [args…]") reaches EquipmentCommand through
    /// RemoteCommand.
    /// </summary>
    public class SecGemApplication
    {
        /// <summary>An event or alarm reported to the host.</summary>
        public class HostReport
        {
            public DateTime Time { get; set; }
            public bool IsAlarm { get; set; }
            public string Name { get; set; }
            public SerializableDictionary<string, string> Data { get; set; }
            public SerializableDictionary<string, object> ObjectData { get; set; }
        }

        private const int MaxKeptReports = 1000;
        private readonly object _lock = new object();
        private readonly List<HostReport> _reports = new List<HostReport>();

        /// <summary>The equipment variables file given at start-up.</summary>
        public string EquipmentVariablesFile { get; private set; }

        public IEquipmentCommand EquipmentCommand { get; set; }

        public ControlState ControlState { get; set; } = ControlState.EquipmentOffline;

        public void Initialize(string equipmentVariablesFile)
        {
            EquipmentVariablesFile = equipmentVariablesFile;
            string found = File.Exists(equipmentVariablesFile) ? "" : " (file not present)";
            Singleton<LogManager>.Instance.Write("INFO", "System", "SECSGEM", $"SECS/GEM stand-in started with {equipmentVariablesFile}{found}; no host link, state {ControlState}");
        }

        public void NotifyEvent(string eventName, SerializableDictionary<string, string> data, SerializableDictionary<string, object> objectData)
            => Report(false, eventName, data, objectData);

        public void NotifyAlarm(string alarmName, SerializableDictionary<string, string> data, SerializableDictionary<string, object> objectData)
            => Report(true, alarmName, data, objectData);

        /// <summary>The reports kept so far, oldest first.</summary>
        public List<HostReport> GetReports()
        {
            lock (_lock)
                return _reports.ToList();
        }

        /// <summary>A remote command from the host: handed to EquipmentCommand.</summary>
        public bool RemoteCommand(string command, object[] args, out string reason)
        {
            Singleton<LogManager>.Instance.Write("INFO", "System", "SECSGEM", $"Host command {command} {string.Join(" ", args ?? new object[0])}");
            var handler = EquipmentCommand;
            if (handler == null)
            {
                reason = "no equipment command handler";
                return false;
            }
            bool ok = handler.ExcuteCommand(command, args ?? new object[0], out reason);
            Singleton<LogManager>.Instance.Write(ok ? "INFO" : "WARN", "System", "SECSGEM", $"Host command {command} {(ok ? "accepted" : "refused")} {reason}");
            return ok;
        }

        private void Report(bool isAlarm, string name, SerializableDictionary<string, string> data, SerializableDictionary<string, object> objectData)
        {
            var report = new HostReport { Time = DateTime.Now, IsAlarm = isAlarm, Name = name, Data = data, ObjectData = objectData };
            lock (_lock)
            {
                _reports.Add(report);
                if (_reports.Count > MaxKeptReports)
                    _reports.RemoveAt(0);
            }
            string text = data == null ? "" : string.Join(", ", data.Select(p => $"{p.Key}={p.Value}"));
            Singleton<LogManager>.Instance.Write("INFO", "System", "SECSGEM", $"{(isAlarm ? "Alarm" : "Event")} to host: {name} {text}");
        }
    }
}
