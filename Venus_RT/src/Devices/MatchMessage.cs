/*
 * Enums for match link type, auto-matching mode and read/write direction.
 */
namespace Venus_RT.Devices
{
    using Torrozo.Core.Common.DeviceData;

    public enum MatchCommunicationType { RS232, Ethernet }
    public enum MatchingAutoMode { Hold, Preset, Adaptive }


    public enum Mode { Read, Write }
}
