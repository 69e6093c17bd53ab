// Stand-in for the maker's framework: MECF.Framework.Common.Jobs.EnumProcessJobState, the state of a process job (the wafers of one sequence).
namespace MECF.Framework.Common.Jobs
{
    /// <summary>
    /// Six states; the other names are the callers' other words for them. A process job is
    /// CREATED (waiting to be activated), Processing once its wafers are bound to it, STOPPING
    /// or STOPPED when stopped, ABORTED when aborted, and Complete when its wafers are back.
    /// </summary>
    public enum EnumProcessJobState
    {
        CREATED = 0,
        Created = CREATED,
        WAITTING = CREATED,
        WAIT_PROCESS = CREATED,

        Processing = 1,
        PROCESSING = Processing,
        Process = Processing,

        STOPPING = 2,

        Complete = 3,
        PROCESSCOMPLETE = Complete,
        PROCESS_COMPLETED = Complete,

        ABORTED = 4,
        Aborted = ABORTED,

        STOPPED = 5,
    }
}
