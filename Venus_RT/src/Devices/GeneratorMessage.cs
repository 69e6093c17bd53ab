/*
 * Enums for a generator's control source and its power status.
 */
namespace Venus_RT.Devices
{
    public enum GeneratorControlMode { Manual, Analog, RS232 }
    /// <summary>
    /// OFF is pinned to 1, so ON is 2, ERROR is 3, and Unknown stays at the default of 0.
    /// </summary>
    public enum GeneratorStatus { Unknown, OFF = 1, ON, ERROR }
}
