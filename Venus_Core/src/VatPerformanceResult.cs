/*
 * Data contract for one VAT performance run, serialized under its property names. Result starts as
 * "Fail" and ValuePairs as an empty list, so a run that is never filled in still reads as failed.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Venus_Core
{
    [DataContract]
    public class VATPerformanceResult
    {
        [DataMember(Name = "StartTime")]
        public string StartTime { get; set; }

        [DataMember(Name = "EndTime")]
        public string EndTime { get; set; }

        [DataMember(Name = "FlowTime")]
        public int FlowTime { get; set; }

        [DataMember(Name = "GasName")]
        public string GasName { get; set; }

        [DataMember(Name = "ValuePairs")]
        public List<double> ValuePairs { get; set; } = new List<double>();

        [DataMember(Name = "Result")]
        public string Result { get; set; } = "Fail";
    }
}
