namespace Venus_Core
{
    /// <summary>
    /// Flows in sccm of the eight MFCs for one step, optionally ramped.
    /// </summary>
    public class GasControlUnit : ProcessUnitBase
    {
        /// <summary>
        /// Declared first: Recipe.Load reads the unit's name from the first property of its JSON.
        /// </summary>
        public string UnitName { get; set; } = "GasControlUnit";
        /// <summary>
        /// With the ramp on, each flow moves from GasN to GasNTarget over the step time.
        /// </summary>
        public bool EnableRamp { get; set; }
        public float Gas1 { get; set; }
        public float Gas1Target { get; set; }
        public int Gas1WarningRange { get; set; }
        public int Gas1AlarmRange { get; set; }
        public float Gas2 { get; set; }
        public float Gas2Target { get; set; }
        public int Gas2WarningRange { get; set; }
        public int Gas2AlarmRange { get; set; }
        public float Gas3 { get; set; }
        public float Gas3Target { get; set; }
        public int Gas3WarningRange { get; set; }
        public int Gas3AlarmRange { get; set; }
        public float Gas4 { get; set; }
        public float Gas4Target { get; set; }
        public int Gas4WarningRange { get; set; }
        public int Gas4AlarmRange { get; set; }
        public float Gas5 { get; set; }
        public float Gas5Target { get; set; }
        public int Gas5WarningRange { get; set; }
        public int Gas5AlarmRange { get; set; }
        public float Gas6 { get; set; }
        public float Gas6Target { get; set; }
        public int Gas6WarningRange { get; set; }
        public int Gas6AlarmRange { get; set; }
        public float Gas7 { get; set; }
        public float Gas7Target { get; set; }
        public int Gas7WarningRange { get; set; }
        public int Gas7AlarmRange { get; set; }
        public float Gas8 { get; set; }
        public float Gas8Target { get; set; }
        public int Gas8WarningRange { get; set; }
        public int Gas8AlarmRange { get; set; }
        public ToleranceMode ToleranceMode { get; set; }
        /// <summary>
        /// Milliseconds before tolerance checking begins.
        /// </summary>
        public int ToleranceDelayTime { get; set; }
    }
}
