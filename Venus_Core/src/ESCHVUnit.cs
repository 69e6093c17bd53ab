namespace Venus_Core
{
    /// <summary>
    /// ESC clamp voltage and backside helium for one step.
    /// </summary>
    public class ESCHVUnit : ProcessUnitBase
    {
        /// <summary>
        /// Declared first: Recipe.Load reads the unit's name from the first property of its JSON.
        /// </summary>
        public string UnitName { get; set; } = "ESCHVUnit";
        /// <summary>
        /// Backside helium pressure setpoint.
        /// </summary>
        public int BacksideHelium { get; set; }
        /// <summary>
        /// Milliseconds from step start during which an out-of-range helium flow is ignored.
        /// </summary>
        public int CheckDelay { get; set; }
        public float MinHeFlow { get; set; }
        public float MaxHeFlow { get; set; }
        /// <summary>
        /// 0 or less switches the ESC high voltage off.
        /// </summary>
        public int ESCClampValtage { get; set; }
    }
}
