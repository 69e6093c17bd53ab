// Stand-in for the maker's framework: MECF.Framework.Common.Device.Bases.EnumRfPowerWorkMode, continuous or pulsed output, as an RF generator's status reports it.
namespace MECF.Framework.Common.Device.Bases
{
    /// <summary>The number is the digit the generator reports.</summary>
    public enum EnumRfPowerWorkMode
    {
        ContinuousWaveMode = 0,
        PulsingMode = 1,
    }
}
