// Stand-in for the maker's framework: Torrozo.Core.Common.DeviceData.CylinderState.
namespace Torrozo.Core.Common.DeviceData
{
    /// <summary>
    /// State of a two-position cylinder (also the int a cylinder reports as its setpoint).
    /// Extend (or Advance) and Retract name the same two positions as Open and Close.
    /// </summary>
    public enum CylinderState
    {
        Open = 0,
        Close = 1,
        Unknown = 2,
        Error = 3,
        Extend = Open,
        Advance = Open,
        Retract = Close,
    }
}
