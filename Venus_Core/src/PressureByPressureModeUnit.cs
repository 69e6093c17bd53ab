namespace Venus_Core
{
    /// <summary>
    /// Chamber pressure or valve position for one step, optionally ramped.
    /// </summary>
    public class PressureByPressureModeUnit : ProcessUnitBase
    {
        /// <summary>
        /// Declared first: Recipe.Load reads the unit's name from the first property of its JSON.
        /// </summary>
        public string UnitName { get; set; } = "PressureModeUnit";
        /// <summary>
        /// Selects whether StartValue is a chamber pressure or a pendulum valve position.
        /// </summary>
        public PressureUnitMode PressureUnitMode { get; set; }
        public int StartValue { get; set; }
        /// <summary>
        /// With the ramp on, the setpoint moves from StartValue to TargetValue over the step time.
        /// </summary>
        public bool EnableRamp { get; set; }
        public int TargetValue { get; set; }
        public int StartValueWarningRange { get; set; }
        public int StartValueAlarmRange { get; set; }
        public ToleranceMode ToleranceMode { get; set; }
        /// <summary>
        /// Milliseconds before tolerance checking begins.
        /// </summary>
        public int ToleranceDelayTime { get; set; }
    }
}
