namespace Venus_Core
{
    /// <summary>
    /// Kepler2200 has one entry here, while JetChamber keeps the A and B variants apart.
    /// </summary>
    public enum ConfigType
    {
        Other,
        Kepler2300,
        Kepler2200,
        VenusSE,
        VenusDE,
    }
}
