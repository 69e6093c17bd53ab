// Stand-in for the maker's framework: MECF.Framework.Common.CommonData.DeviceData.AITPendulumValveData, data a device publishes through DATA.
using System.Runtime.Serialization;

namespace MECF.Framework.Common.CommonData.DeviceData
{
    /// <summary>Snapshot of the pendulum (throttle) valve: pressure, position, set points and PID values.</summary>
    [DataContract]
    public class AITPendulumValveData
    {
        [DataMember] public string Module { get; set; }
        [DataMember] public string DeviceName { get; set; }
        [DataMember] public float Pressure { get; set; }
        [DataMember] public float Position { get; set; }
        [DataMember] public bool IsOpen { get; set; }
        [DataMember] public float PValue { get; set; }
        [DataMember] public float IValue { get; set; }
        [DataMember] public float PressureSetPoint { get; set; }
        [DataMember] public float PositionSetPoint { get; set; }
    }
}
