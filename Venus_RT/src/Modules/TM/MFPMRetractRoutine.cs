/*
 * Pulls the TM robot arm back out of a PM without changing wafer tracking. Start takes the target
 * module, slot and hand from its arguments and loads the extend timeout. It refuses to run if the
 * robot is not homed, the module is not an installed PM, or the PM slit door is closed. Monitor
 * then runs one retract step and ends.
 */
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Fsm;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using Torrozo.Sorter.Common;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.Schedulers;
using MECF.Framework.Common.SubstrateTrackings;
using Venus_Core;
using Venus_RT.Devices;
using Venus_RT.Modules.PMs;

namespace Venus_RT.Modules.TM
{
    class MFPMRetractRoutine : ModuleRoutineBase, IRoutine
    {
        enum RetractStep
        {
            ArmRetract,
            End
        }

        private readonly JetTM _JetTM;
        private readonly ITransferRobot _robot;

        private ModuleName _targetModule;
        private PMEntity _pmModule;
        private int _targetSlot;
        private Hand _hand;

        /// <summary>
        /// Default only; Start replaces it with this module's ExtendTimeout config value times
        /// 1000.
        /// </summary>
        private int _extendingTimeout = 120000;

        public MFPMRetractRoutine(JetTM tm, ITransferRobot robot)
            : base(ModuleName.TM)
        {
            _JetTM = tm;
            _robot = robot;

            Name = "Retract from PM";
        }

        public RState Start(params object[] objs)
        {
            if (!_robot.IsHomed)
            {
                LOG.Write(eEvent.ERR_TRANSFER, Module, "TM Robot is not homed, please home it first");
                return RState.Failed;
            }

            // Arguments must be a ModuleName, an int slot and a Hand, in that order; any other
            // type makes the cast throw.
            _targetModule = (ModuleName)objs[0];
            _targetSlot = (int)objs[1];
            _hand = (Hand)objs[2];

            if (ModuleHelper.IsPm(_targetModule) && ModuleHelper.IsInstalled(_targetModule))
            {
                _pmModule = Singleton<RouteManager>.Instance.GetPM(_targetModule);
            }
            else
            {
                LOG.Write(eEvent.ERR_TRANSFER, Module, $"Invalid target module : {_targetModule} for retract action");

                return RState.Failed;
            }

            // Checked before Reset, so a closed door fails without starting the runner.
            if (_pmModule.IsSlitDoorClose)
            {
                LOG.Write(eEvent.ERR_TRANSFER, Module, $"{_targetModule} slit door closed, can not retract robot arm");
                return RState.Failed;
            }

            Reset();
            _extendingTimeout = SC.GetValue<int>($"{Module}.ExtendTimeout") * 1000;
            return Runner.Start(Module, $"Retract from {_targetModule}");
        }

        public RState Monitor()
        {
            Runner.Run(RetractStep.ArmRetract, ArmRetract, WaitRobotExtendDone, _extendingTimeout)
                  .End(RetractStep.End, NullFun, _delay_50ms);

            return Runner.Status;
        }

        private bool ArmRetract()
        {
            // The retract type follows tracking: if the PM slot already holds a wafer, a pick
            // retract is used, otherwise a place retract.
            if (WaferManager.Instance.CheckHasWafer(_targetModule, _targetSlot))
            {
                return _robot.PickRetract(_targetModule, _targetSlot, _hand);
            }
            else
            {
                return _robot.PlaceRetract(_targetModule, _targetSlot, _hand);
            }
        }

        /// <summary>
        /// Polls the retract despite the name: Running waits, Idle ends the step, and any other
        /// status stops the runner.
        /// </summary>
        private bool WaitRobotExtendDone()
        {
            RState state = _robot.Status;
            if (state == RState.Running)
            {
                return false;
            }
            else if (state == RState.Idle)
            {
                return true;
            }
            else //Abort or Failed
            {
                Runner.Stop($"TM Robot Arm Retract failed, {state}");
                return true;
            }
        }

        public void Abort()
        {

        }
    }
}
