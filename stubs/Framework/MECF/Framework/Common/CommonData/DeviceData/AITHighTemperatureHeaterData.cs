// Stand-in for the maker's framework: MECF.Framework.Common.CommonData.DeviceData.AITHighTemperatureHeaterData, data a device publishes through DATA.
using System.Runtime.Serialization;

namespace MECF.Framework.Common.CommonData.DeviceData
{
    /// <summary>Snapshot of the high-temperature heater and its lift.</summary>
    [DataContract]
    public class AITHighTemperatureHeaterData
    {
        [DataMember] public string Module { get; set; }
        [DataMember] public string DeviceName { get; set; }
        [DataMember] public string DisplayName { get; set; }
        [DataMember] public string HighTemperatureHeaterPositionFeedBack { get; set; }
        [DataMember] public bool HighTemperatureHeaterIsonFeedBack { get; set; }
        [DataMember] public float HighTemperatureHeaterTemperatureFeedBack { get; set; }
        [DataMember] public float HighTemperatureHeaterRatioFeedBack { get; set; }
        [DataMember] public string HighTemperatureHeaterPositionSetPoint { get; set; }
        [DataMember] public float HighTemperatureHeaterTemperatureSetPoint { get; set; }
        [DataMember] public float HighTemperatureHeaterRatioSetPoint { get; set; }
        [DataMember] public float HighTemperatureHeaterN2Flow { get; set; }
        [DataMember] public bool LiftIsAlarm { get; set; }
        [DataMember] public bool HeaterIsAlarm { get; set; }
        [DataMember] public bool IsAutoRatio { get; set; }
    }
}
