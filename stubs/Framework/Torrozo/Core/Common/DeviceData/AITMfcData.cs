// Stand-in for the maker's framework: Torrozo.Core.Common.DeviceData.AITMfcData, data a device publishes through DATA.
using System.Runtime.Serialization;

namespace Torrozo.Core.Common.DeviceData
{
    /// <summary>Snapshot of a mass flow controller.</summary>
    [DataContract]
    public class AITMfcData
    {
        [DataMember] public string Module { get; set; }
        [DataMember] public string Type { get; set; }
        [DataMember] public string UniqueName { get; set; }
        [DataMember] public string DeviceName { get; set; }
        [DataMember] public string DeviceSchematicId { get; set; }
        [DataMember] public string DisplayName { get; set; }
        [DataMember] public double FeedBack { get; set; }
        [DataMember] public double SetPoint { get; set; }
        [DataMember] public double Scale { get; set; }
        [DataMember] public bool IsOffline { get; set; }
        [DataMember] public bool IsWarning { get; set; }
    }
}
