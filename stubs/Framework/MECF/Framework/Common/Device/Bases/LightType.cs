// Stand-in for the maker's framework: MECF.Framework.Common.Device.Bases.LightType, the lights of a signal tower.
namespace MECF.Framework.Common.Device.Bases
{
    public enum LightType
    {
        RED,
        YELLOW,
        GREEN,
        WHITE,
        BLUE,
        BUZZER1,
        BUZZER2,
    }
}
