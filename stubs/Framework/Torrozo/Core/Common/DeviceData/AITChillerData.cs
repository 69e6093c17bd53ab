// Stand-in for the maker's framework: Torrozo.Core.Common.DeviceData.AITChillerData, data a device publishes through DATA.
using System.Runtime.Serialization;

namespace Torrozo.Core.Common.DeviceData
{
    /// <summary>Snapshot of a chiller: state, set point and feedback temperatures.</summary>
    [DataContract]
    public class AITChillerData
    {
        [DataMember] public string Module { get; set; }
        [DataMember] public string DeviceName { get; set; }
        [DataMember] public string DeviceModule { get; set; }
        [DataMember] public string DeviceSchematicId { get; set; }
        [DataMember] public string DisplayName { get; set; }
        [DataMember] public bool IsError { get; set; }
        [DataMember] public bool IsWarning { get; set; }
        [DataMember] public bool IsPowerOn { get; set; }
        [DataMember] public double ScaleMax { get; set; }
        [DataMember] public double ScaleMin { get; set; }
        [DataMember] public double SetPoint { get; set; }
        [DataMember] public double FeedBack { get; set; }
        [DataMember] public double Temperature { get; set; }
        [DataMember] public double CoolantInletFeedBack { get; set; }
        [DataMember] public double CoolantOutletFeedBack { get; set; }
        [DataMember] public string Unit { get; set; }
    }
}
