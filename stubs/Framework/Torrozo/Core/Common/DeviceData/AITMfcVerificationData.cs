// Stand-in for the maker's framework: Torrozo.Core.Common.DeviceData.AITMfcVerificationData, data a device publishes through DATA.
using System.Runtime.Serialization;

namespace Torrozo.Core.Common.DeviceData
{
    /// <summary>One point of an MFC flow verification.</summary>
    [DataContract]
    public class AITMfcVerificationData
    {
        [DataMember] public float SetPoint { get; set; }
        [DataMember] public float ActualFlow { get; set; }
        [DataMember] public bool IsFinished { get; set; }
        [DataMember] public double ElapsedSeconds { get; set; }
        [DataMember] public double Deviation { get; set; }
        [DataMember] public bool DeviationPass { get; set; }
        [DataMember] public int Result { get; set; }
    }
}
