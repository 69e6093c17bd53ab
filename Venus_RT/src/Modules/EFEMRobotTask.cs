/*
 * Task for the EFEM robot with two slots; status is refreshed by the base Run, and batches of
 * moves are handed to the robot's scheduler.
 */
using Torrozo.Core.RT.SCCore;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.Routine;
using MECF.Framework.Common.Schedulers;
using Venus_Core;
using Venus_RT.Scheduler;

namespace Venus_RT.Modules
{
    public class EFEMRobotTask : ModuleTask
    {
        public EFEMRobotTask(ModuleName efemRobot) : base(efemRobot)
        {
            SlotNum = 2;
        }

        public override RState Run()
        {
            return base.Run();
        }

        /// <summary>
        /// post two move items to robot to execute
        /// </summary>
        /// <param name="items">two move items</param>
        public bool PostMoveItems(MoveItem[] items)
        {
            // Moving is set before posting, even if the post returns false; the next base Run
            // overwrites it with Idle or Error from scheduler availability.
            Status = ModuleStatus.Moving;
            return (Scheduler as SchedulerEfemRobot).PostMoveItems(items);
        }
    }
}
