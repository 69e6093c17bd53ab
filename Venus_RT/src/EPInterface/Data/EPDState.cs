namespace EPInterface.Data
{
    /// <summary>
    /// Sampling state of a detection channel, as the service reports it.
    /// </summary>
    public enum EPDState
    {
        UnSampling,
        Sampling,
    }
}
