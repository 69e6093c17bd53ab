// Stand-in for the maker's framework: Torrozo.Core.Common.DeviceState, a device's overall state.
namespace Torrozo.Core.Common
{
    public enum DeviceState
    {
        Unknown = 0,
        Idle,
        Busy,
        Error,
    }
}
