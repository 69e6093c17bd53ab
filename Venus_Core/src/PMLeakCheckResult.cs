using System.Runtime.Serialization;

namespace Venus_Core
{
    /// <summary>
    /// PM的整体检漏 结果
    /// </summary>
    [DataContract]
    public class PMLeakCheckResult
    {
        /// <summary>
        /// PM名
        /// </summary>
        [DataMember]
        public string ModuleName { get; set; }

        /// <summary>
        /// 开始检漏的时间
        /// </summary>
        [DataMember]
        public string CheckDate { get; set; }

        /// <summary>
        /// 初始压力
        /// </summary>
        [DataMember]
        public double BasePressure { get; set; }

        /// <summary>
        /// 开始检漏压力
        /// </summary>
        [DataMember]
        public double StartPressure { get; set; }

        /// <summary>
        /// 结束检漏压力
        /// </summary>
        [DataMember]
        public double EndPressure { get; set; }

        /// <summary>
        /// 检漏时间
        /// </summary>
        [DataMember]
        public int LeakCheckTime { get; set; }

        /// <summary>
        /// 漏率
        /// </summary>
        [DataMember]
        public double LeakRate { get; set; }

        /// <summary>
        /// 检漏模式
        /// </summary>
        [DataMember]
        public string CheckMode { get; set; }

        /// <summary>
        /// 检漏气路
        /// </summary>
        [DataMember]
        public string GasLines { get; set; }

        /// <summary>
        /// 检漏结果
        /// </summary>
        [DataMember]
        public string Result { get; set; }

    }
}
