// Stand-in for the maker's framework: MECF.Framework.Common.Device.Bases.TowerLightStatus.
namespace MECF.Framework.Common.Device.Bases
{
    public enum TowerLightStatus
    {
        UNKNOWN,
        OFF,
        ON,
        BLINKING,
    }
}
