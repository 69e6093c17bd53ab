// Stand-in for the maker's framework: MECF.Framework.Common.Jobs.EnumControlJobState, the state of a control job (a lot of a load port).
namespace MECF.Framework.Common.Jobs
{
    /// <summary>
    /// Five states; the other names are the callers' other words for them. A job is CREATED
    /// (waiting for its start), SELECTED once started and while it runs (also when it runs again
    /// for a further cycle), PAUSED, COMPLETE, or Delete while it is being removed.
    /// </summary>
    public enum EnumControlJobState
    {
        CREATED = 0,
        WaitingForStart = CREATED,
        Posted = CREATED,

        SELECTED = 1,
        Selected = SELECTED,
        Executing = SELECTED,
        Processing = SELECTED,
        PROCESS = SELECTED,

        PAUSED = 2,
        Paused = PAUSED,

        COMPLETE = 3,
        Complete = COMPLETE,
        Completed = COMPLETE,

        Delete = 4,
    }
}
