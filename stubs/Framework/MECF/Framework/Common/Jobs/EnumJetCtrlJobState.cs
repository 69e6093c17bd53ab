// Stand-in for the maker's framework: MECF.Framework.Common.Jobs.EnumJetCtrlJobState, the scheduler's own progress of a control job.
namespace MECF.Framework.Common.Jobs
{
    /// <summary>
    /// The steps a started control job goes through in the scheduler; the other names are the
    /// callers' other words for them. IDLE: not started. Queue: started, waiting to be taken up.
    /// WaitPreCleaning: waiting for the chambers' pre-job clean. JobSeleted: taken up.
    /// WaitToStart (PROCESSING): its process jobs are active and its wafers are dispatched.
    /// PAUSING. WaitPostCleaning: waiting for the post-job clean. ProcessCMP: all its process
    /// jobs are complete. WaitDoneConfirm: complete, waiting to be confirmed.
    /// </summary>
    public enum EnumJetCtrlJobState
    {
        IDLE = 0,
        JOB_NOT_START = IDLE,

        Queue = 1,
        JOB_START = Queue,
        WAIT_SELECTED = Queue,
        Executing = Queue,

        WaitPreCleaning = 2,
        ToBeStart = WaitPreCleaning,

        JobSeleted = 3,
        SELECTED = JobSeleted,
        SELECTING = JobSeleted,

        WaitToStart = 4,
        PROCESSING = WaitToStart,
        Process = WaitToStart,
        EXECUTING = WaitToStart,

        PAUSING = 5,

        WaitPostCleaning = 6,
        ToBeComplete = WaitPostCleaning,

        ProcessCMP = 7,

        WaitDoneConfirm = 8,
    }
}
