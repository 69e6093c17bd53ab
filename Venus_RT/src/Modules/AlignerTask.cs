/*
 * Moves one wafer through an align step. WaferArrived stores the wafer, picks the destination load
 * lock from the wafer's in/out path and sets WaitAlign. Each Run then waits until the EFEM robot
 * scheduler is available. At that point it posts Align toward the chosen load lock. On a later
 * available pass it marks the wafer aligned and returns to Idle. The Aligning step reads _wafer,
 * which WaferArrived sets together with WaitAlign.
 */
using Venus_RT.Scheduler;
using Venus_Core;
using MECF.Framework.Common.Equipment;
using Torrozo.Core.Util;

namespace Venus_RT.Modules
{
    public class AlignerTask : ModuleTask
    {
        private WaferTask _wafer;
        /// <summary>
        /// Starts as LLA and is replaced on each arrival; a path value outside the four handled
        /// cases keeps the previous choice.
        /// </summary>
        public ModuleName _destLL = ModuleName.LLA;
        public AlignerTask(ModuleName aligner) : base(aligner)
        {

        }

        public override RState Run()
        {
            // The robot scheduler is looked up on every pass; when it is missing or busy the
            // status is left unchanged, so the same step is retried on the next call.
            var efem = TransferModule.Instance.GetScheduler(ModuleName.EFEMRobot) as SchedulerEfemRobot;
            if (efem == null || !efem.IsAvailable)
            {
                return RState.Running;
            }

            switch (Status)
            {
                case ModuleStatus.WaitAlign:
                    {
                        efem.Align(_destLL);
                        Status = ModuleStatus.Aligning;
                    }
                    break;
                case ModuleStatus.Aligning:
                    {
                        // Reaching here means Align was posted and the robot is available again,
                        // which is taken as the align having finished.
                        _wafer.IsAligned = true;
                        Status = ModuleStatus.Idle;
                    }
                    break;
            }

            return RState.Running;
        }

        public override void WaferArrived(WaferTask wafer, int slot)
        {
            _wafer = wafer;

            // Inner paths map to LLA and Outter paths to LLB, whether the path is IN or Out.
            switch (_wafer.llInOutPath)
            {
                case MECF.Framework.Common.Jobs.SequenceLLInOutPath.INAndInner:
                    _destLL = ModuleName.LLA;
                    break;
                case MECF.Framework.Common.Jobs.SequenceLLInOutPath.INAndOutter:
                    _destLL = ModuleName.LLB;
                    break;
                case MECF.Framework.Common.Jobs.SequenceLLInOutPath.OutAndInner:
                    _destLL = ModuleName.LLA;
                    break;
                case MECF.Framework.Common.Jobs.SequenceLLInOutPath.OutAndOutter:
                    _destLL = ModuleName.LLB;
                    break;
            }

            Status = ModuleStatus.WaitAlign;
        }

        public override void WaferLeaved(WaferTask wafer, int slot)
        {
            _wafer = null;
        }
    }
}
