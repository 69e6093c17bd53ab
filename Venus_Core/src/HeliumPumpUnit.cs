/*
 * Process unit carrying a helium pump on/off flag and its unit name.
 */
namespace Venus_Core
{
    public class HeliumPumpUnit : ProcessUnitBase
    {
        public bool HeliumPumpState { get; set; }
        public string UnitName { get; set; } = "HeliumPumpUnit";
    }
}
