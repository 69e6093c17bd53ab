// Stand-in for the maker's framework: MECF.Framework.Common.DataCenter.StatsDataItemRFAndPump, the on-time statistics of an RF generator or a pump.
using System;

namespace MECF.Framework.Common.DataCenter
{
    /// <summary>
    /// On-time of an RF generator or pump, in the unit the callers add (hours): in total and since
    /// the last preventive maintenance, with the PM interval and whether passing it raises an alarm.
    /// </summary>
    public class StatsDataItemRFAndPump
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public float fromLastPM { get; set; }
        public float Total { get; set; }
        public double PMInterval { get; set; }
        public bool AlarmEnable { get; set; }
        public DateTime LastPMTime { get; set; } = DateTime.Now;

        public StatsDataItemRFAndPump Clone()
        {
            return (StatsDataItemRFAndPump)MemberwiseClone();
        }
    }
}
