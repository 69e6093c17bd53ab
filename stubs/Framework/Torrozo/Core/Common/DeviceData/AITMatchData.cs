// Stand-in for the maker's framework: Torrozo.Core.Common.DeviceData.AITMatchData, data a device publishes through DATA.
using System.Runtime.Serialization;

namespace Torrozo.Core.Common.DeviceData
{
    /// <summary>Snapshot of an RF match: tune mode, capacitor positions and set points, Vpp and DC bias.</summary>
    [DataContract]
    public class AITMatchData
    {
        [DataMember] public string Module { get; set; }
        [DataMember] public string DeviceName { get; set; }
        [DataMember] public string WorkMode { get; set; }
        [DataMember] public float C1 { get; set; }
        [DataMember] public float C2 { get; set; }
        [DataMember] public float C1SetPoint { get; set; }
        [DataMember] public float C2SetPoint { get; set; }
        [DataMember] public string VPP { get; set; }
        [DataMember] public string DCBias { get; set; }
    }
}
