// Stand-in for the maker's framework: Torrozo.Core.Common.DeviceData.AITHeaterData, data a device publishes through DATA.
using System.Runtime.Serialization;

namespace Torrozo.Core.Common.DeviceData
{
    /// <summary>Snapshot of an I/O heater.</summary>
    [DataContract]
    public class AITHeaterData
    {
        [DataMember] public string Module { get; set; }
        [DataMember] public string DeviceName { get; set; }
        [DataMember] public string DeviceSchematicId { get; set; }
        [DataMember] public string DisplayName { get; set; }
        [DataMember] public double SetPoint { get; set; }
        [DataMember] public double FeedBack { get; set; }
        [DataMember] public double Scale { get; set; }
        [DataMember] public string Unit { get; set; }
        [DataMember] public bool IsAlarm { get; set; }
    }
}
