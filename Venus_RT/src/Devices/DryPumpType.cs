namespace Venus_RT.Devices
{
    /// <summary>
    /// How a dry pump is driven, as "&lt;Module&gt;.DryPump.CommunicationType" holds it: 1 is digital I/O, the only
    /// kind for which a pump device is added.
    /// </summary>
    public enum DryPumpType
    {
        DigitalIo = 1,
    }
}
