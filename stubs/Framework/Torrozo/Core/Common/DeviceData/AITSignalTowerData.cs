// Stand-in for the maker's framework: Torrozo.Core.Common.DeviceData.AITSignalTowerData, data a device publishes through DATA.
using System.Runtime.Serialization;

namespace Torrozo.Core.Common.DeviceData
{
    /// <summary>Snapshot of the signal tower's lights.</summary>
    [DataContract]
    public class AITSignalTowerData
    {
        [DataMember] public bool IsGreenLightOn { get; set; }
        [DataMember] public bool IsRedLightOn { get; set; }
        [DataMember] public bool IsYellowLightOn { get; set; }
        [DataMember] public bool IsWhiteLightOn { get; set; }
        [DataMember] public bool IsBlueLightOn { get; set; }
        [DataMember] public bool IsBuzzerOn { get; set; }
    }
}
