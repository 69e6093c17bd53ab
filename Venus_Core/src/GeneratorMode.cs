/*
 * Two generator modes: CW at 0, the default, and Pulsing at 1.
 */
namespace Venus_Core
{
    public enum GeneratorMode
    {
        CW,
        Pulsing,
    }
}
