using Venus_Core.Attributes;

namespace Venus_Core
{
    public class ESCHV8InchUnit : ProcessUnitBase
    {
        //the pressure need setted for the aircooling system
        [CustomName("BacksideInnerHelium(Torr)")]
        public int BacksideHelium { get; set; }
        [CustomName("BacksideOuterHelium(Torr)")]
        public int BacksideOutHelium { get; set; }
        //for the leak check step
        [CustomName("InnerHeCheckDelayTime(ms)")]
        public int CheckDelay { get; set; }
        [CustomName("OuterHeCheckDelayTime(ms)")]
        public int OutCheckDelay { get; set; }
        /// <summary>
        /// No unit is given for these flow limits, unlike the pressures and delays.
        /// </summary>
        public float MinHeFlow { get; set; }
        public float MaxHeFlow { get; set; }
        public float MinOutHeFlow { get; set; }
        public float MaxOutHeFlow { get; set; }
        //for the esc clamp voltage
        public int ESCClampValtage { get; set; }

        /// <summary>
        /// UnitName is serialized with the settings, so renaming this default changes stored
        /// recipes.
        /// </summary>
        public string UnitName { get; set; } = "ESCHV8InchUnit";
    }
}
