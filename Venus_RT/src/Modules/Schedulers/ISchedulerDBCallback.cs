/*
 * Two notifications, lot created and lot finished, each receiving the control job.
 */
using MECF.Framework.Common.Jobs;

namespace Venus_RT.Modules.Schedulers
{
    public interface ISchedulerDBCallback
    {
        void LotCreated(ControlJobInfo cj);

        void LotFinished(ControlJobInfo cj);
    }
}
