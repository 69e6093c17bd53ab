namespace Venus_Core
{
    /// <summary>
    /// Bias RF power, match and pulse settings for one step.
    /// </summary>
    public class BiasUnit : ProcessUnitBase
    {
        /// <summary>
        /// Declared first: Recipe.Load reads the unit's name from the first property of its JSON.
        /// </summary>
        public string UnitName { get; set; } = "BiasUnit";
        public int BiasRFPower { get; set; }
        /// <summary>
        /// 0 disables the reflected power limit.
        /// </summary>
        public int BiasMaxReflectedPower { get; set; }
        public MatchWorkMode BiasMatchWorkMode { get; set; }
        /// <summary>
        /// Bias match capacitor positions; 0 uses AutoBiasC1/AutoBiasC2, the averages learned
        /// when an earlier run of this unit ended.
        /// </summary>
        public int BiasC1 { get; set; }
        public int BiasC2 { get; set; }
        public int AutoBiasC1 { get; set; }
        public int AutoBiasC2 { get; set; }
        public GeneratorMode BiasGeneratorMode { get; set; }
        /// <summary>
        /// Pulse settings, used only in Pulsing mode.
        /// </summary>
        public int PulseRateFreq { get; set; }
        public int PulseDutyCycle { get; set; }
        /// <summary>
        /// With the ramp on, the power steps from BiasRFPower towards TargetBiasRFPower across
        /// the passes of a loop.
        /// </summary>
        public bool EnableRamp { get; set; }
        public TargetMode TargetMode { get; set; }
        public int TargetBiasRFPower { get; set; }
        public int RFPowerWarningRange { get; set; }
        public int RFPowerAlarmRange { get; set; }
        public ToleranceMode ToleranceMode { get; set; }
        /// <summary>
        /// Milliseconds before tolerance checking begins.
        /// </summary>
        public int ToleranceDelayTime { get; set; }
    }
}
