// Stand-in for the maker's framework: Torrozo.Core.Common.DeviceData.AITPumpData, data a device publishes through DATA.
using System.Runtime.Serialization;

namespace Torrozo.Core.Common.DeviceData
{
    /// <summary>Snapshot of a dry or turbo pump.</summary>
    [DataContract]
    public class AITPumpData
    {
        [DataMember] public string DeviceName { get; set; }
        [DataMember] public string DeviceModule { get; set; }
        [DataMember] public string DeviceSchematicId { get; set; }
        [DataMember] public string DisplayName { get; set; }
        [DataMember] public bool IsError { get; set; }
        [DataMember] public bool IsWarning { get; set; }
        [DataMember] public bool IsOn { get; set; }
        [DataMember] public bool IsDryPumpEnable { get; set; }
        [DataMember] public bool IsN2PressureEnable { get; set; }
        [DataMember] public bool IsWaterFlowEnable { get; set; }
    }
}
