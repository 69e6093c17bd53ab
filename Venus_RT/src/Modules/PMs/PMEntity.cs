/*
 * Drives one process chamber through a state machine. The constructor builds one routine object
 * per chamber operation, all around a single chamber device, and registers the states and
 * transitions. Init publishes status values and routes operator commands into that machine. Most
 * commands go through CheckToPostMessage, which posts a message only when fsm.FindTransition
 * accepts the current state and message. A Start handler launches a routine, the busy state's
 * TIMEOUT handler polls it until it ends, and an Abort handler stops it; a routine failure posts
 * Error, which every state accepts. The class also keeps online and include flags, learned recipe
 * durations for TimeToReady, wafer statistics and a pressure-control latch that is checked on
 * every TIMEOUT.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Torrozo.Core.Common;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Fsm;
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using Torrozo.Sorter.Common;
using MECF.Framework.Common;
using MECF.Framework.Common.DataCenter;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.Schedulers;
using MECF.Framework.Common.SubstrateTrackings;
using Venus_Core;
using Venus_RT;
using Venus_RT.Devices;
using Venus_RT.Modules.PMs;

namespace Venus_RT.Modules.PMs
{
    /// <summary>
    /// fsm, Running, PostMsg and the Transition helpers come from the Entity base, and every
    /// PMState change in this class goes through that fsm.
    /// </summary>
    public class PMEntity : Entity, IModuleEntity
    {
        public ModuleName Module { get; }
        /// <summary>
        /// Chamber device looked up by the module's name. Every routine built in the constructor
        /// drives this same instance, so they all read and change the same hardware state.
        /// </summary>
        private readonly JetPMBase _chamber;

        /// <summary>
        /// Counter item fetched in Init. WaferCounter reads its Value, and FnProcessTimeout and
        /// FnAbortProcess increase it by name.
        /// </summary>
        private StatsDataItem _statProcessedWafer;
        private StatsDataItemRFAndPump _statRfOnTime;
        /// <summary>
        /// Assigned in Init only when the chamber reports bias RF, so on other chambers it stays
        /// null.
        /// </summary>
        private StatsDataItemRFAndPump _statBiasRfOnTime;


        private readonly PMHomeRoutine _home;
        private readonly StartDryPumpRoutine _startDryPumpRoutine;
        private readonly StartTurboPumpRoutine _startTurboPumpRoutine;
        private readonly VentRoutine _ventRoutine;
        private readonly VenusVentRoutine _venusVentRoutine;
        /// <summary>
        /// Also passed to the gas-line purge, process and gas verification routines, so those
        /// routines and the Pump message share one pump-down routine instance.
        /// </summary>
        private readonly PumpDownRoutine _pumpRoutine;
        private readonly PMPurgeRoutine _purgeRoutine;
        private readonly PMGaslinePurgeRoutine _gaslinePurgeRoutine;
        private readonly PMLeakCheckRoutine _leakCheckRoutine;
        private readonly GasBoxLeakCheckRoutine _gasBoxLeakCheckRoutine;
        private readonly PMProcessRoutine _processRoutine;
        private readonly GasFlowRoutine _gasFlowRoutine;
        private readonly RFPowerSwitchRoutine _rfPowerRoutine;
        private readonly PMGasVerificationRoutine _gasVerificationRoutine;
        private readonly PMPartialPressureRoutine _pmPartialPressureRoutine;
        private readonly PMVATPerformanceRoutine _pmVATPerformanceRoutine;
        /// <summary>
        /// Latch for FnControlPressure. True means no start has been attempted, or the last one was
        /// aborted. False means a start was attempted, and a later tick that is offline or in
        /// Process or Clean must abort it.
        /// </summary>
        bool startControlPressureFlag = true;
        /// <summary>
        /// Initial values only; FnControlPressure replaces both just before it starts pressure
        /// control.
        /// </summary>
        int _controlPressureSetPoint = 90;
        int _controlFlowSetPoint = 90;

        /// <summary>
        /// Maps a recipe name to its expected run time in fsm.ElapsedTime units. It is seeded with
        /// the routine's precalculated time multiplied by 1000, overwritten with the measured
        /// elapsed time when a run ends, and read by TimeToReady.
        /// </summary>
        private Dictionary<string, int> _dictRecipeTime = new Dictionary<string, int>();

        /// <summary>
        /// Events that force this chamber into Error when they arrive through
        /// LOG.ModuleErrorInterrupt. That hookup is made only for the ThreeType configuration.
        /// </summary>
        private List<eEvent> stopEntityId = new List<eEvent>()
        {
            eEvent.ERR_RF,
            eEvent.ERR_PENDULUM_VALVE,
            eEvent.ERR_TURBO_PUMP,
            eEvent.ERR_PLC_CONNECT,
            eEvent.ERR_DRY_PUMP,
            eEvent.ERR_BIAS_RF,
            eEvent.ERR_CHILLER_FAULT,
            eEvent.ERR_BIAS_CHILLER_FAULT,
            eEvent.ERR_WALL_HEATER_FAULT,
            eEvent.ERR_SOURCE_MATCH_FAULT,
            eEvent.ERR_BIAS_MATCH_FAULT,
            eEvent.ERR_WATER_FLOW,
            eEvent.ERR_CDA_PRESSURE,
            eEvent.ERR_EXHAUST_PRESSURE,
            eEvent.ERR_N2_PRESSURE,
            eEvent.ERR_ESC_HV
        };

        /// <summary>
        /// Set to local time when a Process or Clean run reaches End, and exposed read-only through
        /// LastProcessDone.
        /// </summary>
        private DateTime _lastProcessDone;
        /// <summary>
        /// Starts true. Only FnSetInclude and FnSetExclude change it, and both refuse while the
        /// chamber is online. FnSetOnline refuses while it is false.
        /// </summary>
        public bool IsInclude { get; private set; } = true;
        /// <summary>
        /// Transfer readiness of the chamber. The enter hooks of PickReady, PlaceReady,
        /// DropDownReady and LiftUpReady set it, and their exit hooks return it to Not_Ready. Its
        /// default is Not_Ready because that member has value zero.
        /// </summary>
        public enum PMStatus
        {
            Not_Ready,
            Ready_For_Pick,
            Ready_For_Place,
            Exchange_Ready
        }

        public PMStatus Status { get; private set; }

        public DateTime LastProcessDone
        {
            get { return this._lastProcessDone; }
        }

        /// <summary>
        /// Chooses between the two vent routines wherever venting is started, monitored, aborted or
        /// reported.
        /// </summary>
        public JetChamber ChamberType => _chamber.ChamberType;

        /// <summary>The chamber's recipe-side parameters set by the transfer routines.</summary>
        public RecipeController RecipeCtrl { get; }

        public bool IsIdle { get { return fsm.State == (int)PMState.Idle; } }
        public bool IsError { get { return fsm.State == (int)PMState.Error; } }
        public bool IsInit { get { return fsm.State == (int)PMState.Init; } }
        /// <summary>
        /// True for every state other than Init, Error and Idle. This includes waiting states such
        /// as PickReady or LiftUpReady, where no routine runs.
        /// </summary>
        public bool IsBusy { get { return !IsInit && !IsError && !IsIdle; } }
        /// <summary>
        /// Clean is not among these states, so checks of IsProcessing never pass while a clean
        /// recipe runs.
        /// </summary>
        public bool IsProcessing { get { return fsm.State == (int)PMState.PreProcess || fsm.State == (int)PMState.Process || fsm.State == (int)PMState.PostProcess; } }

        /// <summary>
        /// Backed by _isOnline, which only FnSetOnline sets true. FnSetOffline, FnError,
        /// FnSetManual and PMErrorInterrupt clear it.
        /// </summary>
        public bool IsOnline { get { return _isOnline; } }

        /// <summary>
        /// Message ids for the state machine. The integer value of each member is what Invoke and
        /// the Invoke* methods return and what CheckAcked receives, so inserting or reordering
        /// members changes those ids. Description texts are labels and are not read in this class.
        /// </summary>
        public enum MSG
        {
            [Description("Home")]
            Home,
            [Description("")]
            Transfer,
            [Description("")]
            PrepareTransfer,
            [Description("")]
            PostTransfer,
            [Description("")]
            Reset,
            [Description("Abort操作")]
            Abort,
            [Description("")]
            Error,
            [Description("")]
            LaunchPump,
            [Description("")]
            LaunchTurboPump,
            [Description("Pumpdown操作")]
            Pump,
            [Description("Vent操作")]
            Vent,
            [Description("")]
            PumpLoadLock,
            [Description("")]
            VentLoadLock,
            [Description("")]
            PurgeLoadLock,
            [Description("")]
            LoadLockLeakCheck,
            [Description("")]
            CyclePurge,
            [Description("")]
            GasLinePurge,
            [Description("")]
            Heat,
            [Description("")]
            TransferHandoff,
            [Description("")]
            StartTransfer,
            [Description("PM的漏率检查")]
            LeakCheck,
            [Description("")]
            GasLeakCheck,
            [Description("")]
            MoveLiftPin,
            [Description("")]
            MoveGuidePin,
            [Description("局部气压测试")]
            PartialPressure,
            [Description("VAT性能测试")]
            VATPerformance,
            [Description("")]
            LLPlace,
            [Description("")]
            LLPick,
            [Description("")]
            Process,
            [Description("运行RCP")]
            RunRecipe,
            [Description("")]
            PostProcess,
            [Description("")]
            RecipeSkipStep,
            [Description("recipe更新")]
            RecipeUpdate,
            [Description("恢复recipe")]
            RecipeResume,
            [Description("暂停recipe")]
            RecipePause,
            [Description("")]
            RecipeAbort,
            [Description("")]
            PreProcess,
            [Description("设置为自动模式")]
            AutoMode,
            [Description("设置为手动模式")]
            ManualMode,
            [Description("")]
            LockLid,
            [Description("Clean操作")]
            Clean,
            [Description("PM 上线")]
            Online,
            [Description("PM下线")]
            Offline,
            [Description("Gas进气")]
            GasFlow,
            [Description("")]
            StopGasFlow,
            [Description("Rf上电")]
            RfPower,
            [Description("Gas验证")]
            MFCVerification,

            [Description("Prepare Pick操作")]
            PreparePick,
            [Description("Prepare Place操作")]
            PreparePlace,
            [Description("Lift Up Wafer操作")]
            LiftUpWafer,
            [Description("Drop Down Wafer操作")]
            DropDownWafer,
            [Description("PreparePick后接Pick操作")]
            PickReady,
            [Description("PrepareOlace后接Place操作")]
            PlaceReady,

            [Description("")]
            MaxMsg,
        }

        /// <summary>
        /// _AutoMode becomes Auto in SetAuto and Manual in FnSetManual.
        /// </summary>
        public bool IsAutoMode => _AutoMode == AutoFlag.Auto;

        /// <summary>
        /// Builds every routine against the same chamber, then registers states in this order:
        /// enter and exit hooks, any-state messages, the per-operation Start/TIMEOUT/Abort
        /// transitions, and finally the any-state pressure-control tick.
        /// </summary>
        public PMEntity(ModuleName module)
        {
            Module = module;
            _chamber = DEVICE.GetDevice<JetPMBase>(Module.ToString());
            _home = new PMHomeRoutine(_chamber);
            _startDryPumpRoutine = new StartDryPumpRoutine(_chamber);
            _startTurboPumpRoutine = new StartTurboPumpRoutine(_chamber);
            _ventRoutine = new VentRoutine(_chamber);
            _venusVentRoutine = new VenusVentRoutine(_chamber);
            _pumpRoutine = new PumpDownRoutine(_chamber);
            _purgeRoutine = new PMPurgeRoutine(_chamber);
            _gaslinePurgeRoutine = new PMGaslinePurgeRoutine(_chamber, _pumpRoutine);
            _leakCheckRoutine = new PMLeakCheckRoutine(_chamber);
            _gasBoxLeakCheckRoutine = new GasBoxLeakCheckRoutine(_chamber);
            _processRoutine = new PMProcessRoutine(_chamber, _pumpRoutine);
            _gasFlowRoutine = new GasFlowRoutine(_chamber);
            _rfPowerRoutine = new RFPowerSwitchRoutine(_chamber, true);
            _gasVerificationRoutine = new PMGasVerificationRoutine(_chamber, _pumpRoutine);
            _pmPartialPressureRoutine = new PMPartialPressureRoutine(_chamber);
            _pmVATPerformanceRoutine = new PMVATPerformanceRoutine(_chamber);
            // Recipe controller scoped to this module; this class only creates and exposes it.
            RecipeCtrl = new RecipeController(Module);

            // The machine begins in Init. From there only Home and the any-state messages lead
            // anywhere.
            fsm = new StateMachine<PMEntity>(Module.ToString(), (int)PMState.Init, 50);

            //FSM process flow
            //   Idle
            EnterExitTransition((int)PMState.Idle, FnIdle, (int)FSM_MSG.NONE);

            //   Error
            EnterExitTransition((int)PMState.Error, fEnterError, (int)FSM_MSG.NONE);

            // Each ready state pairs an enter hook that publishes Status with an exit hook that
            // resets it. As a result, Status is Not_Ready whenever the machine is outside these
            // four states.
            EnterExitTransition((int)PMState.PickReady, fnEnterPickReady, (int)FSM_MSG.NONE, fnExitPickReady);
            EnterExitTransition((int)PMState.PlaceReady, fnEnterPlaceReady, (int)FSM_MSG.NONE, fnExitPlaceReady);
            EnterExitTransition((int)PMState.DropDownReady, fnEnterDropDownReady, (int)FSM_MSG.NONE, fnExitDropDownReady);
            EnterExitTransition((int)PMState.LiftUpReady, fnEnterLiftUpReady, (int)FSM_MSG.NONE, fnExitLiftUpReady);

            // Both leak-check states share hooks that switch the chamber's leak-check mode on when
            // the state is entered and off when it is left.
            EnterExitTransition((int)PMState.LeakChecking, fnEnterLeakCheck, (int)FSM_MSG.NONE, fnExitLeakCheck);
            EnterExitTransition((int)PMState.GasLeakChecking, fnEnterLeakCheck, (int)FSM_MSG.NONE, fnExitLeakCheck);
            // Error, ALARM, Online and Offline are accepted in every state. Online and Offline
            // keep the current state and only change the online flag.
            AnyStateTransition(MSG.Error, FnError, (int)PMState.Error);
            AnyStateTransition(MSG.Online, FnSetOnline, FSM_STATE.SAME);
            AnyStateTransition(MSG.Offline, FnSetOffline, FSM_STATE.SAME);
            AnyStateTransition((int)FSM_MSG.ALARM, FnAlarm, (int)PMState.Error);

            // While in Init, each TIMEOUT calls FnTimeout and the machine stays in Init until Home
            // is posted.
            Transition((int)PMState.Init, FSM_MSG.TIMEOUT, FnTimeout, (int)PMState.Init);     //调试
            // Home is accepted from Init, Error, Idle and Homing. Posting it during Homing calls
            // Start on the home routine again.
            Transition((int)PMState.Init, MSG.Home, FnStartHome, (int)PMState.Homing);
            Transition((int)PMState.Error, MSG.Home, FnStartHome, (int)PMState.Homing);
            Transition((int)PMState.Idle, MSG.Home, FnStartHome, (int)PMState.Homing);
            Transition((int)PMState.Homing, MSG.Home, FnStartHome, (int)PMState.Homing);
            // Polled on each TIMEOUT. The machine moves to Idle once FnMonitorHome returns true,
            // which happens only when the home routine reports End.
            Transition((int)PMState.Homing, FSM_MSG.TIMEOUT, FnMonitorHome, (int)PMState.Idle);
            Transition((int)PMState.Homing, MSG.Abort, FnAbortHome, (int)PMState.Idle);

            //interlock when idle
            Transition((int)PMState.Idle, FSM_MSG.TIMEOUT, FnIdleTimeout, (int)PMState.Idle);
            Transition((int)PMState.Error, FSM_MSG.TIMEOUT, FnErrorTimeout, (int)PMState.Error);
            // Each operation below follows the same pattern. A message from Idle starts a routine
            // and enters a busy state, that state's TIMEOUT handler polls the routine and returns
            // to Idle on End, and Abort stops the routine and returns to Idle.
            Transition((int)PMState.Idle, MSG.LaunchPump, FnLaunchPump, (int)PMState.LaunchingPump);
            Transition((int)PMState.LaunchingPump, FSM_MSG.TIMEOUT, FnLaunchPumpTimeout, (int)PMState.Idle);
            Transition((int)PMState.LaunchingPump, MSG.Abort, FnAbortStartPumping, (int)PMState.Idle);

            Transition((int)PMState.Idle, MSG.LaunchTurboPump, FnLaunchTurboPump, (int)PMState.LaunchingTurboPump);
            Transition((int)PMState.LaunchingTurboPump, FSM_MSG.TIMEOUT, FnLaunchTurboPumpTimeout, (int)PMState.Idle);
            Transition((int)PMState.LaunchingTurboPump, MSG.Abort, FnAbortStartTurboPumping, (int)PMState.Idle);

            Transition((int)PMState.Idle, MSG.Vent, FnStartVent, (int)PMState.Venting);
            // Switching between venting and pumping aborts the running routine and starts the
            // routine of the target state.
            Transition((int)PMState.Pumping, MSG.Vent, FnPumpingToVent, (int)PMState.Venting);
            Transition((int)PMState.Venting, FSM_MSG.TIMEOUT, FnVentTimeout, (int)PMState.Idle);
            Transition((int)PMState.Venting, MSG.Abort, FnAbortVent, (int)PMState.Idle);

            Transition((int)PMState.Idle, MSG.Pump, FnStartPumpDown, (int)PMState.Pumping);
            Transition((int)PMState.Venting, MSG.Pump, FnVentToPumping, (int)PMState.Pumping);
            Transition((int)PMState.Pumping, FSM_MSG.TIMEOUT, FnPumpDownTimeout, (int)PMState.Idle);
            Transition((int)PMState.Pumping, MSG.Abort, FnAbortPumping, (int)PMState.Idle);

            Transition((int)PMState.Idle, MSG.CyclePurge, FnStartPurge, (int)PMState.Purging);
            Transition((int)PMState.Purging, FSM_MSG.TIMEOUT, FnPurgeTimeout, (int)PMState.Idle);
            Transition((int)PMState.Purging, MSG.Abort, FnAbortPurge, (int)PMState.Idle);

            Transition((int)PMState.Idle, MSG.GasLinePurge, FnStartGasLinePurge, (int)PMState.GaslinePurging);
            Transition((int)PMState.GaslinePurging, FSM_MSG.TIMEOUT, FnGasLinePurgeTimeout, (int)PMState.Idle);
            Transition((int)PMState.GaslinePurging, MSG.Abort, FnAbortGasLinePurge, (int)PMState.Idle);

            // LeakChecking and GasLeakChecking also run the leak-check mode hooks registered
            // above, so the chamber stays in that mode only while one of these checks is active.
            Transition((int)PMState.Idle, MSG.LeakCheck, FnStartPMLeakCheck, (int)PMState.LeakChecking);
            Transition((int)PMState.LeakChecking, FSM_MSG.TIMEOUT, FnPMLeakCheckTimeout, (int)PMState.Idle);
            Transition((int)PMState.LeakChecking, MSG.Abort, FnAbortPMLeakCheck, (int)PMState.Idle);

            Transition((int)PMState.Idle, MSG.GasLeakCheck, FnStartGasBoxLeakCheck, (int)PMState.GasLeakChecking);
            Transition((int)PMState.GasLeakChecking, FSM_MSG.TIMEOUT, FnGasBoxLeakCheckTimeout, (int)PMState.Idle);
            Transition((int)PMState.GasLeakChecking, MSG.Abort, FnAbortGasBoxLeakCheck, (int)PMState.Idle);

            // Process and Clean share the start and polling handlers; only the state differs. That
            // difference matters to TimeToReady, PMErrorInterrupt and FnControlPressure, which all
            // test for these two states.
            Transition((int)PMState.Idle, MSG.RunRecipe, FnRunRecipe, (int)PMState.Process);
            Transition((int)PMState.Process, FSM_MSG.TIMEOUT, FnProcessTimeout, (int)PMState.Idle);
            Transition((int)PMState.Process, MSG.Abort, FnAbortProcess, (int)PMState.Idle);

            Transition((int)PMState.Idle, MSG.Clean, FnRunRecipe, (int)PMState.Clean);
            Transition((int)PMState.Clean, FSM_MSG.TIMEOUT, FnProcessTimeout, (int)PMState.Idle);
            Transition((int)PMState.Clean, MSG.Abort, FnAbortProcess, (int)PMState.Idle);

            Transition((int)PMState.Idle, MSG.GasFlow, FnStartGasFlow, (int)PMState.GasFlowing);
            // A second GasFlow while flowing acts as a stop through FnAbortGasFlow, just like
            // StopGasFlow and Abort.
            Transition((int)PMState.GasFlowing, MSG.GasFlow, FnAbortGasFlow, (int)PMState.Idle);//停止gas的切换
            Transition((int)PMState.GasFlowing, FSM_MSG.TIMEOUT, FnGasFlowTimeout, (int)PMState.Idle);
            Transition((int)PMState.GasFlowing, MSG.StopGasFlow, FnStopGasFlow, (int)PMState.Idle);
            Transition((int)PMState.GasFlowing, MSG.Abort, FnAbortGasFlow, (int)PMState.Idle);

            Transition((int)PMState.Idle, MSG.RfPower, FnStartRfPower, (int)PMState.RfPowering);
            // RF can be started from GasFlowing, which leaves the gas routine's flow on.
            // FnAbortRfPower stops that flow if it is still on.
            Transition((int)PMState.GasFlowing, MSG.RfPower, FnStartRfPower, (int)PMState.RfPowering);
            Transition((int)PMState.RfPowering, FSM_MSG.TIMEOUT, FnRfPowerTimeout, (int)PMState.Idle);
            Transition((int)PMState.RfPowering, MSG.Abort, FnAbortRfPower, (int)PMState.Idle);

            Transition((int)PMState.Idle, MSG.MFCVerification, FnStartMFCVerification, (int)PMState.GasVerifying);
            Transition((int)PMState.GasVerifying, FSM_MSG.TIMEOUT, FnMFCVerificationTimeout, (int)PMState.Idle);
            Transition((int)PMState.GasVerifying, MSG.Abort, FnAbortMFCVerification, (int)PMState.Idle);

            // Pick handshake. PreparePick starts the chamber's pick preparation, and TIMEOUT polls
            // PreparePickIsOK to reach PickReady. An optional DropDownWafer lowers the lift pins
            // to reach DropDownReady. A PickReady message from either ready state calls EndPick
            // and then waits for EndPickIsOK before going to Idle.
            Transition((int)PMState.Idle, MSG.PreparePick, FnStartPreparePick, (int)PMState.PreparingPick);
            Transition((int)PMState.PreparingPick, MSG.Abort, FnAbortPreparePick, (int)PMState.Idle);
            Transition((int)PMState.PreparingPick, FSM_MSG.TIMEOUT, FnPreparePickTimeout, (int)PMState.PickReady);
            // A repeated PreparePick has a null handler and keeps the same state, so sending the
            // request again does not restart preparation.
            Transition((int)PMState.PreparingPick, MSG.PreparePick, null, (int)PMState.PreparingPick);
            Transition((int)PMState.PickReady, MSG.Abort, FnAbortPick, (int)PMState.Idle);
            Transition((int)PMState.PickReady, MSG.DropDownWafer, FnStartDropDownWafer, (int)PMState.DroppingDownWafer);
            Transition((int)PMState.PickReady, MSG.PreparePick, null, (int)PMState.PickReady);
            Transition((int)PMState.DroppingDownWafer, FSM_MSG.TIMEOUT, FnDropDownTimeout, (int)PMState.DropDownReady);
            Transition((int)PMState.DropDownReady, MSG.PickReady, FnStartFinishPick, (int)PMState.FinishingPick);
            Transition((int)PMState.PickReady, MSG.PickReady, FnStartFinishPick, (int)PMState.FinishingPick);
            Transition((int)PMState.FinishingPick, FSM_MSG.TIMEOUT, FnFinishPickTimeout, (int)PMState.Idle);

            // From DropDownReady, PreparePlace goes through FnStartSwapPlace, which does not call
            // the chamber's PreparePlace. PreparingPlace then waits on PreparePlaceIsOK exactly as
            // in the normal place path.
            Transition((int)PMState.DropDownReady, MSG.PreparePlace, FnStartSwapPlace, (int)PMState.PreparingPlace);
            Transition((int)PMState.PickReady, MSG.PreparePlace, FnStartPreparePlace, (int)PMState.PreparingPlace);
            Transition((int)PMState.Idle, MSG.PreparePlace, FnStartPreparePlace, (int)PMState.PreparingPlace);
            Transition((int)PMState.PreparingPlace, MSG.Abort, FnAbortPreparePlace, (int)PMState.Idle);
            Transition((int)PMState.PreparingPlace, FSM_MSG.TIMEOUT, FnPreparePlaceTimeout, (int)PMState.PlaceReady);
            Transition((int)PMState.PreparingPlace, MSG.PreparePlace, null, (int)PMState.PreparingPlace);
            // The place handshake mirrors pick. From PlaceReady, LiftUpWafer may raise the lift
            // pins first. A PlaceReady message from PlaceReady or LiftUpReady then calls EndPlace
            // and waits for EndPlaceIsOK before going to Idle.
            Transition((int)PMState.PlaceReady, MSG.LiftUpWafer, FnStartLiftUpWafer, (int)PMState.LiftingUpWafer);
            Transition((int)PMState.LiftingUpWafer, FSM_MSG.TIMEOUT, FnLiftUpTimeout, (int)PMState.LiftUpReady);
            Transition((int)PMState.LiftUpReady, MSG.PlaceReady, FnStartFinishPlace, (int)PMState.FinishingPlace);
            Transition((int)PMState.PlaceReady, MSG.PlaceReady, FnStartFinishPlace, (int)PMState.FinishingPlace);
            Transition((int)PMState.PreparingPlace, MSG.Abort, FnAortPlace, (int)PMState.Idle);
            Transition((int)PMState.PlaceReady, MSG.Abort, FnAortPlace, (int)PMState.Idle);
            Transition((int)PMState.PlaceReady, MSG.PreparePlace, null, (int)PMState.PlaceReady);
            Transition((int)PMState.LiftUpReady, MSG.Abort, FnAortPlace, (int)PMState.Idle);
            Transition((int)PMState.FinishingPlace, FSM_MSG.TIMEOUT, FnFinishPlaceTimeout, (int)PMState.Idle);

            Transition((int)PMState.Idle, MSG.PartialPressure, FnStartPartialPressure, (int)PMState.PartialPressureChecking);
            Transition((int)PMState.PartialPressureChecking, FSM_MSG.TIMEOUT, FnPartialPressureTimeout, (int)PMState.Idle);
            Transition((int)PMState.PartialPressureChecking, MSG.Abort, FnAbortPartialPressure, (int)PMState.Idle);

            Transition((int)PMState.Idle, MSG.VATPerformance, FnStartVATPerformance, (int)PMState.VATPerformanceFinishing);
            Transition((int)PMState.VATPerformanceFinishing, FSM_MSG.TIMEOUT, FnVATPerformanceTimeout, (int)PMState.Idle);
            Transition((int)PMState.VATPerformanceFinishing, MSG.Abort, FnAbortVATPerformance, (int)PMState.Idle);

            // Registered for every state and keeps the state unchanged. FnControlPressure decides
            // from the online flag and the current state whether to start or abort pressure
            // control.
            AnyStateTransition(FSM_MSG.TIMEOUT, FnControlPressure, FSM_STATE.SAME);

            Running = true;

            // Registers this module as a wafer location; FnError later updates slot 0 of it.
            Singleton<WaferManager>.Instance.SubscribeLocation(Module, 1);
        }

        /// <summary>
        /// Publishes status values, maps operation names to state-machine messages and creates the
        /// statistics items. It returns true in every case.
        /// </summary>
        protected override bool Init()
        {
            // These IgnoreSaveDB entries are live values. The RfOnTime and BiasRfOnTime entries
            // further down carry SaveDB instead.
            DATA.Subscribe($"{Module}.FsmState", () => (PMState)fsm.State, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe($"{Module}.FsmPrevState", () => ((PMState)fsm.PrevState).ToString(), SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe($"{Module}.FsmLastMessage", () => ((MSG)fsm.LastMsg).ToString(), SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe($"{Module}.PartialPressureCounter", () => _pmPartialPressureRoutine.counter, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe($"{Module}.VATPerformanceCounter", () => _pmVATPerformanceRoutine.counter, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            // The result texts are built from each routine's m_sb on every read, so they show the
            // routine's current text at that moment.
            DATA.Subscribe($"{Module}.VATPerformanceResult", () => _pmVATPerformanceRoutine?.m_sb.ToString(), SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe($"{Module}.PartialPressureResult", () => _pmPartialPressureRoutine?.m_sb.ToString(), SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe($"{Module}.MFCCalibrationDatas", () => _gasVerificationRoutine?._MFCCalibrationDatas, SubscriptionAttribute.FLAG.IgnoreSaveDB);

            DATA.Subscribe($"{Module}.IsIdle", () => IsIdle);
            DATA.Subscribe($"{Module}.IsAlarm", () => IsError);
            DATA.Subscribe($"{Module}.IsBusy", () => IsBusy);
            DATA.Subscribe($"{Module}.IsInit", () => IsInit);

            DATA.Subscribe($"{Module}.IsOnline", () => _isOnline);

            // Picks the vent routine's flag with the same PMC/PMD rule that FnStartVent uses, so
            // the flag comes from the routine that is actually running.
            DATA.Subscribe($"{Module}.VentingFlag", () => ChamberType == JetChamber.PMC || ChamberType == JetChamber.PMD ? _venusVentRoutine.VentingFlag : _ventRoutine.VentingFlag, SubscriptionAttribute.FLAG.IgnoreSaveDB);

            // currentRecipeResult also supplies the recipe name that TimeToReady and
            // FnProcessTimeout use as a key into _dictRecipeTime.
            DATA.Subscribe($"{Module}.CurrentRecipeResult", () => _processRoutine.currentRecipeResult, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe($"{Module}.LeakCheck.Step", () => _leakCheckRoutine.CurrentStep, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe($"{Module}.GasLeakCheck.Step", () => _gasBoxLeakCheckRoutine.CurrentStep, SubscriptionAttribute.FLAG.IgnoreSaveDB);

            DATA.Subscribe($"{Module}.IsInclude", () => IsInclude, SubscriptionAttribute.FLAG.IgnoreSaveDB);

            // Every operation handler below, apart from ManualEndStep, include/exclude and
            // SubscribeStatsData, goes through CheckToPostMessage. A command that is not valid in
            // the current state is therefore logged as a warning and not posted.
            OP.Subscribe($"{Module}.{RtOperation.PM_GasFlowing}", (cmd, args) => CheckToPostMessage(MSG.GasFlow, args));
            OP.Subscribe($"{Module}.{RtOperation.PM_RFOn}", (cmd, args) => CheckToPostMessage(MSG.RfPower, args));
            OP.Subscribe($"{Module}.Home", (cmd, args) => CheckToPostMessage(MSG.Home));
            OP.Subscribe($"{Module}.{RtOperation.PM_PumpDown}", (cmd, args) => CheckToPostMessage(MSG.Pump));
            OP.Subscribe($"{Module}.{RtOperation.PM_VentAtm}", (cmd, args) => CheckToPostMessage(MSG.Vent));
            OP.Subscribe($"{Module}.{RtOperation.PM_PreLaunchPump}", (cmd, args) => CheckToPostMessage(MSG.LaunchPump));
            OP.Subscribe($"{Module}.{RtOperation.PM_WaitProceedPump}", (cmd, args) => CheckToPostMessage(MSG.LaunchTurboPump));
            OP.Subscribe($"{Module}.{RtOperation.PM_PumpLoadLock}", (cmd, args) => CheckToPostMessage(MSG.PumpLoadLock));
            OP.Subscribe($"{Module}.{RtOperation.PM_VentLoadLock}", (cmd, args) => CheckToPostMessage(MSG.VentLoadLock));
            OP.Subscribe($"{Module}.{RtOperation.PM_PurgeLoadLock}", (cmd, args) => CheckToPostMessage(MSG.PurgeLoadLock));
            OP.Subscribe($"{Module}.{RtOperation.PM_CyclePurge}", (cmd, args) => CheckToPostMessage(MSG.CyclePurge));
            OP.Subscribe($"{Module}.{RtOperation.PM_LeakCheck}", (cmd, args) => CheckToPostMessage(MSG.LeakCheck, args));
            OP.Subscribe($"{Module}.{RtOperation.PM_SoakLeakCheck}", (cmd, args) => CheckToPostMessage(MSG.GasLeakCheck, args));
            // Operation arguments pass through unchanged as the message parameters, so FnRunRecipe
            // and FnStartMFCVerification receive them as their param arrays.
            OP.Subscribe($"{Module}.{RtOperation.PM_ExecuteRecipe}", (cmd, args) => CheckToPostMessage(MSG.RunRecipe, args));
            OP.Subscribe($"{Module}.{RtOperation.PM_Reset}", (cmd, args) => CheckToPostMessage(MSG.Reset));
            OP.Subscribe($"{Module}.{RtOperation.PM_Abort}", (cmd, args) => CheckToPostMessage(MSG.Abort));
            OP.Subscribe($"{Module}.{RtOperation.PM_LLPick}", (cmd, args) => CheckToPostMessage(MSG.LLPick));
            OP.Subscribe($"{Module}.{RtOperation.PM_LLPlace}", (cmd, args) => CheckToPostMessage(MSG.LLPlace));
            OP.Subscribe($"{Module}.{RtOperation.PM_MFCVerification}", (cmd, args) => CheckToPostMessage(MSG.MFCVerification, args));


            // Only the first two arguments are forwarded, and three for VATPerformanceTest. With
            // fewer arguments, indexing args throws before anything is posted.
            OP.Subscribe($"{Module}.PartialPressureTest", (cmd, args) => CheckToPostMessage(MSG.PartialPressure, new object[] { args[0], args[1] }));
            OP.Subscribe($"{Module}.VATPerformanceTest", (cmd, args) => CheckToPostMessage(MSG.VATPerformance, new object[] { args[0], args[1], args[2] }));


            // Wraps args[0] alone as the gas-line purge routine's parameter array.
            OP.Subscribe($"{Module}.GasLinePurge", (cmd, args) => CheckToPostMessage(MSG.GasLinePurge, new object[] { args[0] }));
            // Sets the process routine's manual end-step flag directly, without any state check,
            // so it is accepted in every state.
            OP.Subscribe($"{Module}.ManualEndStep", (cmd, args) => ManualEndStep());
            OP.Subscribe($"{Module}.{RtOperation.PM_StartClean}", (cmd, args) => CheckToPostMessage(MSG.Clean, args));
            OP.Subscribe($"{Module}.{RtOperation.PM_LineOn}", (cmd, args) => CheckToPostMessage(MSG.Online));
            OP.Subscribe($"{Module}.{RtOperation.PM_LineOff}", (cmd, args) => CheckToPostMessage(MSG.Offline));
            OP.Subscribe($"{Module}.{RtOperation.PM_Error}", (cmd, args) => CheckToPostMessage(MSG.Error));
            // Include and Exclude post no message. They change IsInclude immediately, and they
            // return false without a change while the chamber is online.
            OP.Subscribe($"{Module}.{RtOperation.PM_ChamberInclude}", (cmd, args) => FnSetInclude());
            OP.Subscribe($"{Module}.{RtOperation.PM_ChamberExclude}", (cmd, args) => FnSetExclude());

            // Adds a statistics item at run time, named by args[0] and labelled by args[1]. It
            // returns true in every case.
            OP.Subscribe($"{Module}.SubscribeStatsData", (cmd, args) => { Singleton<StatsDataManager>.Instance.Subscribe(args[0].ToString(), args[1].ToString()); return true; });

            // Processed-wafer and pump-time items are created for every chamber; the RF items are
            // created only when the chamber reports the matching RF capability.
            Singleton<StatsDataManager>.Instance.Subscribe($"{Module}.ProcessedWaferCount", "Processed Wafer Count", 0, 0, false, 0, false, true);
            if (_chamber.IsRFAble())
            {
                Singleton<StatsDataManager>.Instance.Subscribe($"{Module}.RfOnTime", "Rf On Time");
            }
            if (_chamber.IsBiasRFAble())
            {
                Singleton<StatsDataManager>.Instance.Subscribe($"{Module}.BiasRfOnTime", "Bias  Rf On Time");
            }
            Singleton<StatsDataManager>.Instance.Subscribe($"{Module}.PumpOnTime", "Pump On Time");

            _statProcessedWafer = Singleton<StatsDataManager>.Instance.GetItem($"{Module}.ProcessedWaferCount");
            _statRfOnTime = Singleton<StatsDataManager>.Instance.GetItemRFAndPump($"{Module}.RfOnTime");
            if (_chamber.IsBiasRFAble())
            {
                _statBiasRfOnTime = Singleton<StatsDataManager>.Instance.GetItemRFAndPump($"{Module}.BiasRfOnTime");
            }
            // Reads the counter item's current value, so increments made in FnProcessTimeout and
            // FnAbortProcess show up here.
            DATA.Subscribe($"{Module}.WaferCounter", () => { return _statProcessedWafer.Value; });
            if (_chamber.IsRFAble())
            {
                DATA.Subscribe($"{Module}.RfOnTime", () => { return Singleton<StatsDataManager>.Instance.GetRFPumpTotalTime($"{Module}.RfOnTime"); }, SubscriptionAttribute.FLAG.SaveDB);
            }
            if (_chamber.IsBiasRFAble())
            {
                DATA.Subscribe($"{Module}.BiasRfOnTime", () => { return Singleton<StatsDataManager>.Instance.GetRFPumpTotalTime($"{Module}.BiasRfOnTime"); }, SubscriptionAttribute.FLAG.SaveDB);
            }
            // Only the ThreeType configuration listens to module error interrupts. The handler
            // receives events for every module, and PMErrorInterrupt ignores those for other
            // modules.
            if (RtInstance.ConfigType == Venus_Core.ConfigType.ThreeType)
            {
                LOG.ModuleErrorInterrupt += (ModuleName pmname, eEvent id) =>
                {
                    PMErrorInterrupt(pmname, id);
                };
            }

            return true;
        }

        /// <summary>
        /// Handles interrupt events for this module. The two RPC_PLSAD arm events only take it
        /// offline, and the two PLSADRPC arm events also abort a running Process or Clean. Events
        /// in stopEntityId post Error; any other event is ignored.
        /// </summary>
        private void PMErrorInterrupt(ModuleName pmname, eEvent eEventid)
        {
            if (pmname != Module)
                return;
            if (eEventid == eEvent.ERR_RPC_PLSAD_IN_ARM_IS_ENABLED||eEventid==eEvent.ERR_RPC_PLSAD_OUT_ARM_IS_ENABLED)
            {
                _isOnline = false;
                return;
            }
            if (eEventid == eEvent.ERR_PLSADRPC_IN_ARM_IS_ENABLED||eEventid== eEvent.ERR_PLSADRPC_OUT_ARM_IS_ENABLED)
            {
                // Abort from Process or Clean goes to Idle through FnAbortProcess. The online flag
                // is cleared right after the post whether or not the post was accepted.
                if (fsm.State == (int)PMState.Process || fsm.State == (int)PMState.Clean)
                    CheckToPostMessage(MSG.Abort);
                _isOnline = false;
                return;
            }
            if(stopEntityId.Contains(eEventid))
            {
                // Error is not posted again while already in Error, so repeated interrupts do not
                // run FnError a second time.
                if (fsm.State != (int)PMState.Error)
                {
                    CheckToPostMessage(MSG.Error);
                }
            }
        }

        private bool ManualEndStep()
        {
            _processRoutine.isMaualEndStep = true;
            return true;
        }
        /// <summary>
        /// Posts msg with args only when fsm.FindTransition has an entry for the current state and
        /// msg. Otherwise it logs a warning naming the state and message and returns false. A true
        /// result means the message was posted, not that it has completed.
        /// </summary>
        private bool CheckToPostMessage(MSG msg, params object[] args)
        {
            if (!fsm.FindTransition(fsm.State, (int)msg))
            {
                EV.PostWarningLog(Module.ToString(), eEvent.WARN_ROUTER, $"{Module} is in {(PMState)fsm.State} state，can not do {msg}");
                return false;
            }

            fsm.PostMsg((int)msg, args);
            return true;
        }

        /// <summary>
        /// Handles only Home and Offline; any other name returns FSM_MSG.NONE. For those two names
        /// the message id is returned whether or not CheckToPostMessage accepted the message.
        /// </summary>
        public int Invoke(string function, params object[] args)
        {
            switch (function)
            {
                case "Home":
                    CheckToPostMessage(MSG.Home);
                    return (int)MSG.Home;
                case "Offline":
                    CheckToPostMessage(MSG.Offline);
                    return (int)MSG.Offline;
                default:
                    return (int)FSM_MSG.NONE;
            }
        }

        //Acked表示动作已经完成
        public bool CheckAcked(int msg)
        {
            // Pass an id returned by Invoke or an Invoke* method; the answer comes from
            // fsm.CheckExecuted for that id.
            return fsm.CheckExecuted(msg);
        }

        /// <summary>
        /// Clears all learned recipe durations, so TimeToReady returns its large default until
        /// later runs refill the dictionary. Under ThreeType it does nothing.
        /// </summary>
        public void ResetRecipeTime()
        {
            if (RtInstance.ConfigType == Venus_Core.ConfigType.ThreeType)
                return;
            _dictRecipeTime.Clear();
        }

        public bool IsPrepareTransferReady(ModuleName robot, EnumTransferType type, int slot, Hand blade)
        {
            return false;
        }
        /// <summary>
        /// Each overload packs the transfer type as text, followed by any extra values in order,
        /// and returns MSG.PrepareTransfer on acceptance or FSM_MSG.NONE on refusal. robot and slot
        /// are not forwarded.
        /// </summary>
        public int InvokePrepareTransfer(ModuleName robot, EnumTransferType type, int slot)
        {
            return CheckToPostMessage(MSG.PrepareTransfer, type.ToString()) ? (int)MSG.PrepareTransfer : (int)FSM_MSG.NONE;
        }
        public int InvokePrepareTransfer(ModuleName robot, EnumTransferType type, int slot, float temp)
        {
            return CheckToPostMessage(MSG.PrepareTransfer, type.ToString(), temp) ? (int)MSG.PrepareTransfer : (int)FSM_MSG.NONE;
        }
        public int InvokePrepareTransfer(ModuleName robot, EnumTransferType type, int slot, float temp, WaferSize size)
        {
            return CheckToPostMessage(MSG.PrepareTransfer, type.ToString(), temp, size) ? (int)MSG.PrepareTransfer : (int)FSM_MSG.NONE;
        }
        /// <summary>
        /// Same acceptance rule as InvokePrepareTransfer; only the transfer type text is posted.
        /// </summary>
        public int InvokePostTransfer(ModuleName robot, EnumTransferType type, int slot)
        {
            return CheckToPostMessage(MSG.PostTransfer, type.ToString()) ? (int)MSG.PostTransfer : (int)FSM_MSG.NONE;
        }

        /// <summary>
        /// Parameters reach FnRunRecipe as recipeName, waferID, recipeType in that order; the Clean
        /// state is entered instead of Process.
        /// </summary>
        public int InvokeClean(string recipeName, string waferID, RecipeType recipeType)
        {
            return CheckToPostMessage(MSG.Clean, recipeName, waferID, recipeType) ? (int)MSG.Clean : (int)FSM_MSG.NONE;
        }

        public int InvokeProcess(string recipeName, string waferID, RecipeType recipeType)
        {
            return CheckToPostMessage(MSG.RunRecipe, recipeName, waferID, recipeType) ? (int)MSG.RunRecipe : (int)FSM_MSG.NONE;
        }

        /// <summary>
        /// The float is posted as a double, so any handler of Heat receives a boxed double.
        /// </summary>
        public int InvokePreHeat(float temperature)
        {
            return CheckToPostMessage(MSG.Heat, (double)temperature) ? (int)MSG.Heat : (int)FSM_MSG.NONE;
        }

        /// <summary>
        /// Uses PostMsg directly, so no state check or refusal warning happens here, unlike the
        /// other Invoke methods.
        /// </summary>
        public void InvokeReset()
        {
            PostMsg(MSG.Reset);
        }

        public void SetAuto()
        {
            _AutoMode = AutoFlag.Auto;
        }

        AutoFlag _AutoMode;

        /// <summary>
        /// Refuses during PreProcess, Process or PostProcess. Otherwise it switches to manual and,
        /// if the chamber is online, logs a warning and takes it offline.
        /// </summary>
        private bool FnSetManual(object[] param)
        {
            //state post a message to change state
            if (fsm.State == (int)PMState.PreProcess || fsm.State == (int)PMState.Process || fsm.State == (int)PMState.PostProcess)
            {
                EV.PostWarningLog(Module.ToString(), $"{Module} is in {(PMState)fsm.State}，can not do SetAutoMode");
                return false;
            }
            _AutoMode = AutoFlag.Manual;

            if (IsOnline)
            {
                EV.PostWarningLog(Module.ToString(), $"{Module} is online，change to offline due to the chamber change to manual mode");
                _isOnline = false;
            }
            return true;
        }

        private bool _isOnline = false;
        private bool FnSetInclude()
        {
            if (IsOnline)
            {
                LOG.Write(eEvent.ERR_ROUTER, Module, $"{Module} is online，can not set Include");
                return false;
            }

            IsInclude = true;
            LOG.Write(eEvent.INFO_ROUTER, Module, $"{Module}  Set Include Success");

            return true;
        }

        private bool FnSetExclude()
        {

            if (IsOnline)
            {
                LOG.Write(eEvent.ERR_ROUTER, Module, $"{Module} is online，can not set Exclude");
                return false;
            }

            IsInclude = false;
            LOG.Write(eEvent.INFO_ROUTER, Module, $"{Module}  Set Exclude Success");

            return true;
        }
        /// <summary>
        /// Runs three checks in order: the chamber is included, HomeIsOK passes (its out text names
        /// the failing item in the log), and the slit door is closed. The first failing check logs
        /// and returns false, which leaves the chamber offline.
        /// </summary>
        private bool FnSetOnline(object[] param)
        {
            if (RouteManager.IsATMMode)
            {
                LOG.Write(eEvent.ERR_ROUTER, Module, $"{Module} control pressure fail,due to ATM Mode");
            }

            if (!IsInclude)
            {
                LOG.Write(eEvent.ERR_ROUTER, Module, $"{Module} is excluded，can not be put online");
                return false;
            }

            if (!_chamber.HomeIsOK(out var homeName))
            {
                LOG.Write(eEvent.ERR_ROUTER, Module, $"{Module} {homeName}，can not be put online");
                return false;
            }

            if (!_chamber.CheckSlitDoorClose())
            {
                EV.PostWarningLog(Module.ToString(), $"{Module} slit door is open，can not set online.");
                return false;
            }

            _isOnline = true;
            return true;
        }

        private bool FnSetOffline(object[] param)
        {
            _isOnline = false;
            return true;
        }

        /// <summary>
        /// Read-through views of the chamber device, evaluated on every access.
        /// </summary>
        public bool IsSlitDoorOpen => _chamber.CheckSlitDoorOpen();
        public bool IsSlitDoorClose => _chamber.CheckSlitDoorClose();
        public bool LiftPinIsDown => _chamber.LiftPinIsDown;
        public bool LiftPinIsUp => _chamber.LiftPinIsUp;
        public double ChamberPressure => _chamber.ChamberPressure;
        public double ProcessPressure => _chamber.ProcessPressure;
        public bool IsVac => _chamber.IsVAC;
        public bool IsAtm => _chamber.IsATM;
        public float ChamberTemperature => _chamber.ChamberTemperature;
        /// <summary>
        /// Estimated remaining run time. It is computed only in Process or Clean, with the route
        /// manager in auto mode, the chamber online and a stored duration for the current recipe.
        /// Example: stored 120000 and ElapsedTime 45000 give 75000, and ElapsedTime 130000 gives 0
        /// through Math.Max. Every other case returns int.MaxValue / 2, which is 1073741823.
        /// </summary>
        public override int TimeToReady
        {
            get
            {
                var state = (PMState)fsm.State;
                if (state == PMState.Clean || state == PMState.Process)
                {
                    if (Singleton<RouteManager>.Instance.IsAutoMode && IsOnline)
                        if(_dictRecipeTime.ContainsKey(_processRoutine.currentRecipeResult.RecipeName))
                        {
                            return Math.Max(_dictRecipeTime[_processRoutine.currentRecipeResult.RecipeName] - fsm.ElapsedTime, 0);
                        }
                }
                return int.MaxValue / 2;
            }
        }
        #region state router

        public bool Check(int msg, out string reason, object[] objs)
        {
            reason = "";
            return true;
        }

        bool FnIdle(object[] objs)
        {
            Running = false;

            return true;
        }

        bool fEnterError(object[] objs)
        {
            return true;
        }

        /// <summary>
        /// The ready-state hooks below only set Status. The exchange states DropDownReady and
        /// LiftUpReady both report Exchange_Ready.
        /// </summary>
        bool fnEnterPickReady(object[] objs)
        {
            Status = PMStatus.Ready_For_Pick;
            return true;
        }

        bool fnExitPickReady(object[] objs)
        {
            Status = PMStatus.Not_Ready;
            return true;
        }

        bool fnEnterPlaceReady(object[] objs)
        {
            Status = PMStatus.Ready_For_Place;
            return true;
        }

        bool fnExitPlaceReady(object[] objs)
        {
            Status = PMStatus.Not_Ready;
            return true;
        }

        bool fnEnterDropDownReady(object[] objs)
        {
            Status = PMStatus.Exchange_Ready;
            return true;
        }

        bool fnExitDropDownReady(object[] objs)
        {
            Status = PMStatus.Not_Ready;
            return true;
        }

        bool fnEnterLiftUpReady(object[] objs)
        {
            Status = PMStatus.Exchange_Ready;
            return true;
        }
        /// <summary>
        /// Invoked on entering either leak-check state; its counterpart runs on leaving it.
        /// </summary>
        bool fnEnterLeakCheck(object[] objs)
        {
            _chamber.SetLeakCheckMode(true);
            return true;
        }
        bool fnExitLeakCheck(object[] objs)
        {
            _chamber.SetLeakCheckMode(false);
            return true;
        }
        bool fnExitLiftUpReady(object[] objs)
        {
            Status = PMStatus.Not_Ready;
            return true;
        }

        bool FnAlarm(object[] objs)
        {
            int state = fsm.State;

            return true;
        }

        /// <summary>
        /// Runs when Error is posted from any state. It stops Running, takes the chamber offline
        /// and tells the chamber it is in error. If the machine was in a processing state, it also
        /// marks slot 0's wafer Error_Processed.
        /// </summary>
        bool FnError(object[] objs)
        {
            Running = false;

            _isOnline = false;

            _chamber.PMInError();

            if (IsProcessing)
                Singleton<WaferManager>.Instance.UpdateWaferProcessStatus(Module, 0, EnumWaferProcessStatus.Error_Processed);

            return true;
        }

        /// <summary>
        /// Calls _debugRoutine on each Init tick and keeps the machine in Init.
        /// </summary>
        bool FnTimeout(object[] objs)
        {
            _debugRoutine();

            return true;
        }

        bool FnIdleTimeout(object[] objs)
        {
            _chamber.CheckIdleInterlock(0);
            return true;
        }

        bool FnErrorTimeout(object[] objs)
        {
            _chamber.CheckIdleInterlock(0);
            return true;
        }

        #region 系统刚启动执行的home

        /// <summary>
        /// Accepted only when the home routine reports Running after Start; any other result makes
        /// the handler return false.
        /// </summary>
        bool FnStartHome(object[] objs)
        {
            return _home.Start() == RState.Running;
        }

        /// <summary>
        /// Polling rule shared by every routine monitor below. Failed or Timeout post Error and
        /// return false, End returns true so the state moves to its target, and any other result
        /// returns false so polling continues.
        /// </summary>
        bool FnMonitorHome(object[] objs)
        {
            RState ret = _home.Monitor();
            if (ret == RState.Failed || ret == RState.Timeout)
            {
                PostMsg(MSG.Error);
                return false;
            }
            else if (ret == RState.End)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Stops the home routine; the transition then goes to Idle even though homing did not
        /// finish.
        /// </summary>
        bool FnAbortHome(object[] objs)
        {
            _home.Abort();

            return true;
        }

        #endregion

        /// <summary>
        /// LaunchingPump is entered only if the dry pump routine reports Running after Start.
        /// </summary>
        bool FnLaunchPump(object[] param)
        {
            return _startDryPumpRoutine.Start() == RState.Running;
        }

        bool FnLaunchPumpTimeout(object[] param)
        {
            RState ret = _startDryPumpRoutine.Monitor();
            if (ret == RState.Failed || ret == RState.Timeout)
            {
                PostMsg(MSG.Error);
                return false;
            }
            else if (ret == RState.End)
                return true;
            else
                return false;
        }

        bool FnAbortStartPumping(object[] param)
        {
            _startDryPumpRoutine.Abort();

            return true;
        }

        bool FnLaunchTurboPump(object[] param)
        {
            return _startTurboPumpRoutine.Start() == RState.Running;
        }

        /// <summary>
        /// Same polling rule as FnMonitorHome, applied to the turbo pump routine.
        /// </summary>
        bool FnLaunchTurboPumpTimeout(object[] param)
        {
            RState ret = _startTurboPumpRoutine.Monitor();
            if (ret == RState.Failed || ret == RState.Timeout)
            {
                PostMsg(MSG.Error);
                return false;
            }
            if (ret == RState.End)
                return true;
            else
                return false;
        }

        bool FnAbortStartTurboPumping(object[] param)
        {
            _startTurboPumpRoutine.Abort();
            return true;
        }

        /// <summary>
        /// PMC and PMD chambers use the Venus vent routine, and every other chamber type uses the
        /// standard one. FnVentTimeout, FnAbortVent, FnVentToPumping and VentingFlag apply the same
        /// split.
        /// </summary>
        bool FnStartVent(object[] param)
        {
            if (ChamberType == JetChamber.PMC || ChamberType == JetChamber.PMD)
            {
                return _venusVentRoutine.Start() == RState.Running;
            }
            else
            {
                return _ventRoutine.Start() == RState.Running;
            }
        }

        /// <summary>
        /// Must poll the same routine that FnStartVent started, which is why the chamber-type test
        /// is repeated here.
        /// </summary>
        bool FnVentTimeout(object[] param)
        {
            RState ret;
            if (ChamberType == JetChamber.PMC || ChamberType == JetChamber.PMD)
            {
                ret = _venusVentRoutine.Monitor();
            }
            else
            {
                ret = _ventRoutine.Monitor();
            }

            if (ret == RState.Failed || ret == RState.Timeout)
            {
                PostMsg(MSG.Error);
                return false;
            }
            else if (ret == RState.End)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Stops whichever vent routine is active, then starts the shared pump-down routine with
        /// the same parameters.
        /// </summary>
        bool FnVentToPumping(object[] param)
        {
            if (ChamberType == JetChamber.PMC || ChamberType == JetChamber.PMD)
            {
                _venusVentRoutine.Abort();
            }
            else
            {
                _ventRoutine.Abort();
            }
            return FnStartPumpDown(param);
        }

        bool FnAbortVent(object[] param)
        {
            if (ChamberType == JetChamber.PMC || ChamberType == JetChamber.PMD)
            {
                _venusVentRoutine.Abort();
            }
            else
            {
                _ventRoutine.Abort();
            }
            return true;
        }

        bool FnStartPumpDown(object[] param)
        {
            return _pumpRoutine.Start() == RState.Running;
        }

        bool FnPumpDownTimeout(object[] param)
        {
            RState ret = _pumpRoutine.Monitor();
            if (ret == RState.Failed || ret == RState.Timeout)
            {
                PostMsg(MSG.Error);
                return false;
            }
            else if (ret == RState.End)
                return true;
            else
                return false;
        }

        bool FnAbortPumping(object[] param)
        {
            _pumpRoutine.Abort();

            return true;
        }

        /// <summary>
        /// Stops the pump-down routine, then starts the vent routine that matches the chamber type.
        /// </summary>
        bool FnPumpingToVent(object[] param)
        {
            _pumpRoutine.Abort();

            return FnStartVent(param);
        }

        bool FnStartPurge(object[] param)
        {
            return _purgeRoutine.Start() == RState.Running;
        }

        bool FnPurgeTimeout(object[] param)
        {
            RState ret = _purgeRoutine.Monitor();
            if (ret == RState.Failed || ret == RState.Timeout)
            {
                PostMsg(MSG.Error);
                return false;
            }
            else if (ret == RState.End)
                return true;
            else
                return false;
        }

        bool FnAbortPurge(object[] param)
        {
            _purgeRoutine.Abort();

            return true;
        }

        /// <summary>
        /// Receives the one-element parameter array built from the operation's first argument.
        /// </summary>
        bool FnStartGasLinePurge(object[] param)
        {
            return _gaslinePurgeRoutine.Start(param) == RState.Running;
        }

        bool FnGasLinePurgeTimeout(object[] param)
        {
            RState ret = _gaslinePurgeRoutine.Monitor();
            if (ret == RState.Failed || ret == RState.Timeout)
            {
                PostMsg(MSG.Error);
                return false;
            }
            if (ret == RState.End)
                return true;
            else
                return false;
        }

        bool FnAbortGasLinePurge(object[] param)
        {
            _gaslinePurgeRoutine.Abort();

            return true;
        }

        /// <summary>
        /// The operation's arguments are passed through to the leak-check routine's Start.
        /// </summary>
        bool FnStartPMLeakCheck(object[] param)
        {
            return _leakCheckRoutine.Start(param) == RState.Running;
        }

        bool FnPMLeakCheckTimeout(object[] param)
        {
            RState ret = _leakCheckRoutine.Monitor();
            if (ret == RState.Failed || ret == RState.Timeout)
            {
                PostMsg(MSG.Error);
                return false;
            }
            else if (ret == RState.End)
                return true;
            else
                return false;
        }

        bool FnAbortPMLeakCheck(object[] param)
        {
            _leakCheckRoutine.Abort();

            return true;
        }

        bool FnStartGasBoxLeakCheck(object[] param)
        {
            return _gasBoxLeakCheckRoutine.Start(param) == RState.Running;
        }

        bool FnGasBoxLeakCheckTimeout(object[] param)
        {
            RState ret = _gasBoxLeakCheckRoutine.Monitor();
            if (ret == RState.Failed || ret == RState.Timeout)
            {
                PostMsg(MSG.Error);
                return false;
            }
            else if (ret == RState.End)
                return true;
            else
                return false;
        }

        bool FnAbortGasBoxLeakCheck(object[] param)
        {
            _gasBoxLeakCheckRoutine.Abort();

            return true;
        }

        /// <summary>
        /// Starts the process routine with recipeName, waferID and recipeType, or with the
        /// operation's arguments. Failed or Timeout from Start posts Error. The transition is
        /// accepted only when Start reports Running, so any other result, End included, keeps the
        /// machine in Idle.
        /// </summary>
        bool FnRunRecipe(object[] param)
        {
            var ret = _processRoutine.Start(param);
            if (ret == RState.Failed || ret == RState.Timeout)
            {
                PostMsg(MSG.Error);
                return false;
            }
            else
                return ret == RState.Running;
        }

        /// <summary>
        /// Polled in Process and Clean. It first runs the idle interlock check with 500, then polls
        /// the routine and records a precalculated duration the first time a recipe name appears.
        /// On End it stamps the completion time, counts the wafer and stores the measured elapsed
        /// time.
        /// </summary>
        bool FnProcessTimeout(object[] param)
        {
            _chamber.CheckIdleInterlock(500);

            RState ret = _processRoutine.Monitor();
            // Example: a recipe precalculated at 90 is stored as 90000 on its first poll. Later
            // runs with the same name skip this step because the key already exists.
            if (_processRoutine.CurrentRunningRecipe != null && _processRoutine.CurrentRecipePreCalculateRunningTime != 0 && !_dictRecipeTime.ContainsKey(_processRoutine.CurrentRunningRecipe))
            {
                _dictRecipeTime.Add(_processRoutine.CurrentRunningRecipe, _processRoutine.CurrentRecipePreCalculateRunningTime * 1000);
            }
            if (ret == RState.Failed || ret == RState.Timeout)
            {
                PostMsg(MSG.Error);
                return false;
            }
            else if (ret == RState.End)
            {
                _lastProcessDone = DateTime.Now;
                // The count is raised only if fsm.State is one of the IsProcessing states; Clean
                // is not among them.
                if (IsProcessing)
                    Singleton<StatsDataManager>.Instance.Increase(_statProcessedWafer.Name, 1);

                // Replaces the estimate with the measured ElapsedTime. For example, 90000 becomes
                // 95000 if the run took 95000, so the next TimeToReady for this recipe uses the
                // real duration. The key comes from currentRecipeResult rather than
                // CurrentRunningRecipe.
                _dictRecipeTime[_processRoutine.currentRecipeResult.RecipeName] = fsm.ElapsedTime;

                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Counts an aborted run toward the processed-wafer statistic before aborting the routine.
        /// </summary>
        bool FnAbortProcess(object[] param)
        {
            Singleton<StatsDataManager>.Instance.Increase(_statProcessedWafer.Name, 1);

            _processRoutine.Abort();

            return true;
        }


        /// <summary>
        /// The operation's arguments are passed to the gas-flow routine's Start.
        /// </summary>
        bool FnStartGasFlow(object[] param)
        {
            return _gasFlowRoutine.Start(param) == RState.Running;
        }

        bool FnGasFlowTimeout(object[] param)
        {
            RState ret = _gasFlowRoutine.Monitor();
            if (ret == RState.Failed || ret == RState.Timeout)
            {
                PostMsg(MSG.Error);
                return false;
            }
            else if (ret == RState.End)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Stop, Abort and a repeated GasFlow all end the same way: the gas-flow routine is aborted
        /// and the machine returns to Idle.
        /// </summary>
        bool FnStopGasFlow(object[] param)
        {
            _gasFlowRoutine.Abort();

            return true;
        }

        bool FnAbortGasFlow(object[] param)
        {
            _gasFlowRoutine.Abort();

            return true;
        }

        bool FnStartRfPower(object[] param)
        {
            return _rfPowerRoutine.Start(param) == RState.Running;
        }

        bool FnRfPowerTimeout(object[] param)
        {
            RState ret = _rfPowerRoutine.Monitor();
            if (ret == RState.Failed || ret == RState.Timeout)
            {
                PostMsg(MSG.Error);
                return false;
            }
            else if (ret == RState.End)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Besides aborting RF, stops any gas flow left on by the gas-flow routine, which covers
        /// the path from GasFlowing to RfPowering.
        /// </summary>
        bool FnAbortRfPower(object[] param)
        {
            _rfPowerRoutine.Abort();
            if (_gasFlowRoutine._gasStatus)
            {
                _gasFlowRoutine.StopFlow();
            }
            return true;
        }

        bool FnStartMFCVerification(object[] param)
        {
            _gasVerificationRoutine.Init((string)param[0], Convert.ToDouble(param[1]), (int)param[2]);
            return _gasVerificationRoutine.Start(param) == RState.Running;
        }

        bool FnMFCVerificationTimeout(object[] param)
        {
            RState ret = _gasVerificationRoutine.Monitor();
            if (ret == RState.Failed || ret == RState.Timeout)
            {
                PostMsg(MSG.Error);
                return false;
            }
            else if (ret == RState.End)
                return true;
            else
                return false;
        }

        bool FnAbortMFCVerification(object[] param)
        {
            _gasVerificationRoutine.Abort();
            return true;
        }

        /// <summary>
        /// Starts chamber pressure control once when the chamber is online and not in Process or
        /// Clean, and aborts it once when that stops being true; ATM mode skips both. The latch is
        /// cleared before the valve and turbo checks, so a failed check logs once and is not
        /// retried until the else branch resets the latch.
        /// </summary>
        bool FnControlPressure(object[] param)
        {
            if (RouteManager.IsATMMode)
            {
                return true;
            }
            if (IsOnline && fsm.State != (int)PMState.Process && fsm.State != (int)PMState.Clean)
            {
                if (startControlPressureFlag)
                {
                    startControlPressureFlag = false;
                    // Requires a pendulum valve position above 0 and a running turbo pump before
                    // the start call.
                    if (_chamber.GetPVPosition() <= 0)
                    {
                        LOG.Write(eEvent.ERR_ROUTER, Module, $"{Module} control pressure fail,due to pendulum valve is not Open");
                        return false;
                    }
                    if (!_chamber.IsTurboPumpRunning)
                    {
                        LOG.Write(eEvent.ERR_ROUTER, Module, $"{Module} control pressure fail,due to turbo pump is not Open");
                        return false;
                    }
                    _controlPressureSetPoint = SC.GetValue<int>($"{Module}.ControlPressureSetPoint");
                    _controlFlowSetPoint = SC.GetValue<int>($"{Module}.ControlPressureN2FlowSetPoint");
                    _chamber.StartControlPressure(_controlPressureSetPoint, _controlFlowSetPoint);
                }
            }
            else
            {
                // Reached when offline or during Process or Clean. AbortControlPressure is called
                // only if the latch shows that a start was attempted.
                if (!startControlPressureFlag)
                {
                    _chamber.AbortControlPressure();
                    startControlPressureFlag = true;
                }
            }
            return true;
        }
        /// <summary>
        /// Asks the chamber to prepare for a pick. A false result logs and keeps the machine in
        /// Idle.
        /// </summary>
        bool FnStartPreparePick(object[] param)
        {
            if (!_chamber.PreparePick())
            {
                LOG.Write(eEvent.ERR_DEVICE_INFO, Module, "Prepare Pick failed");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Polled until the chamber reports preparation done, at which point the machine enters
        /// PickReady.
        /// </summary>
        bool FnPreparePickTimeout(object[] param)
        {
            return _chamber.PreparePickIsOK();
        }

        /// <summary>
        /// Abort commands no hardware here; the machine just returns to Idle.
        /// </summary>
        bool FnAbortPreparePick(object[] param)
        {
            return true;
        }

        /// <summary>
        /// Called for a PickReady message from PickReady or DropDownReady; its result decides
        /// whether FinishingPick is entered.
        /// </summary>
        bool FnStartFinishPick(object[] param)
        {
            return _chamber.EndPick();
        }

        bool FnAbortPick(object[] param)
        {
            return true;
        }


       
        /// <summary>
        /// The machine returns to Idle once EndPickIsOK reports true.
        /// </summary>
        bool FnFinishPickTimeout(object[] param)
        {
            return _chamber.EndPickIsOK();
        }

        /// <summary>
        /// Lowers the lift pins. On failure the chamber's out message is added to the log and the
        /// machine stays in PickReady.
        /// </summary>
        bool FnStartDropDownWafer(object[] param)
        {
            if (!_chamber.SetLiftPin(MovementPosition.Down, out string msg))
            {
                LOG.Write(eEvent.ERR_DEVICE_INFO, Module, "Set Lift Pin Down failed:" + msg);
                return false;
            }
            return true;
        }

        /// <summary>
        /// DroppingDownWafer becomes DropDownReady once the lift pins report down.
        /// </summary>
        bool FnDropDownTimeout(object[] param)
        {
            return _chamber.LiftPinIsDown;
        }

        /// <summary>
        /// Asks the chamber to prepare for a place, from Idle or PickReady. A false result logs and
        /// keeps the current state.
        /// </summary>
        bool FnStartPreparePlace(object[] param)
        {
            if (!_chamber.PreparePlace())
            {
                LOG.Write(eEvent.ERR_DEVICE_INFO, Module, "Set Wafer Down failed");
                return false;
            }
            return true;
        }
        bool FnPreparePlaceTimeout(object[] param)
        {
            return _chamber.PreparePlaceIsOK();
        }
        bool FnAbortPreparePlace(object[] param)
        {
            return true;
        }
        /// <summary>
        /// Raises the lift pins from PlaceReady. On failure the chamber's out message is added to
        /// the log.
        /// </summary>
        bool FnStartLiftUpWafer(object[] param)
        {
            if (!_chamber.SetLiftPin(MovementPosition.Up, out string msg))
            {
                LOG.Write(eEvent.ERR_DEVICE_INFO, Module, "Set Lift Pin Up failed:" + msg);
                return false;
            }
            return true;
        }
        /// <summary>
        /// LiftingUpWafer becomes LiftUpReady once the lift pins report up.
        /// </summary>
        bool FnLiftUpTimeout(object[] param)
        {
            return _chamber.LiftPinIsUp;
        }

        /// <summary>
        /// Called for a PlaceReady message from PlaceReady or LiftUpReady; its result decides
        /// whether FinishingPlace is entered.
        /// </summary>
        bool FnStartFinishPlace(object[] param)
        {
            return _chamber.EndPlace();
        }

        bool FnAortPlace(object[] param)
        {
            return true;
        }

        /// <summary>
        /// The machine returns to Idle once EndPlaceIsOK reports true.
        /// </summary>
        bool FnFinishPlaceTimeout(object[] param)
        {
            return _chamber.EndPlaceIsOK();
        }

        /// <summary>
        /// Accepts the swap without commanding the chamber, so the following PreparingPlace state
        /// relies on PreparePlaceIsOK alone.
        /// </summary>
        bool FnStartSwapPlace(object[] param)
        {
            return true;
        }

        //-----------PMPartialPressureRoutine------------

        bool FnStartPartialPressure(object[] param)
        {
            // Receives the two forwarded operation arguments; the routine's counter and m_sb are
            // published in Init.
            return _pmPartialPressureRoutine.Start(param) == RState.Running;
        }

        bool FnPartialPressureTimeout(object[] param)
        {
            RState ret = _pmPartialPressureRoutine.Monitor();
            if (ret == RState.Failed || ret == RState.Timeout)
            {
                PostMsg(MSG.Error);
                return false;
            }
            else if (ret == RState.End)
                return true;
            else
                return false;
        }

        bool FnAbortPartialPressure(object[] param)
        {
            _pmPartialPressureRoutine.Abort();

            return true;
        }


        //-----------PMVATPerformanceRoutine------------

        bool FnStartVATPerformance(object[] param)
        {
            // Receives the three forwarded operation arguments; the routine's counter and m_sb are
            // published in Init.
            return _pmVATPerformanceRoutine.Start(param) == RState.Running;
        }

        bool FnVATPerformanceTimeout(object[] param)
        {
            RState ret = _pmVATPerformanceRoutine.Monitor();
            if (ret == RState.Failed || ret == RState.Timeout)
            {
                PostMsg(MSG.Error);
                return false;
            }
            else if (ret == RState.End)
                return true;
            else
                return false;
        }

        bool FnAbortVATPerformance(object[] param)
        {
            _pmVATPerformanceRoutine.Abort();

            return true;
        }

        void _debugRoutine()
        {
            int flag = 0;

            switch (flag)
            {
                case 1:
                    PostMsg(MSG.Home);
                    break;
                case 2:
                    PostMsg(MSG.Vent);
                    break;
                case 3:
                    PostMsg(MSG.Pump);
                    break;
                case 4:
                    PostMsg(MSG.PumpLoadLock);
                    break;
                case 5:
                    PostMsg(MSG.VentLoadLock);
                    break;
                case 6:
                    PostMsg(MSG.PurgeLoadLock);
                    break;
                case 7:
                    PostMsg(MSG.LaunchPump);
                    break;
                case 8:
                    PostMsg(MSG.LaunchTurboPump);
                    break;
                case 9:
                    PostMsg(MSG.LoadLockLeakCheck);
                    break;
                case 10:
                    PostMsg(MSG.CyclePurge);
                    break;
                case 11:
                    PostMsg(MSG.GasLinePurge);
                    break;
                case 12:
                    PostMsg(MSG.LeakCheck);
                    break;
                case 13:
                    PostMsg(MSG.GasLeakCheck);
                    break;
                case 14:
                    PostMsg(MSG.LLPlace);
                    break;
                case 15:
                    PostMsg(MSG.LLPick);
                    break;
                case 16:
                    PostMsg(MSG.RunRecipe, "7777");
                    break;
                case 17:
                    PostMsg(MSG.MFCVerification, "MFC2", 50.0, 10);
                    break;
                default:
                    break;
            }
        }

        #endregion
    }
}
