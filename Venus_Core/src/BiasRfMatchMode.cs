namespace Venus_Core
{
    /// <summary>
    /// How the bias RF generator's built-in match tunes, as the operator selects it by name:
    /// Adaptive lets the match tune itself; Preset drives it to the preset positions.
    /// </summary>
    public enum BiasRfMatchMode
    {
        Preset,
        Adaptive,
        ByValue,
        Hold
    }
}
