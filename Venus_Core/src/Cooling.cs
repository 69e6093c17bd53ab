namespace Venus_Core
{
    public enum CoolingRobotAction
    {
        Place,
        Pick,
    }

    /// <summary>
    /// Init is the zero value, so a new status starts at Init.
    /// </summary>
    public enum CoolingStatu
    {
        Init,
        WaitCooling,
        Cooling,
        Paused,
        End,
        // Appended for the load locks: a slot not waiting to cool.
        NotWait,
    }
}
