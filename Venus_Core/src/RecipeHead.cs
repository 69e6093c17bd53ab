namespace Venus_Core
{
    /// <summary>
    /// The recipe header as stored in the recipe JSON. Temperatures and the base pressure are kept
    /// as text; callers parse them and treat an empty value as not set.
    /// </summary>
    public class RecipeHead
    {
        public string Name { get; set; }
        public RecipeType Type { get; set; }
        public JetChamber ChamberType { get; set; }
        public string CreateTime { get; set; }
        public string EditTime { get; set; }
        public string LastModifiedBy { get; set; }

        public string Temperature { get; set; }
        public string WallTemperature { get; set; }
        public string BasePressure { get; set; }

        /// <summary>
        /// Names of the chuck and dechuck recipes run around a process recipe; empty for none.
        /// </summary>
        public string ChuckRecipe { get; set; }
        public string DechuckRecipe { get; set; }

        /// <summary>
        /// Longest time in seconds that source RF may stay on within one step.
        /// </summary>
        public int RFHoldTime { get; set; }
        /// <summary>
        /// Longest time in seconds that bias RF may stay on within one step; null means no limit.
        /// </summary>
        public int? BiasRFHoldTime { get; set; }
    }
}
