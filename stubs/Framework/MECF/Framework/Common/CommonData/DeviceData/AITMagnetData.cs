// Stand-in for the maker's framework: MECF.Framework.Common.CommonData.DeviceData.AITMagnetData, data a device publishes through DATA.
using System.Runtime.Serialization;

namespace MECF.Framework.Common.CommonData.DeviceData
{
    /// <summary>Snapshot of the magnet coil currents.</summary>
    [DataContract]
    public class AITMagnetData
    {
        [DataMember] public float Magnet1UFeedBack { get; set; }
        [DataMember] public float Magnet1VFeedBack { get; set; }
        [DataMember] public float Magnet1WFeedBack { get; set; }
        [DataMember] public float Magnet2UFeedBack { get; set; }
        [DataMember] public float Magnet2VFeedBack { get; set; }
        [DataMember] public float Magnet2WFeedBack { get; set; }
        [DataMember] public bool IsMagnetOn { get; set; }
        [DataMember] public float MagnetIntensity { get; set; }
    }
}
