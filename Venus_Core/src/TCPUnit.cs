namespace Venus_Core
{
    /// <summary>
    /// Source RF power and match settings for one step.
    /// </summary>
    public class TCPUnit : ProcessUnitBase
    {
        /// <summary>
        /// Declared first: Recipe.Load reads the unit's name from the first property of its JSON.
        /// </summary>
        public string UnitName { get; set; } = "TCPUnit";
        public int RFPower { get; set; }
        /// <summary>
        /// 0 disables the reflected power limit.
        /// </summary>
        public int MaxReflectedPower { get; set; }
        public MatchWorkMode MatchWorkMode { get; set; }
        /// <summary>
        /// Match capacitor positions; 0 uses AutoC1/AutoC2, the averages learned when an earlier
        /// run of this unit ended.
        /// </summary>
        public int C1 { get; set; }
        public int C2 { get; set; }
        public int AutoC1 { get; set; }
        public int AutoC2 { get; set; }
        public int RFPowerWarningRange { get; set; }
        public int RFPowerAlarmRange { get; set; }
        public ToleranceMode ToleranceMode { get; set; }
        /// <summary>
        /// Milliseconds before tolerance checking begins.
        /// </summary>
        public int ToleranceDelayTime { get; set; }
    }
}
