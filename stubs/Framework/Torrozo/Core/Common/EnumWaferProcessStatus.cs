// Stand-in for the maker's framework: Torrozo.Core.Common.EnumWaferProcessStatus (PMTask names it so), where a wafer is in its processing.
namespace Torrozo.Core.Common
{
    /// <summary>
    /// Four states; the other names are the callers' other words for them. Idle (0) is a wafer
    /// not yet processed, so a new wafer starts there; a wafer being processed is InProcess; a
    /// wafer processed well is Processed; a wafer whose process was aborted or failed is
    /// AbortedProcess.
    /// </summary>
    public enum EnumWaferProcessStatus
    {
        Idle = 0,
        WaitToProcess = Idle,

        InProcess = 1,
        Inprocess = InProcess,
        Processing = InProcess,
        StartProcess = InProcess,

        Processed = 2,
        PROCESSED = Processed,
        Complete = Processed,
        Completed = Processed,
        FinishedProcess = Processed,
        Success = Processed,

        AbortedProcess = 3,
        Error_Processed = AbortedProcess,
    }
}
