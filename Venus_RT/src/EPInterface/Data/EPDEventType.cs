namespace EPInterface.Data
{
    /// <summary>
    /// Kind of a notification the service sends to its callback clients.
    /// </summary>
    public enum EPDEventType
    {
        Info,
        Warning,
        Error,
    }
}
