// Stand-in for the maker's framework: Torrozo.Core.Common.DeviceData.AITRfData, data a device publishes through DATA.
using System.Runtime.Serialization;

namespace Torrozo.Core.Common.DeviceData
{
    /// <summary>Snapshot of an RF generator (and of the match a generator drives itself).</summary>
    [DataContract]
    public class AITRfData
    {
        [DataMember] public string Module { get; set; }
        [DataMember] public string DeviceName { get; set; }
        [DataMember] public string DisplayName { get; set; }
        [DataMember] public float ScalePower { get; set; }
        [DataMember] public float ForwardPower { get; set; }
        [DataMember] public float ReflectPower { get; set; }
        [DataMember] public bool IsRfOn { get; set; }
        [DataMember] public float PowerSetPoint { get; set; }
        [DataMember] public string PowerOnElapsedTime { get; set; }
        [DataMember] public bool IsInterlockOk { get; set; }
        [DataMember] public int WorkMode { get; set; }
        [DataMember] public bool IsMatchOn { get; set; }
        [DataMember] public float MatchPositionC1 { get; set; }
        [DataMember] public float MatchPositionC2 { get; set; }
        [DataMember] public float MatchVPP { get; set; }
        [DataMember] public int MatchPresetMode { get; set; }
        [DataMember] public float MatchPositionC1SetPoint { get; set; }
        [DataMember] public float MatchPositionC2SetPoint { get; set; }
    }
}
