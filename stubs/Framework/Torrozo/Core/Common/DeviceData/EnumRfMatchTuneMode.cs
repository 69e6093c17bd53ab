// Stand-in for the maker's framework: Torrozo.Core.Common.DeviceData.EnumRfMatchTuneMode, the tune mode of an RF match.
namespace Torrozo.Core.Common.DeviceData
{
    /// <summary>
    /// Tune mode of a match. The drivers name the same two modes in three spellings (Auto and
    /// Manual, AUTO and MANUAL, Automatic), each compared against the value its own code sets, so
    /// every spelling is its own member.
    /// </summary>
    public enum EnumRfMatchTuneMode
    {
        Manual,
        Auto,
        Automatic,
        MANUAL,
        AUTO,
        UNKNOWN,
    }
}
