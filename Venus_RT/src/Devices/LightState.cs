namespace Venus_RT.Devices
{
    /// <summary>
    /// light tower 灯的状态,
    /// red blue green  yellow
    /// </summary>
    public enum LightState
    {
        /// <summary>
        /// Off is 0, the default state.
        /// </summary>
        Off,
        On,
        Blink
    }
}
