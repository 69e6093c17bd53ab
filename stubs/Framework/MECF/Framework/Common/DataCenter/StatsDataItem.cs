// Stand-in for the maker's framework: MECF.Framework.Common.DataCenter.StatsDataItem, a statistics counter (e.g. processed wafers).
namespace MECF.Framework.Common.DataCenter
{
    /// <summary>A named counter kept by <see cref="StatsDataManager"/>, with the limits it was subscribed with.</summary>
    public class StatsDataItem
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public int Value { get; set; }
        public int WarningValue { get; set; }
        public bool EnableWarning { get; set; }
        public int AlarmValue { get; set; }
        public bool EnableAlarm { get; set; }
        public bool Visible { get; set; }
    }
}
