/*
 * Pairs a float setpoint with a double calculated value. DataMember marks both properties for
 * data-contract serialization, and Serializable also allows runtime serialization of its fields.
 */
using System.Runtime.Serialization;

namespace Venus_Core
{
    [DataContract]
    [System.Serializable]
    public class MFCCalibrationData
    {
        /// <summary>
        /// 设置值
        /// </summary>
        [DataMember]
        public float Setpoint { get; set; }

        [DataMember]
        public double CalculateValue { get; set; }

        public MFCCalibrationData(float setpoint, double calculateValue)
        {
            Setpoint = setpoint;
            CalculateValue = calculateValue;
        }
    }
}
