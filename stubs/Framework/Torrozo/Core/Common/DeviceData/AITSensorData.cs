// Stand-in for the maker's framework: Torrozo.Core.Common.DeviceData.AITSensorData, data a device publishes through DATA.
using System.Runtime.Serialization;

namespace Torrozo.Core.Common.DeviceData
{
    /// <summary>Snapshot of an I/O sensor.</summary>
    [DataContract]
    public class AITSensorData
    {
        [DataMember] public string Module { get; set; }
        [DataMember] public string DeviceName { get; set; }
        [DataMember] public string DeviceSchematicId { get; set; }
        [DataMember] public string DisplayName { get; set; }
        [DataMember] public bool Value { get; set; }
        [DataMember] public bool IsAlarm { get; set; }
    }
}
