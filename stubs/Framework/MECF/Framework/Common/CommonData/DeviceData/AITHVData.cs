// Stand-in for the maker's framework: MECF.Framework.Common.CommonData.DeviceData.AITHVData, data a device publishes through DATA.
using System.Runtime.Serialization;

namespace MECF.Framework.Common.CommonData.DeviceData
{
    /// <summary>Snapshot of the ESC high-voltage supply: output, currents and leak current.</summary>
    [DataContract]
    public class AITHVData
    {
        [DataMember] public string Module { get; set; }
        [DataMember] public string DeviceName { get; set; }
        [DataMember] public bool IsOn { get; set; }
        [DataMember] public int OutputVoltage { get; set; }
        [DataMember] public double PositiveOutputCurrent { get; set; }
        [DataMember] public double NegativeOutputCurrent { get; set; }
        [DataMember] public double Leak { get; set; }
    }
}
