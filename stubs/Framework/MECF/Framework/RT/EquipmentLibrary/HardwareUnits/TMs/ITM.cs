// Stand-in for the maker's framework: MECF.Framework.RT.EquipmentLibrary.HardwareUnits.TMs.ITM, the mark of a transfer-module device.
namespace MECF.Framework.RT.EquipmentLibrary.HardwareUnits.TMs
{
    /// <summary>The project's TM devices implement it; nothing is called through it.</summary>
    public interface ITM
    {
    }
}
