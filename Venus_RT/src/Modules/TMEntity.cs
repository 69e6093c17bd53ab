/*
 * Runs the transfer chamber as a message-driven state machine. Operation commands and error
 * interrupts go through CheckToPostMessage, which posts a message only if the map built in
 * InitFsmMap has a transition for it from the current state. Each motion or vacuum job has the
 * same shape: a Start handler launches one routine object and enters a busy state, the TIMEOUT
 * handler for that state polls the routine's Monitor and posts Error on Timeout or Failed, and an
 * Abort handler stops the routine and returns to Idle. All routines share the chamber device and
 * robot created in the constructor, and one pump routine is shared by the Pump job, homing and
 * pressure control. A separate TIMEOUT handler for any state tracks robot readiness and, while
 * online, pumps the chamber down and then holds it by pressure or by flow.
 */
using System;
using System.Collections.Generic;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Fsm;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.Schedulers;
using MECF.Framework.Common.SubstrateTrackings;
using Venus_Core;
using MECF.Framework.RT.ModuleLibrary;
using System.Diagnostics;
using Venus_RT.Devices;
using Venus_RT.Modules.TM;

namespace Venus_RT.Modules
{
    /// <summary>
    /// Answers IModuleEntity through Check, Invoke and CheckAcked. The fsm field, the Transition
    /// helpers, PostMsg and Running are used here but not declared here, so they come from Entity.
    /// </summary>
    class TMEntity : Entity, IModuleEntity
    {
        /// <summary>
        /// Message codes posted to the state machine. Their integer values are what the map and the
        /// operation subscriptions pass around. The names are published through TM.FsmLastMessage,
        /// so renaming or reordering entries changes what is displayed.
        /// </summary>
        public enum MSG
        {
            Home,
            RobotHome,
            Online,
            Offline,
            Pump,
            Vent,
            Purge,
            CyclePurge,
            LeakCheck,
            Pick,
            Place,
            Swap,
            Goto,
            DoublePick,
            DoublePlace,
            DoubleSwap,
            PMPick,
            PMPlace,
            PMSwap,
            Extend,
            Retract,
            TMCycle,
            ControlPressure,
            Error,
            Abort,
            AbortControlPressure,
        }

        /// <summary>
        /// States of the machine. The map starts in Init, and each transfer or vacuum job has its
        /// own busy state that leads back to Idle. The names are published through TM.FsmState and
        /// TM.FsmPrevState.
        /// </summary>
        public enum STATE
        {
            Unknown,
            Init,
            Initializing,
            InitializingRB,
            Idle,
            Error,
            Pumping,
            Venting,
            Purging,
            Leakcheck,
            Picking,
            Placing,
            Swaping,
            PMPicking,
            PMPlacing,
            PMSwaping,
            Aligning,
            Mapping,
            Extending,
            Retracting,
            Swapping,
            Gotoing,
            ControllingPressure,
            PreparePick,
            PreparePlace,
        }

        public bool IsIdle => fsm.State == (int)STATE.Idle;
        public bool IsError => fsm.State == (int)STATE.Error;
        /// <summary>
        /// Unknown and Init both count as not yet homed; the map itself starts in Init.
        /// </summary>
        public bool IsInit => fsm.State == (int)STATE.Unknown || fsm.State == (int)STATE.Init;
        /// <summary>
        /// True in every state except Unknown, Init, Error and Idle, so any job state counts as
        /// busy.
        /// </summary>
        public bool IsBusy
        {
            get
            {
                return !IsInit && !IsError && !IsIdle;
            }
        }

        /// <summary>
        /// Reports Init while the robot is in Init, and also for the first 100 ms after _robotWatch
        /// was last restarted. The watch restarts in Init() and whenever
        /// ControlPressureTimer_Elapsed sees the robot status leave Init. Example: the robot leaves
        /// Init at time t; that tick restarts the watch, so callers read Init until t plus 100 ms
        /// and only then the robot's own status.
        /// </summary>
        public RState RobotStatus => (_robot.Status == RState.Init) ? RState.Init : (_robotWatch.ElapsedMilliseconds < 100) ? RState.Init : _robot.Status;
        /// <summary>
        /// Any module other than LLA is answered from the LLB door sensors, so callers must pass
        /// LLA or LLB; the same holds for IsLLSlitDoorOpen.
        /// </summary>
        public bool IsLLSlitDoorClosed(ModuleName ll) => ll == ModuleName.LLA ? _tm.IsLLAESlitDoorClosed : _tm.IsLLBESlitDoorClosed;
        public bool IsLLSlitDoorOpen(ModuleName ll) => ll == ModuleName.LLA ? _tm.IsLLAESlitDoorOpen : _tm.IsLLBESlitDoorOpen;
        /// <summary>
        /// Set by the Online and Offline messages and cleared by Error. Pressure control runs only
        /// while it is true.
        /// </summary>
        public bool IsOnline { get; internal set; }

        public bool IsTMVac => _tm.IsTMVac;
        public bool IsTMATM => _tm.IsTMATM;
        public double TMPressure => _tm.ChamberPressure;

        /// <summary>
        /// Chamber device looked up by the name TM. Every routine and the pressure control act
        /// through this one instance.
        /// </summary>
        private JetTM _tm; 
        /// <summary>
        /// Robot driver shared by all transfer routines and the home routine. The map starts a job
        /// only from Idle, and Home also from Init and Error, so at most one of these routines is
        /// started at a time.
        /// </summary>
        private ITransferRobot _robot;
        private readonly MFHomeRoutine _homeRoutine;
        /// <summary>
        /// Shared by the Pump job, the home routine and pressure control, so Start and Monitor
        /// calls from any of these paths act on the same routine progress.
        /// </summary>
        private MFPumpRoutine _pumpingRoutine;
        private MFVentRoutine _ventingRoutine;
        private MFLeakCheckRoutine _leakCheckRoutine;
        private MFPurgeRoutine _purgeRoutine;
        private MFPickRoutine _pickRoutine;
        private MFPlaceRoutine _placeRoutine;
        private MFSwapRoutine _swapRoutine;
        private MFPMPickRoutine _pmPickRoutine;
        private MFPMPlaceRoutine _pmPlaceRoutine;
        private MFPMSwapRoutine _pmSwapRoutine;
        private MFPMRetractRoutine _pmRetractRoutine;
        private MFPMExtendRoutine _pmExtendRoutine;
        private MFRotationRoutine _mFRotationRoutine;
        /// <summary>
        /// True until pressure control has started in the current online period. Going offline sets
        /// it again, so the next online period rereads settings and restarts pumping.
        /// </summary>
        private bool startControlPressureFlag = true;
        private System.Diagnostics.Stopwatch _robotWatch = new System.Diagnostics.Stopwatch();
        /// <summary>
        /// Edge detector on "robot status is not Init", used to restart _robotWatch once per change
        /// rather than on every tick.
        /// </summary>
        private R_TRIG _robotIdleTrigger = new R_TRIG();

        /// <summary>
        /// These are defaults only until the first online start, which overwrites all three from
        /// system config. Pumping is considered done at or below the check point; after that, the
        /// pressure set point applies in pressure mode and the flow set point applies in flow mode.
        /// </summary>
        int _controlPressureCheckPoint = 100;
        int _controlPressureSetPoint = 90;
        int _controlFlowSetPoint = 90;
        /// <summary>
        /// Latched once the valves and set points have been applied, so they are sent only once per
        /// online period. It also tells the offline path that there is something to shut.
        /// </summary>
        bool stopControlPressureFlag = false;

        /// <summary>
        /// Events that put TM into Error when they are raised through LOG.ModuleErrorInterrupt for
        /// module TM.
        /// </summary>
        List<eEvent> stopEntityId = new List<eEvent> { eEvent.ERR_TM_CT_EXIST_WAFER_EXCEPTION, eEvent.ERR_TM_ROBOT_TIMEOUT_PICK, eEvent.ERR_TM_ROBOT_TIMEOUT_PLACE };

        /// <summary>
        /// Builds every routine over the one chamber device and robot, registers TM and Aligner1
        /// with the wafer tracker, and builds the state map. The home routine receives the same
        /// pump routine instance that the Pump job uses.
        /// </summary>
        public TMEntity()
        {
            _tm = DEVICE.GetDevice<JetTM>("TM");
            _robot = new SIASUNRobot();

            _pickRoutine = new MFPickRoutine(_tm, _robot);
            _placeRoutine = new MFPlaceRoutine(_tm, _robot);
            _swapRoutine = new MFSwapRoutine(_tm, _robot);
            _pmPickRoutine = new MFPMPickRoutine(_tm, _robot);
            _pmPlaceRoutine = new MFPMPlaceRoutine(_tm, _robot);
            _pmSwapRoutine = new MFPMSwapRoutine(_tm, _robot);

            _pumpingRoutine = new MFPumpRoutine(_tm, ModuleName.TM);
            // _pumpingRoutine is passed itself here, not a new instance, so homing and the Pump
            // job share its state.
            _homeRoutine = new MFHomeRoutine(_tm, _robot, _pumpingRoutine);
            _ventingRoutine = new MFVentRoutine(_tm, ModuleName.TM);
            _leakCheckRoutine = new MFLeakCheckRoutine(_tm, ModuleName.TM);
            _purgeRoutine = new MFPurgeRoutine(_tm, ModuleName.TM);
            _pmRetractRoutine = new MFPMRetractRoutine(_tm, _robot);
            _pmExtendRoutine = new MFPMExtendRoutine(_tm, _robot);
            _mFRotationRoutine = new MFRotationRoutine(_tm, _robot);

            WaferManager.Instance.SubscribeLocation(ModuleName.Aligner1, 2);
            WaferManager.Instance.SubscribeLocation(ModuleName.TM, 2);

            // fsm is created here, so the data and operation handlers registered later in Init
            // find it set.
            InitFsmMap();

            // Module error interrupts are turned into TM Error messages only in the PM
            // configuration.
            if (RtInstance.ConfigType == ConfigType.PM)
            {
                LOG.ModuleErrorInterrupt += (pmname, id) =>
                {
                    TMErrorInterrupt(pmname, id);
                };
            }
        }

        /// <summary>
        /// Posts Error only for interrupts from TM that carry one of the stopEntityId events.
        /// Nothing is posted while the machine is already in Error, so repeated events do not
        /// stack.
        /// </summary>
        private void TMErrorInterrupt(ModuleName pmname,eEvent eEventid)
        {
            if (pmname == ModuleName.TM && stopEntityId.Contains(eEventid) && fsm.State != (int)STATE.Error)
            {
                CheckToPostMessage((int)TMEntity.MSG.Error);
            }
        }

        /// <summary>
        /// Registers operation commands and published data. Transfer, home and goto commands
        /// forward the caller's arguments to their routines, while vacuum, abort, online and
        /// pressure commands drop them. It restarts _robotWatch, so RobotStatus reads Init for the
        /// first 100 ms after start-up.
        /// </summary>
        protected override bool Init()
        {
            OP.Subscribe("TM.Home", (string cmd, object[] args) => CheckToPostMessage((int)MSG.Home, args));
            OP.Subscribe("TM.RobotHome", (string cmd, object[] args) => CheckToPostMessage((int)MSG.RobotHome, args));
            OP.Subscribe(string.Format("TM.{0}", RtOperation.Pick), (string cmd, object[] args) => CheckToPostMessage((int)MSG.Pick, args));
            OP.Subscribe(string.Format("TM.{0}", RtOperation.Place), (string cmd, object[] args) => CheckToPostMessage((int)MSG.Place, args));
            OP.Subscribe(string.Format("TM.{0}", RtOperation.PMPick), (string cmd, object[] args) => CheckToPostMessage((int)MSG.PMPick, args));
            OP.Subscribe(string.Format("TM.{0}", RtOperation.PMPlace), (string cmd, object[] args) => CheckToPostMessage((int)MSG.PMPlace, args));
            OP.Subscribe(string.Format("TM.{0}", RtOperation.Extend), (string cmd, object[] args) => CheckToPostMessage((int)MSG.Extend, args));
            OP.Subscribe(string.Format("TM.{0}", RtOperation.Retract), (string cmd, object[] args) => CheckToPostMessage((int)MSG.Retract, args));
            OP.Subscribe(string.Format("TM.{0}", RtOperation.Goto), (string cmd, object[] args) => CheckToPostMessage((int)MSG.Goto, args));
            OP.Subscribe(string.Format("TM.{0}", RtOperation.Swap), (string cmd, object[] args) => CheckToPostMessage((int)MSG.Swap, args));

            // These handlers post without args, so whatever arguments the caller sends are
            // ignored.
            OP.Subscribe(string.Format("TM.{0}", RtOperation.Purge), (string cmd, object[] args) => CheckToPostMessage((int)MSG.Purge));
            OP.Subscribe(string.Format("TM.{0}", RtOperation.Pump), (string cmd, object[] args) => CheckToPostMessage((int)MSG.Pump));
            OP.Subscribe(string.Format("TM.{0}", RtOperation.Leak), (string cmd, object[] args) => CheckToPostMessage((int)MSG.LeakCheck));
            OP.Subscribe(string.Format("TM.{0}", RtOperation.Vent), (string cmd, object[] args) => CheckToPostMessage((int)MSG.Vent));
            OP.Subscribe(string.Format("TM.{0}", RtOperation.Abort), (string cmd, object[] args) => CheckToPostMessage((int)MSG.Abort));
            OP.Subscribe(string.Format("TM.{0}", RtOperation.Online), (string cmd, object[] args) => CheckToPostMessage((int)MSG.Online));
            OP.Subscribe(string.Format("TM.{0}", RtOperation.Offline), (string cmd, object[] args) => CheckToPostMessage((int)MSG.Offline));
            OP.Subscribe(string.Format("TM.{0}", RtOperation.ControlPressure), (string cmd, object[] args) => CheckToPostMessage((int)MSG.ControlPressure));

            OP.Subscribe(string.Format("TM.{0}", RtOperation.AbortControl), (string cmd, object[] args) => CheckToPostMessage((int)MSG.AbortControlPressure));

            DATA.Subscribe("TM.FsmState", () => ((STATE)fsm.State).ToString());
            DATA.Subscribe("TM.FsmPrevState", () => ((STATE)fsm.PrevState).ToString());
            DATA.Subscribe("TM.FsmLastMessage", () => ((MSG)fsm.LastMsg).ToString());

            DATA.Subscribe("TM.RobotMoveAction", () => _robot.TMRobotMoveInfo);
            DATA.Subscribe("TM.RobotMoveAction.ArmTarget", () => _robot.TMRobotMoveInfo.ArmTarget.ToString());
            DATA.Subscribe("TM.RobotMoveAction.BladeTarget", () => _robot.TMRobotMoveInfo.BladeTarget);
            DATA.Subscribe("TM.RobotMoveAction.RobotAction", () => _robot.TMRobotMoveInfo.Action.ToString());
            DATA.Subscribe("TM.IsOnline", () => IsOnline, SubscriptionAttribute.FLAG.IgnoreArchive);

            // Exposes the home routine's current step number for display.
            DATA.Subscribe("TM.Home.StepNo", () => _homeRoutine.currentStepNo);

            _robotWatch.Restart();
            return true;
        }

        /// <summary>
        /// Each job gets three entries. Idle plus the job message leads to its busy state through a
        /// Start handler. TIMEOUT in that state runs a polling handler bound for Idle. Abort in
        /// that state runs an abort handler that also leads to Idle. The polling handlers return
        /// true only when their routine reports End.
        /// </summary>
        private void InitFsmMap()
        {
            fsm = new StateMachine<TMEntity>("TM", (int)STATE.Init, 50);

            // Error is accepted in any state and always lands in Error.
            AnyStateTransition((int)MSG.Error, fnError, (int)STATE.Error);

            // Online and Offline only change the flag and leave the state as it is.
            AnyStateTransition((int)MSG.Online, fnOnline, (int)FSM_STATE.STATE_ANY);
            AnyStateTransition((int)MSG.Offline, fnOffline, (int)FSM_STATE.STATE_ANY);

            // Home is accepted from Init, Error and Idle. RobotHome is accepted only from Idle; it
            // runs the same handler but enters a separate state.
            Transition((int)STATE.Init, (int)MSG.Home, fnHome, (int)STATE.Initializing);
            Transition((int)STATE.Error, (int)MSG.Home, fnHome, (int)STATE.Initializing);
            Transition((int)STATE.Idle, (int)MSG.Home, fnHome, (int)STATE.Initializing);
            Transition((int)STATE.Initializing, (int)FSM_MSG.TIMEOUT, fnHoming, (int)STATE.Idle);
            // Abort during homing stops the home routine and goes to Idle, not back to Init.
            Transition((int)STATE.Initializing, (int)MSG.Abort, FnAbortHome, (int)STATE.Idle);

            Transition((int)STATE.Idle, (int)MSG.RobotHome, fnHome, (int)STATE.InitializingRB);
            Transition((int)STATE.InitializingRB, (int)FSM_MSG.TIMEOUT, fnHoming, (int)STATE.Idle);
            Transition((int)STATE.InitializingRB, (int)MSG.Abort, FnAbortHome, (int)STATE.Idle);

            Transition((int)STATE.Idle, (int)MSG.Vent, FnStartVent, (int)STATE.Venting);
            Transition((int)STATE.Venting, (int)FSM_MSG.TIMEOUT, FnVentTimeout, (int)STATE.Idle);
            Transition((int)STATE.Venting, (int)MSG.Abort, FnAbortVent, (int)STATE.Idle);

            Transition((int)STATE.Idle, (int)MSG.Pump, FnStartPump, (int)STATE.Pumping);
            Transition((int)STATE.Pumping, (int)FSM_MSG.TIMEOUT, FnPumpTimeout, (int)STATE.Idle);
            Transition((int)STATE.Pumping, (int)MSG.Abort, FnAbortPump, (int)STATE.Idle);

            Transition((int)STATE.Idle, (int)MSG.Purge, FnStartPurge, (int)STATE.Purging);
            Transition((int)STATE.Purging, (int)FSM_MSG.TIMEOUT, FnPurgeTimeout, (int)STATE.Idle);
            Transition((int)STATE.Purging, (int)MSG.Abort, FnAbortPurge, (int)STATE.Idle);

            Transition((int)STATE.Idle, (int)MSG.LeakCheck, FnStartLeakCheck, (int)STATE.Leakcheck);
            Transition((int)STATE.Leakcheck, (int)FSM_MSG.TIMEOUT, FnLeakCheckTimeout, (int)STATE.Idle);
            Transition((int)STATE.Leakcheck, (int)MSG.Abort, FnAbortLeakCheck, (int)STATE.Idle);

            Transition((int)STATE.Idle, (int)MSG.Pick, FnStartPick, (int)STATE.Picking);
            Transition((int)STATE.Picking, (int)FSM_MSG.TIMEOUT, FnPickTimeout, (int)STATE.Idle);
            Transition((int)STATE.Picking, (int)MSG.Abort, FnAbortPick, (int)STATE.Idle);

            Transition((int)STATE.Idle, (int)MSG.Place, FnStartPlace, (int)STATE.Placing);
            Transition((int)STATE.Placing, (int)FSM_MSG.TIMEOUT, FnPlaceTimeout, (int)STATE.Idle);
            Transition((int)STATE.Placing, (int)MSG.Abort, FnAbortPlace, (int)STATE.Idle);

            Transition((int)STATE.Idle, (int)MSG.Swap, FnStartSwap, (int)STATE.Swaping);
            Transition((int)STATE.Swaping, (int)FSM_MSG.TIMEOUT, FnSwapTimeout, (int)STATE.Idle);
            Transition((int)STATE.Swaping, (int)MSG.Abort, FnAbortSwap, (int)STATE.Idle);

            Transition((int)STATE.Idle, (int)MSG.PMPick, FnStartPMPick, (int)STATE.PMPicking);
            Transition((int)STATE.PMPicking, (int)FSM_MSG.TIMEOUT, FnPMPickTimeout, (int)STATE.Idle);
            Transition((int)STATE.PMPicking, (int)MSG.Abort, FnAbortPMPick, (int)STATE.Idle);

            Transition((int)STATE.Idle, (int)MSG.PMPlace, FnStartPMPlace, (int)STATE.PMPlacing);
            Transition((int)STATE.PMPlacing, (int)FSM_MSG.TIMEOUT, FnPMPlaceTimeout, (int)STATE.Idle);
            Transition((int)STATE.PMPlacing, (int)MSG.Abort, FnAbortPMPlace, (int)STATE.Idle);

            Transition((int)STATE.Idle, (int)MSG.PMSwap, FnStartPMSwap, (int)STATE.PMSwaping);
            Transition((int)STATE.PMSwaping, (int)FSM_MSG.TIMEOUT, FnPMSwapTimeout, (int)STATE.Idle);
            Transition((int)STATE.PMSwaping, (int)MSG.Abort, FnAbortPMSwap, (int)STATE.Idle);

            Transition((int)STATE.Idle, (int)MSG.Retract, FnStartRetract, (int)STATE.Retracting);
            Transition((int)STATE.Retracting, (int)FSM_MSG.TIMEOUT, FnRetract, (int)STATE.Idle);
            Transition((int)STATE.Retracting, (int)MSG.Abort, FnAbortRetract, (int)STATE.Idle);

            Transition((int)STATE.Idle, (int)MSG.Extend, FnStartExtend, (int)STATE.Extending);
            Transition((int)STATE.Extending, (int)FSM_MSG.TIMEOUT, FnExtend, (int)STATE.Idle);
            Transition((int)STATE.Extending, (int)MSG.Abort, FnAbortExtend, (int)STATE.Idle);

            // Registered for TIMEOUT with any state, so the pressure and robot-readiness handler
            // is not tied to a particular job state.
            AnyStateTransition((int)FSM_MSG.TIMEOUT, ControlPressureTimer_Elapsed, (int)FSM_STATE.STATE_ANY);

            Transition((int)STATE.Idle, (int)MSG.Goto, FnStartGoto, (int)STATE.Gotoing);
            Transition((int)STATE.Gotoing, (int)FSM_MSG.TIMEOUT, FnGoto, (int)STATE.Idle);
            Transition((int)STATE.Gotoing, (int)MSG.Abort, FnAbortGoto, (int)STATE.Idle);

            Running = true;
        }

        bool fnMonitor(params object[] param)
        {
            _debugRoutine();
            return true;
        }

        /// <summary>
        /// Entering Error also takes the module offline. Outside ATM mode, the next pressure tick
        /// then shuts the pressure valves if control had been applied.
        /// </summary>
        bool fnError(params object[] param)
        {
            IsOnline = false;
            return true;
        }

        bool fnOnline(params object[] param)
        {
            IsOnline = true;
            return true;
        }

        bool fnOffline(params object[] param)
        {
            IsOnline = false;
            return true;
        }

        bool fnAbort(params object[] param)
        {
            _robot.Halt();
            return true;
        }

        /// <summary>
        /// From Init, Home must come with no arguments, otherwise the start is refused. From Error
        /// or Idle, and for RobotHome, the arguments are passed to the home routine. Returns true
        /// only when the routine reports Running.
        /// </summary>
        bool fnHome(params object[] param)
        {
            if(fsm.State == (int)STATE.Init)
            {
                if(param.Length != 0)
                {
                    return false;
                }
            }
            return _homeRoutine.Start(param) == RState.Running;
        }

        /// <summary>
        /// Polls the home routine. Timeout or Failed posts Error and returns false, End returns
        /// true, and any other result returns false while homing is still in progress.
        /// </summary>
        bool fnHoming(params object[] param)
        {
            RState state = _homeRoutine.Monitor();
            if (state == RState.Timeout || state == RState.Failed)
            {
                PostMsg((int)MSG.Error);
                return false;
            }

            return state == RState.End;
        }

        bool FnStartVent(params object[] param)
        {
            // The vent routine is always started with a single false argument; callers cannot
            // change it.
            return _ventingRoutine.Start(new object[] { false }) == RState.Running;
        }

        /// <summary>
        /// Like the pump job and unlike the other jobs, a timed-out or failed vent is aborted
        /// before Error is posted.
        /// </summary>
        bool FnVentTimeout(params object[] param)
        {
            RState state = _ventingRoutine.Monitor();
            if (state == RState.Timeout || state == RState.Failed)
            {
                _ventingRoutine.Abort();
                PostMsg((int)MSG.Error);
                return false;
            }

            return state == RState.End;
        }

        bool FnAbortVent(params object[] param)
        {
            _ventingRoutine.Abort();
            return true;
        }

        bool FnStartPump(params object[] param)
        {
            // Starts the shared pump routine, which is the same instance pressure control starts
            // when the module goes online.
            return _pumpingRoutine.Start() == RState.Running;
        }

        bool FnPumpTimeout(params object[] param)
        {
            RState state = _pumpingRoutine.Monitor();
            if (state == RState.Timeout || state == RState.Failed)
            {
                _pumpingRoutine.Abort();
                PostMsg((int)MSG.Error);
                return false;
            }

            return state == RState.End;
        }

        bool FnAbortPump(params object[] param)
        {
            _pumpingRoutine.Abort();
            return true;
        }

        bool FnStartPurge(params object[] param)
        {
            return _purgeRoutine.Start() == RState.Running;
        }

        /// <summary>
        /// A timed-out or failed purge posts Error without aborting the routine, unlike vent and
        /// pump.
        /// </summary>
        bool FnPurgeTimeout(params object[] param)
        {
            RState state = _purgeRoutine.Monitor();
            if (state == RState.Timeout || state == RState.Failed)
            {
                PostMsg((int)MSG.Error);
                return false;
            }

            return state == RState.End;
        }

        bool FnAbortPurge(params object[] param)
        {
            _purgeRoutine.Abort();
            return true;
        }

        bool FnStartLeakCheck(params object[] param)
        {
            return _leakCheckRoutine.Start() == RState.Running;
        }

        bool FnLeakCheckTimeout(params object[] param)
        {
            RState state = _leakCheckRoutine.Monitor();
            if (state == RState.Timeout || state == RState.Failed)
            {
                PostMsg((int)MSG.Error);
                return false;
            }

            return state == RState.End;
        }

        bool FnAbortLeakCheck(params object[] param)
        {
            _leakCheckRoutine.Abort();
            return true;
        }

        /// <summary>
        /// The command's arguments go to the routine unchanged, so their layout is whatever that
        /// routine's Start reads.
        /// </summary>
        bool FnStartPick(params object[] param)
        {
            return _pickRoutine.Start(param) == RState.Running;
        }

        /// <summary>
        /// Same polling pattern as homing: Error on Timeout or Failed, true only on End.
        /// </summary>
        bool FnPickTimeout(params object[] param)
        {
            RState state = _pickRoutine.Monitor();
            if (state == RState.Timeout || state == RState.Failed)
            {
                PostMsg((int)MSG.Error);
                return false;
            }

            return state == RState.End;
        }

        bool FnAbortPick(params object[] param)
        {
            _pickRoutine.Abort();
            return true;
        }

        bool FnStartPlace(params object[] param)
        {
            return _placeRoutine.Start(param) == RState.Running;
        }

        bool FnPlaceTimeout(params object[] param)
        {
            RState state = _placeRoutine.Monitor();
            if (state == RState.Timeout || state == RState.Failed)
            {
                PostMsg((int)MSG.Error);
                return false;
            }

            return state == RState.End;
        }

        bool FnAbortPlace(params object[] param)
        {
            _placeRoutine.Abort();
            return true;
        }

        bool FnStartSwap(params object[] param)
        {
            return _swapRoutine.Start(param) == RState.Running;
        }

        bool FnSwapTimeout(params object[] param)
        {
            RState state = _swapRoutine.Monitor();
            if (state == RState.Timeout || state == RState.Failed)
            {
                PostMsg((int)MSG.Error);
                return false;
            }

            return state == RState.End;
        }

        bool FnAbortSwap(params object[] param)
        {
            _swapRoutine.Abort();
            return true;
        }

        bool FnStartPMPick(params object[] param)
        {
            return _pmPickRoutine.Start(param) == RState.Running;
        }

        bool FnPMPickTimeout(params object[] param)
        {
            RState state = _pmPickRoutine.Monitor();
            if (state == RState.Timeout || state == RState.Failed)
            {
                PostMsg((int)MSG.Error);
                return false;
            }

            return state == RState.End;
        }

        bool FnAbortPMPick(params object[] param)
        {
            _pmPickRoutine.Abort();
            return true;
        }

        bool FnStartPMPlace(params object[] param)
        {
            return _pmPlaceRoutine.Start(param) == RState.Running;
        }

        bool FnPMPlaceTimeout(params object[] param)
        {
            RState state = _pmPlaceRoutine.Monitor();
            if (state == RState.Timeout || state == RState.Failed)
            {
                PostMsg((int)MSG.Error);
                return false;
            }

            return state == RState.End;
        }

        bool FnAbortPMPlace(params object[] param)
        {
            _pmPlaceRoutine.Abort();
            return true;
        }

        bool FnStartPMSwap(params object[] param)
        {
            return _pmSwapRoutine.Start(param) == RState.Running;
        }

        bool FnPMSwapTimeout(params object[] param)
        {
            RState state = _pmSwapRoutine.Monitor();
            if (state == RState.Timeout || state == RState.Failed)
            {
                PostMsg((int)MSG.Error);
                return false;
            }

            return state == RState.End;
        }

        bool FnAbortPMSwap(params object[] param)
        {
            _pmSwapRoutine.Abort();
            return true;
        }

        bool FnStartRetract(params object[] param)
        {
            return _pmRetractRoutine.Start(param) == RState.Running;
        }

        /// <summary>
        /// Despite its name, this is the polling handler for Retracting; FnExtend plays the same
        /// role for Extending.
        /// </summary>
        bool FnRetract(params object[] param)
        {
            RState state = _pmRetractRoutine.Monitor();
            if (state == RState.Timeout || state == RState.Failed)
            {
                PostMsg((int)MSG.Error);
                return false;
            }

            return state == RState.End;
        }

        bool FnAbortRetract(params object[] param)
        {
            _pmRetractRoutine.Abort();
            return true;
        }

        bool FnStartExtend(params object[] param)
        {
            return _pmExtendRoutine.Start(param) == RState.Running;
        }

        bool FnExtend(params object[] param)
        {
            RState state = _pmExtendRoutine.Monitor();
            if (state == RState.Timeout || state == RState.Failed)
            {
                PostMsg((int)MSG.Error);
                return false;
            }

            return state == RState.End;
        }

        /// <summary>
        /// Used for Abort in both Initializing and InitializingRB.
        /// </summary>
        bool FnAbortHome(params object[] param)
        {
            _homeRoutine.Abort();
            return true;
        }

        bool FnAbortHomeRB(params object[] param)
        {
            _homeRoutine.Abort();
            return true;
        }
        
        bool FnAbortExtend(params object[] param)
        {
            _pmExtendRoutine.Abort();
            return true;
        }

        /// <summary>
        /// Posts Goto directly, without going through CheckToPostMessage's transition check.
        /// </summary>
        bool RobotGoto(params object[] param)
        {
            PostMsg((int)MSG.Goto, param);
            return true;
        }

        /// <summary>
        /// Handles TIMEOUT in any state. The robot-status edge is sampled first, before the
        /// ATM-mode return, so RobotStatus timing also works in ATM mode. While online, the first
        /// call reads three settings and starts the shared pump routine. Later calls wait for the
        /// routine to report End and for the pressure to reach the check point, then open the
        /// valves and pick pressure or flow control once. Offline undoes all of this only if it was
        /// applied. It returns true on every path.
        /// </summary>
        bool ControlPressureTimer_Elapsed(params object[] monitor)
        {
            _robotIdleTrigger.CLK = _robot.Status != RState.Init;
            // Q is true only on the call where the status first differs from Init, so the watch
            // restarts once per change.
            if (_robotIdleTrigger.Q)
            {
                _robotWatch.Restart();
            }

            if (RouteManager.IsATMMode) return true;
            if (IsOnline)
            {
                // Example: going online with a check point of 100 reads the settings and starts
                // pumping. Once Monitor reports End and the pressure reads 95, the valves open and
                // the control mode is set.
                if (startControlPressureFlag)
                {
                    _controlPressureCheckPoint = SC.GetValue<int>("TM.ControlPressureCheckPoint");
                    _controlPressureSetPoint = SC.GetValue<int>("TM.ControlPressureSetPoint");
                    _controlFlowSetPoint = SC.GetValue<int>("TM.TM_MFC1.DefaultSetPoint");
                    startControlPressureFlag = false;
                    stopControlPressureFlag = false;
                    _pumpingRoutine.Start();
                }
                // Monitor is called on every tick, even after End. The stop flag makes the block
                // below run once per online period.
                if (_pumpingRoutine.Monitor() == RState.End && _tm.ChamberPressure <= _controlPressureCheckPoint && !stopControlPressureFlag)
                {
                    stopControlPressureFlag = true;
                    _tm.TurnSoftPumpValve(ModuleName.TM, true);
                    _tm.TurnN2Valve(true);
                    _tm.TurnPurgeValve(ModuleName.TM, true);

                    // The mode is chosen from the slit doors only at this moment. With all PM
                    // doors closed, the chamber holds the pressure set point with zero flow.
                    // Otherwise it flows the default flow with a zero pressure set point. Later
                    // door changes are not re-evaluated by this block.
                    if (_tm.AllPMSlitDoorClosed)
                    {
                        _tm.SetTMFlow(0);
                        _tm.SwitchTMPressureMode(true);
                        _tm.SetTMPressure(_controlPressureSetPoint);
                    }
                    else
                    {
                        _tm.SetTMPressure(0);
                        _tm.SwitchTMPressureMode(false);
                        _tm.SetTMFlow(_controlFlowSetPoint);
                    }
                }
            }
            else
            {
                // Shuts only what the online path opened, and only if that path actually ran.
                if (stopControlPressureFlag)
                {
                    _tm.TurnSoftPumpValve(ModuleName.TM, false);
                    _tm.TurnPurgeValve(ModuleName.TM, false);
                    _tm.SetTMPressure(0);
                    _tm.SetTMFlow(0);
                }
                // Rearming the start flag makes the next online period reread the settings and
                // restart pumping.
                startControlPressureFlag = true;
                stopControlPressureFlag = false;
            }
            return true;
        }

        bool FnStartGoto(params object[] param)
        {
            // Goto runs the rotation routine with the command's arguments.
            return _mFRotationRoutine.Start(param) == RState.Running;
        }

        bool FnGoto(params object[] param)
        {
            RState state = _mFRotationRoutine.Monitor();
            if (state == RState.Timeout || state == RState.Failed)
            {
                PostMsg((int)MSG.Error);
                return false;
            }

            return state == RState.End;
        }

        bool FnAbortGoto(params object[] param)
        {
            _mFRotationRoutine.Abort();
            return true;
        }

        /// <summary>
        /// Returns true with an empty reason for every message; the actual gate is the transition
        /// check in CheckToPostMessage.
        /// </summary>
        public bool Check(int msg, out string reason, params object[] args)
        {
            reason = "";
            return true;
        }

        /// <summary>
        /// Only Home is handled, and it is posted without arguments so that it is valid from Init.
        /// It returns 0 even if the post was refused. Any other name returns FSM_MSG.NONE without
        /// posting.
        /// </summary>
        public int Invoke(string function, params object[] args)
        {
            if (function == "Home")
            {
                CheckToPostMessage((int)MSG.Home);
                return 0;
            }
            return (int)FSM_MSG.NONE;
        }

        /// <summary>
        /// Delegates to the state machine's record of whether msg was executed.
        /// </summary>
        public bool CheckAcked(int msg)
        {
            return fsm.CheckExecuted(msg);
        }

        /// <summary>
        /// Refuses any message that has no transition from the current state, logging the state and
        /// message names, so commands sent while busy are dropped rather than queued. Example: Pick
        /// arriving during Venting has no entry in the map, so it is logged and false is returned.
        /// </summary>
        public bool CheckToPostMessage(int msg, params object[] args)
        {
            if (!fsm.FindTransition(fsm.State, msg))
            {
                LOG.Write(eEvent.ERR_TM, ModuleName.TM, $"TM is in {(STATE)fsm.State} state，can not do {(MSG)msg}");
                return false;
            }

            Running = true;
            fsm.PostMsg(msg, args);

            return true;
        }

        /// <summary>
        /// Pass-through to the chamber device, which fills reason; the two checks below are
        /// pass-throughs in the same way.
        /// </summary>
        public bool TurnEFEMSlitDoor(ModuleName loadlock, bool open, out string reason)
        {
            return _tm.TurnEFEMSlitDoor(loadlock, open, out reason);
        }

        public bool TMRobotNotExtendModule(ModuleName moduleName)
        {
           return  _tm.TMRobotNotExtendModule(moduleName);
        }
        public bool EFEMRobotNotExtendModule(ModuleName moduleName)
        {
            return _tm.EFEMRobotNotExtendModule(moduleName);
        }

        void _debugRoutine()
        {
            int routineType = 0;

            if (routineType == 1)
            {
                PostMsg((int)MSG.Home);
            }
            else if (routineType == 2)
            {
                PostMsg((int)MSG.Vent);
            }
            else if (routineType == 3)
            {
                PostMsg((int)MSG.Pump);
            }
            else if (routineType == 4)
            {
                PostMsg((int)MSG.Pick, ModuleName.LoadLockA, 0, 0);
            }
            else if (routineType == 5)
            {
                PostMsg((int)MSG.Place, ModuleName.LoadLockA, 0, 0);
            }
            else if (routineType == 6)
            {
                Queue<MoveItem> handoffItems = new Queue<MoveItem>();
                handoffItems.Enqueue(new MoveItem(ModuleName.Aligner1, 0, ModuleName.LoadLockA, 0, Torrozo.Sorter.Common.Hand.A1));
                handoffItems.Enqueue(new MoveItem(ModuleName.Aligner1, 1, ModuleName.LoadLockA, 1, Torrozo.Sorter.Common.Hand.B1));
                handoffItems.Enqueue(new MoveItem(ModuleName.LoadLockA, 0, ModuleName.Aligner1, 0, Torrozo.Sorter.Common.Hand.A1));
                handoffItems.Enqueue(new MoveItem(ModuleName.LoadLockA, 1, ModuleName.Aligner1, 1, Torrozo.Sorter.Common.Hand.B1));
                PostMsg((int)MSG.Swap, handoffItems);
            }
            else if (routineType == 7)
            {
                PostMsg((int)MSG.PMPick, ModuleName.PM1, 0, 0);
            }
            else if (routineType == 8)
            {
                PostMsg((int)MSG.PMPlace, ModuleName.PM1, 0, 0);
            }
            else if (routineType == 9)
            {
                PostMsg((int)MSG.PMSwap, ModuleName.PM1, 0, 0, 0, 0);
            }
        }

    }
}
