namespace Venus_Core
{
    /// <summary>
    /// RF box capacitor position for one step.
    /// </summary>
    public class RFBoxUnit : ProcessUnitBase
    {
        /// <summary>
        /// Declared first: Recipe.Load reads the unit's name from the first property of its JSON.
        /// </summary>
        public string UnitName { get; set; } = "RFBoxUnit";
        /// <summary>
        /// RF box C1 capacitor position.
        /// </summary>
        public int RFC { get; set; }
    }
}
