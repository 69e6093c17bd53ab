// Stand-in for the EPD unit's client library (EPD.Data, shipped with the endpoint-detection unit, not part of the
// maker's framework): the commands of the unit's protocol, as EPDSocketClient sends them and reports their replies.
namespace EPD.Data
{
    public enum EPDCommand
    {
        Connect = 1,
        Disconnect,
        HeartBeat,
        SetOperateMode,
        QueryOperateMode,
        SetRunStatus,
        QueryRunStatus,
        QueryState,
        QueryVer,
        QueryCfgList,
        GetRecipesList,
        GetSensorStatus,
        RecipeStart,
        RecipeStop,
        Start,
        Stop,
        Event,
        AsciiEvent,
    }
}
