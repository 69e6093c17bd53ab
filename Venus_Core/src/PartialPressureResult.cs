/*
 * Holds the result of one partial-pressure leak check as data-contract objects marked
 * Serializable: start and end times, gas name, flow time and a list of Value points. Result starts
 * as "Fail" and ValuePairs as an empty list, so a new object reads as failed with no points until
 * it is filled in.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Venus_Core
{
    /// <summary>
    /// 分压法检漏结果
    /// </summary>
    [Serializable]
    [DataContract]
    public class PartialPressureResult
    {

        /// <summary>
        /// 开始时间
        /// </summary>
        [DataMember]
        public string StartTime { get; set; }

        /// <summary>
        /// 结束时间
        /// </summary>
        [DataMember]
        public string EndTime { get; set; }

        /// <summary>
        /// 完成分压检漏的时间
        /// </summary>
        [DataMember]
        public int FlowTime { get; set; }

        /// <summary>
        /// 气体名称
        /// </summary>
        [DataMember]
        public string GasName { get; set; }

        /// <summary>
        /// 压力点
        /// </summary>
        [DataMember]
        public List<Value> ValuePairs { get; set; } = new List<Value>();

        /// <summary>
        /// 检漏结果
        /// </summary>
        [DataMember]
        public string Result { get; set; } = "Fail";
    }

    /// <summary>
    /// One entry of PartialPressureResult.ValuePairs. Flow is kept as text while Pressure is a
    /// double.
    /// </summary>
    [Serializable]
    [DataContract]
    public class Value
    {
        [DataMember]
        public string Flow { get; set; }
        [DataMember]
        public double Pressure { get; set; }
    }
}
