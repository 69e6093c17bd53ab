// Stand-in for the maker's framework: MECF.Framework.RT.EquipmentLibrary.HardwareUnits.TMs.VentStatus, a transfer module's vent state.
namespace MECF.Framework.RT.EquipmentLibrary.HardwareUnits.TMs
{
    public enum VentStatus
    {
        Unknown = 0,
        Venting,
        Vented,
    }
}
