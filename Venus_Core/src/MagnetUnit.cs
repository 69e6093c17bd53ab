namespace Venus_Core
{
    /// <summary>
    /// Magnet intensity, field ratio and waveform for one step.
    /// </summary>
    public class MagnetUnit : ProcessUnitBase
    {
        /// <summary>
        /// Declared first: Recipe.Load reads the unit's name from the first property of its JSON.
        /// </summary>
        public string UnitName { get; set; } = "Magnet";
        public int MagnetIntensity { get; set; }
        public float FieldRatio { get; set; }
        public int MagnetWaveform { get; set; }
        public ToleranceMode ToleranceMode { get; set; }
    }
}
