// Stand-in for the maker's framework: Torrozo.Core.Common.DeviceData.AITPressureMeterData, data a device publishes through DATA.
using System.Runtime.Serialization;

namespace Torrozo.Core.Common.DeviceData
{
    /// <summary>Snapshot of a pressure gauge.</summary>
    [DataContract]
    public class AITPressureMeterData
    {
        [DataMember] public string Module { get; set; }
        [DataMember] public string DeviceName { get; set; }
        [DataMember] public string DeviceSchematicId { get; set; }
        [DataMember] public string DisplayName { get; set; }
        [DataMember] public double FeedBack { get; set; }
        [DataMember] public string Unit { get; set; }
        [DataMember] public bool GaugeAlarm { get; set; }
        [DataMember] public string FormatString { get; set; }
    }
}
