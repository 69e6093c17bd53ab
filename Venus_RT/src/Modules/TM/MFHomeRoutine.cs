/*
 * Homes the transfer module after confirming its lid is closed. The robot homes first, then every
 * slit door, then the pump is checked, with half-second settles between these stages. Each action
 * is paired with a readiness poll and a timeout. The robot timeout is read from settings in Start,
 * while the slit door and pump timeouts keep their field values. currentStepNo is public and is
 * set as each stage begins, so callers can see how far homing got. _TMHomeRBFlag is set on each
 * start and lets the pump stage pass at once.
 */
using Torrozo.Core.RT.Routine;
using Torrozo.Core.RT.SCCore;
using Venus_Core;
using Venus_RT.Devices;
using MECF.Framework.Common.Equipment;

namespace Venus_RT.Modules.TM
{
    internal class MFHomeRoutine : ModuleRoutineBase, IRoutine
    {
        private enum HomeStep
        {
            kLidDelay,
            kRobot,
            kRobotDelay,
            kSlitDoor,
            kSlitDoorDelay,
            kPump,
            kPumpDelay,
            kEnd
        }
        /// <summary>
        /// Cleared on every Start so that a flag from an earlier call does not carry over.
        /// </summary>
        private bool _TMHomeRBFlag;
        private readonly JetTM _JetTM;
        private readonly ITransferRobot _robot;

        private readonly MFPumpRoutine _pumpDownRoutine;

        /// <summary>
        /// Set inside the action methods: kRobot's value for the robot, 2 for the slit doors and 3
        /// for the pump. Start resets it to 0.
        /// </summary>
        public int currentStepNo;

        private int _robotHomingTimeout = 120000;
        private int _slitDoorHomingTimeout = 20000;
        private int _pumpHomingTimeout = 120000;

        public MFHomeRoutine(JetTM jetTM, ITransferRobot robot, MFPumpRoutine pumpDownRoutine) : base(ModuleName.TMRobot)
        {
            _JetTM = jetTM;
            _robot = robot;
            _pumpDownRoutine = pumpDownRoutine;
            Name = "TM Home";
        }

        public RState Start(params object[] objs)
        {
            // Passing "TMRobot" as the first argument skips the pump check of this start.
            _TMHomeRBFlag = false;
            if (objs.Length > 0)
            {
                if (objs[0].ToString() == "TMRobot")
                {
                    _TMHomeRBFlag = true;
                }
            }
            currentStepNo = 0;
            // Returning here comes before Reset and Runner.Start, so no step runs.
            if (_JetTM.CheckLidClosed(Module) == false)
            {
                Stop("TM Lid Not Closed");
                return RState.Failed;
            }

            Reset();
            // The setting is in seconds: a HomeTimeout of 120 gives 120000 ms, replacing the
            // field's initial value.
            _robotHomingTimeout = SC.GetValue<int>($"{Module}.HomeTimeout") * 1000;
            return Runner.Start(Module, Name);
        }

        public RState Monitor()
        {
            Runner.Delay(HomeStep.kLidDelay, _delay_500ms)
                .Run(HomeStep.kRobot, HomeRobot, CheckRobotReady, _robotHomingTimeout)
                .Delay(HomeStep.kRobotDelay, _delay_500ms)
                .Run(HomeStep.kSlitDoor, HomeSlitDoor, CheckSlitDoorReady, _slitDoorHomingTimeout)
                .Delay(HomeStep.kSlitDoorDelay, _delay_500ms)
                .Run(HomeStep.kPump, HomePump, CheckPumpReady, _pumpHomingTimeout)
                .Delay(HomeStep.kPumpDelay, _delay_500ms)
                .End(HomeStep.kEnd, NullFun, _delay_50ms, _defaultDuration);

            return Runner.Status;
        }

        private bool HomeRobot()
        {
            currentStepNo = (int)HomeStep.kRobot;
            return _robot.Home();
        }

        private bool CheckRobotReady()
        {
            // Done only when the robot reports End; until then the step keeps polling up to the
            // robot timeout.
            return _robot.Status == RState.End;
        }

        private bool HomeSlitDoor()
        {
            // The home command's result is ignored; the step's success follows the close-all
            // command.
            _JetTM.HomeSlitDoor();
            currentStepNo = 2;
            return _JetTM.CloseAllSlitDoor();
        }

        private bool CheckSlitDoorReady()
        {
            // All PM doors and both load lock doors must read closed before the stage completes.
            if (_JetTM.AllPMSlitDoorClosed && _JetTM.IsLLASlitDoorClosed && _JetTM.IsLLBSlitDoorClosed)
            {
                return true;
            }

            return false;
        }

        private bool HomePump()
        {
            if (RouteManager.IsATMMode || _TMHomeRBFlag) return true;
            currentStepNo = 3;
            if (_JetTM.TMPumpIsRunning)
            {
                return true;
            }
            return true;
        }

        private bool CheckPumpReady()
        {
            // In ATM mode or a robot-only start the pump is not required. Otherwise the step waits
            // for the TM pump to run until the pump timeout.
            if (RouteManager.IsATMMode || _TMHomeRBFlag) return true;
            if (_JetTM.TMPumpIsRunning)
            {
                return true;
            }

            return false;
        }

        public void Abort()
        {
        }
    }
}
