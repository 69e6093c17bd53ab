// Stand-in for the EPD unit's client library (EPD.Data): the unit's run status, sent with SetRunStatus.
namespace EPD.Data
{
    public enum EPDRunMode : ushort
    {
        TriggerAndMeasurement = 1,
    }
}
