// Stand-in for the maker's framework: Torrozo.Core.Common.DeviceData.AITCylinderData, data a device publishes through DATA.
using System.Runtime.Serialization;

namespace Torrozo.Core.Common.DeviceData
{
    /// <summary>Snapshot of a two-output cylinder.</summary>
    [DataContract]
    public class AITCylinderData
    {
        [DataMember] public string Module { get; set; }
        [DataMember] public string DeviceName { get; set; }
        [DataMember] public string DeviceSchematicId { get; set; }
        [DataMember] public string DisplayName { get; set; }
        [DataMember] public bool OpenFeedback { get; set; }
        [DataMember] public bool CloseFeedback { get; set; }
        [DataMember] public bool OpenSetPoint { get; set; }
        [DataMember] public bool CloseSetPoint { get; set; }
    }
}
