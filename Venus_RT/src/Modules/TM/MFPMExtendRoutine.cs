/*
 * Extends the TM robot arm into a process module slot in pick posture, as a sequence of steps the
 * runner polls, without moving any wafer in the tracking records. Start checks that the robot is
 * homed and that the target is an installed PM whose slit door is not closed. It also checks that
 * the chosen hand is empty and, if the slot holds a wafer, that the PM's lift pins are not down.
 * It then resets and starts the runner. Monitor is then called repeatedly to drive the extend step
 * and the end step, reading the target fields that Start stored.
 */
using Torrozo.Core.RT.Routine;    
using Venus_RT.Devices;
using Venus_Core;
using MECF.Framework.Common.Equipment;
using Torrozo.Sorter.Common;
using Torrozo.Core.RT.Log;
using Torrozo.Core.Util;
using MECF.Framework.Common.SubstrateTrackings;

using Torrozo.Core.RT.SCCore;
using Venus_RT;
using Venus_RT.Modules.PMs;

namespace Venus_RT.Modules.TM
{
    class MFPMExtendRoutine : ModuleRoutineBase, IRoutine
    {
        private readonly JetTM _JetTM;
        private readonly ITransferRobot _robot;
        /// <summary>
        /// In milliseconds; Start replaces it with the TM.ExtendTimeout setting in seconds times
        /// 1000, so a setting of 120 gives 120000.
        /// </summary>
        private int _extendingTimeout = 120000;

        ModuleName _targetModule;
        PMEntity _pmModule;
        private int _targetSlot;
        private Hand _hand;

        public MFPMExtendRoutine(JetTM tm, ITransferRobot robot)
            : base(ModuleName.RT)
        {
            _JetTM = tm;
            _robot = robot;
            Name = "Extend to PM";
        }

        public RState Start(params object[] objs)
        {
            if (!_robot.IsHomed)
            {
                LOG.Write(eEvent.ERR_ROUTINE, Module, "TM Robot is not homed, please home it first");
                return RState.Failed;
            }

            // objs is positional: module, slot index, hand; fewer items throw
            // IndexOutOfRangeException and wrong boxed types throw InvalidCastException.
            _targetModule = (ModuleName)objs[0];
            _targetSlot = (int)objs[1];
            _hand = (Hand)objs[2];

            if (ModuleHelper.IsPm(_targetModule) && ModuleHelper.IsInstalled(_targetModule))
            {
                // _pmModule is assigned only here, and the lift-pin check further down reads it.
                _pmModule = Singleton<RouteManager>.Instance.GetPM(_targetModule);

                if (_pmModule.IsSlitDoorClose)
                {
                    LOG.Write(eEvent.ERR_ROUTINE, Module, string.Format("{0} slit door closed, can not extend robot arm", _targetModule));
                    return RState.Failed;
                }
            }
            else
            {
                LOG.Write(eEvent.ERR_ROUTINE, Module, string.Format("Invalid target module : {0} for extending action", _targetModule));
                return RState.Failed;
            }

            if (Singleton<WaferManager>.Instance.CheckHasWafer(ModuleName.TM, (int)_hand))
            {
                LOG.Write(eEvent.ERR_ROUTINE, Module, string.Format("Cannot pick as TM Robot Arm: {0} already has a wafer", _hand));
                return RState.Failed;
            }

            // A wafer already in the target slot blocks the extend only while the PM reports its
            // lift pins down.
            if (Singleton<WaferManager>.Instance.CheckHasWafer(_targetModule, _targetSlot))
            {
                // If robot arm has wafer, double arm pick error
                if (Singleton<WaferManager>.Instance.CheckHasWafer(ModuleName.TM, (int)_hand))
                {
                    LOG.Write(eEvent.ERR_ROUTINE, Module, string.Format("Both {0} and robot arm {1} have wafers", _targetModule, _hand));
                    return RState.Failed;
                }
                else if (_pmModule.LiftPinIsDown)
                {
                    LOG.Write(eEvent.ERR_ROUTINE, Module, string.Format("{0} has a wafer and Lift Pin is down, can not extend robot arm", _targetModule));
                    return RState.Failed;
                }
            }

            Reset();
            _extendingTimeout = SC.GetValue<int>("TM.ExtendTimeout") * 1000;
            return Runner.Start(Module, string.Format("Extend to {0}", _targetModule));
        }
        enum ExtendStep
        {
            ArmExtend = 0,
            End = 1,
        }

        public RState Monitor()
        {
            // ArmExtend issues the command once, then WaitRobotExtendDone is polled until it
            // returns true or 600000 ms pass.
            Runner
                .Run(ExtendStep.ArmExtend, ArmExtend, WaitRobotExtendDone, 600000)
                .End(ExtendStep.End, NullFun, _delay_50ms);

            return Runner.Status;
        }
    
        private bool ArmExtend()
        {
            Singleton<WaferManager>.Instance.CheckHasWafer(_targetModule, _targetSlot);
            // Only the extend motion is commanded here; no wafer transfer is recorded.
            return _robot.PickExtend(_targetModule, _targetSlot, _hand);
        }

        /// <summary>
        /// False while the robot is Running keeps the step polling; Finished completes it; any
        /// other status stops the runner with that status and returns true so polling ends.
        /// </summary>
        private bool WaitRobotExtendDone()
        {
            if (_robot.Status == RState.Running) return false;
            if (_robot.Status == RState.Finished) return true;

            Runner.Stop(string.Format("TM Robot Arm Extend failed, {0}", _robot.Status));
            return true;
        }

        /// <summary>
        /// Abort sends no command to the robot.
        /// </summary>
        public void Abort()
        {

        }
    }
}
