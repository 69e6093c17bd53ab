// Stand-in for the maker's framework: Torrozo.Core.Common.DeviceData.AITSwitchData, data a device publishes through DATA.
using System.Runtime.Serialization;

namespace Torrozo.Core.Common.DeviceData
{
    /// <summary>Snapshot of an I/O switch.</summary>
    [DataContract]
    public class AITSwitchData
    {
        [DataMember] public string Module { get; set; }
        [DataMember] public string DeviceName { get; set; }
        [DataMember] public string DeviceSchematicId { get; set; }
        [DataMember] public string DisplayName { get; set; }
        [DataMember] public bool SetPoint { get; set; }
        [DataMember] public bool Feedback { get; set; }
    }
}
