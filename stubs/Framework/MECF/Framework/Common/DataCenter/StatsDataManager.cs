// Stand-in for the maker's framework: MECF.Framework.Common.DataCenter.StatsDataManager, keeps the statistics counters and the RF/pump on-time items (in memory).
using System.Collections.Generic;
using Torrozo.Core.Util;

namespace MECF.Framework.Common.DataCenter
{
    /// <summary>
    /// Counters and on-time items by name. An on-time item is handed out as a copy
    /// (<see cref="GetItemRFAndPump"/>): the drivers use their copy as scratch for the amount they
    /// are about to add, and only <see cref="Increase(string,string,float,float,float,bool)"/>
    /// changes the kept values. Counters are handed out live.
    /// </summary>
    public class StatsDataManager
    {
        private readonly object _lock = new object();
        private readonly Dictionary<string, StatsDataItem> _counters = new Dictionary<string, StatsDataItem>();
        private readonly Dictionary<string, StatsDataItemRFAndPump> _onTimes = new Dictionary<string, StatsDataItemRFAndPump>();

        public static StatsDataManager Instance => Singleton<StatsDataManager>.Instance;

        /// <summary>Declares a counter (kept as it is if it exists).</summary>
        public void Subscribe(string name, string description, int initialValue = 0, int warningValue = 0, bool enableWarning = false, int alarmValue = 0, bool enableAlarm = false, bool visible = true)
        {
            lock (_lock)
            {
                if (_counters.ContainsKey(name))
                    return;
                _counters[name] = new StatsDataItem
                {
                    Name = name,
                    Description = description,
                    Value = initialValue,
                    WarningValue = warningValue,
                    EnableWarning = enableWarning,
                    AlarmValue = alarmValue,
                    EnableAlarm = enableAlarm,
                    Visible = visible,
                };
            }
        }

        /// <summary>The counter of this name (created at 0 if not declared).</summary>
        public StatsDataItem GetItem(string name)
        {
            lock (_lock)
            {
                if (!_counters.TryGetValue(name, out var item))
                {
                    item = new StatsDataItem { Name = name, Description = name, Visible = true };
                    _counters[name] = item;
                }
                return item;
            }
        }

        /// <summary>Adds to a counter.</summary>
        public void Increase(string name, int value)
        {
            lock (_lock)
                GetItem(name).Value += value;
        }

        /// <summary>A copy of the on-time item of this name (created at 0 if new).</summary>
        public StatsDataItemRFAndPump GetItemRFAndPump(string name)
        {
            lock (_lock)
                return GetOnTime(name, name, 0, false).Clone();
        }

        /// <summary>
        /// Adds on-time to the item, since the last PM and in total. An item not kept yet is
        /// created with this description, PM interval and alarm setting.
        /// </summary>
        public void Increase(string name, string description, float fromLastPM, float total, float pmInterval = 0, bool alarmEnable = false)
        {
            lock (_lock)
            {
                var item = GetOnTime(name, description, pmInterval, alarmEnable);
                item.fromLastPM += fromLastPM;
                item.Total += total;
            }
        }

        /// <summary>The total on-time kept for the item.</summary>
        public float GetRFPumpTotalTime(string name)
        {
            lock (_lock)
                return GetOnTime(name, name, 0, false).Total;
        }

        private StatsDataItemRFAndPump GetOnTime(string name, string description, double pmInterval, bool alarmEnable)
        {
            if (!_onTimes.TryGetValue(name, out var item))
            {
                item = new StatsDataItemRFAndPump { Name = name, Description = description, PMInterval = pmInterval, AlarmEnable = alarmEnable };
                _onTimes[name] = item;
            }
            return item;
        }
    }
}
