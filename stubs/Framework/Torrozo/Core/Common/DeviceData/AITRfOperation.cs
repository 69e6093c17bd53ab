// Stand-in for the maker's framework: Torrozo.Core.Common.DeviceData.AITRfOperation, the operation names RF generators and matches subscribe.
namespace Torrozo.Core.Common.DeviceData
{
    /// <summary>
    /// Each member's name is the last part of an operation "&lt;Module&gt;.&lt;Device&gt;.&lt;member&gt;"
    /// that a generator or match subscribes, e.g. "PMA.Rf.SetPowerOnOff".
    /// </summary>
    public enum AITRfOperation
    {
        SetPowerOnOff,
        SetPower,
        SetContinuousPower,
        SetCalibration,
        RfOn,
        SetMatchPosition,
        SetMatchPositionC1,
        SetMatchPositionC2,
        SetMatchMode,
        SET_MATCH_POSITION_C1,
        SET_MATCH_POSITION_C2,
        SET_MATCH_POSITION_C1C2,
        SET_MATCH_MODE,
        MatchC1,
        MatchC2,
        MatchStopAuto,
        MatchPosition,
        MatchMode,
        MatchTune,
        SetMode,
        SetC1,
        SetC2,
        SetPostion,
        SetManual,
    }
}
