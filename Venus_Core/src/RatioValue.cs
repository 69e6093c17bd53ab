/*
 * Holds an integer range from MinValue to MaxValue with a float Ratio, serializable by data
 * contract; the constructor stores the values without checking their order or range.
 */
using System.Runtime.Serialization;

namespace Venus_Core
{
    [DataContract]
    public class RatioValue
    {
        [DataMember]
        public int MinValue { get; set; }

        [DataMember]
        public int MaxValue { get; set; }

        [DataMember]
        public float Ratio { get; set; }

        public RatioValue(int minValue, int maxValue, float ratio)
        {
            this.MinValue = minValue;
            this.MaxValue = maxValue;
            this.Ratio = ratio;
        }
    }
}
