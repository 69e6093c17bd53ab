namespace Venus_Core
{
    /// <summary>
    /// High temperature heater position and setpoints for one step.
    /// </summary>
    public class HeaterUnit : ProcessUnitBase
    {
        /// <summary>
        /// Declared first: Recipe.Load reads the unit's name from the first property of its JSON.
        /// </summary>
        public string UnitName { get; set; } = "HeaterUnit";
        /// <summary>
        /// Heater position; converted by name to HighTemperatureHeaterPosition.
        /// </summary>
        public Suspect SuspectPosition { get; set; }
        /// <summary>
        /// Temperature and ratio setpoints; 0 keeps the heater's current setting.
        /// </summary>
        public int HeaterTemp { get; set; }
        public int HeaterRatio { get; set; }
        public int HeaterTempWarningRange { get; set; }
        public int HeaterTempAlarmRange { get; set; }
        public ToleranceMode ToleranceMode { get; set; }
        /// <summary>
        /// Milliseconds before tolerance checking begins.
        /// </summary>
        public int ToleranceDelayTime { get; set; }
    }
}
