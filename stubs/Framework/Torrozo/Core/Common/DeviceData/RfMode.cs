// Stand-in for the maker's framework: Torrozo.Core.Common.DeviceData.RfMode, the output mode of an RF generator.
namespace Torrozo.Core.Common.DeviceData
{
    /// <summary>Continuous or pulsed RF output.</summary>
    public enum RfMode
    {
        ContinuousWaveMode,
        PulsingMode,
    }
}
