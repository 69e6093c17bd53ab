namespace Venus_RT.Devices
{
    /// <summary>
    /// Dry pump maker, as "&lt;Module&gt;.DryPump.MFG" holds it: 1 selects SkyPump, 2 EdwardsPump.
    /// </summary>
    public enum PumpMfgType
    {
        Sky = 1,
        Edwards = 2,
    }
}
