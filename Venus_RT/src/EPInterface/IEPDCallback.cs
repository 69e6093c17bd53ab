namespace EPInterface
{
    /// <summary>
    /// What the endpoint-detection service calls back on a registered client.
    /// </summary>
    public interface IEPDCallback
    {
        void OnNotify(int channel, Data.EPDEventType EventType, string message);
        void OnTrigger(int channel, string name, long ticket);
    }
}
