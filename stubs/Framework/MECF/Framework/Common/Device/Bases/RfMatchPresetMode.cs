// Stand-in for the maker's framework: MECF.Framework.Common.Device.Bases.RfMatchPresetMode, how a match takes its preset positions.
namespace MECF.Framework.Common.Device.Bases
{
    public enum RfMatchPresetMode
    {
        Unknown,
        Auto,
        Manual,
    }
}
