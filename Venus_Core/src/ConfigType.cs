/*
 * Configuration kinds with plain zero-based values, starting with Other; SIM and Sim are separate
 * members with different values because enum names are case-sensitive.
 */
namespace Venus_Core
{
    public enum ConfigType
    {
        Other,
        Kepler2300,
        Kepler2200,
        VenusSE,
        VenusDE,
        TM2PM1,
        TM4PM3,
        Cohesion4200,
        TenLETM,
        ThreeType,
        VceHs,
        VcePv,
        Jet_8200,
        Cantor,
        CPM,
        Current,
        DPS,
        IO,
        Kepler,
        KeplerSolo,
        Mini_Kepler,
        PM,
        SIM,
        Sim,
    }
}
