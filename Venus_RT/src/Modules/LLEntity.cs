/*
 * Runs one load lock as a message-driven state machine on top of the shared TM device, which all
 * its pump, vent, purge, leak-check and cooling routines are built on. The constructor reads
 * per-module config, registers the wafer slots and builds the transition map. Init then wires
 * operator commands and published data. Commands go through CheckToPostMessage, which only posts a
 * message that has a transition from the current state. A start handler launches a routine, and
 * the timer handler of the busy state polls its Monitor result until it ends, fails or is aborted.
 * Entering and leaving the TM-ready state toggles Status and closed-loop pressure control, and
 * every timer tick in any state also watches the chamber pressure.
 */
using System;
using Venus_RT.Devices;
using MECF.Framework.Common.Equipment;
using Venus_RT.Modules.TM;
using Torrozo.Core.RT.OperationCenter;
using Venus_Core;
using MECF.Framework.Common.SubstrateTrackings;
using Torrozo.Core.RT.Fsm;
using Venus_RT.Modules;
using Torrozo.Core.Util;
using Torrozo.Core.Common;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Log;

namespace Venus_RT.Modules
{
    /// <summary>
    /// Entity implementation for a load lock module (LLA or LLB); all hardware access goes through
    /// the shared JetTM device fetched under the name "TM".
    /// </summary>
    internal class LLEntity : Entity, IModuleEntity
    {
        /// <summary>
        /// Exposed exchange readiness, kept in step with the Ready_For_TM and Ready_For_EFEM enter
        /// and exit hooks.
        /// </summary>
        public enum LLStatus
        {
            Not_Ready = 0,
            Ready_For_TM = 1,
            Ready_For_EFEM = 2
        }
        public enum STATE
        {
            Unknown = 0,
            Init = 1,
            Initializing = 2,
            Idle = 3,
            Error = 4,
            Pumping = 5,
            Venting = 6,
            Purging = 7,
            Cooling = 8,
            LeakCheck = 9,
            Prepare_For_TM = 10,
            Prepare_For_EFEM = 11,
            Ready_For_TM = 12,
            Ready_For_EFEM = 13,
            WaitCooling = 14,
            AutoCooling = 15,
        }

        public enum MSG
        {
            Home = 0,
            Online = 1,
            Offline = 2,
            Pump = 3,
            Vent = 4,
            AutoPump = 5,
            AutoVent = 6,
            Purge = 7,
            CyclePurge = 8,
            LeakCheck = 9,
            Prepare_TM = 10,
            Prepare_EFEM = 11,
            TM_Exchange_Ready = 12,
            EFEM_Exchange_Ready = 13,
            Error = 14,
            Abort = 15,
            AutoCooling = 16,
            // The scheduler's name for a pump down to vacuum.
            P_PumpVac = Pump,
        }

        /// <summary>
        /// Shared TM device; every routine below is constructed with it and this module's name.
        /// </summary>
        private readonly JetTM _JetTM;
        private readonly MFPumpRoutine _pumpingRoutine;
        private readonly MFVentRoutine _ventingRoutine;
        private readonly MFLeakCheckRoutine _leakCheckRoutine;
        private readonly MFPurgeRoutine _purgeRoutine;
        private readonly MFCoolingRoutine _coolingRoutine;
        /// <summary>
        /// Overwritten in the constructor by the configured slot count, so 4 only holds until then.
        /// </summary>
        private readonly int _slotNumber = 4;
        /// <summary>
        /// True between StartControlPressure and StopControlPressure; published as
        /// IsEnableControlPressure.
        /// </summary>
        private bool _isEnableControlPressure;
        private int _controlPressureCheckPoint = 100;
        private int _controlPressureSetPoint = 90;
        private int _controlFlowSetPoint = 90;
        private double _coolingMFCFlow = 0;
        private int _coolingTime = 0;
        /// <summary>
        /// Measures cooling time; restarted when cooling starts and reset on every way out of the
        /// Cooling state.
        /// </summary>
        private System.Diagnostics.Stopwatch _coolingStopWatch = new System.Diagnostics.Stopwatch();
        private CoolingStatu[] _coolingStatus;

        /// <summary>
        /// Pressure above this value counts towards a pressure alarm in fnMonitorPressure.
        /// </summary>
        private int _PressureAlarmUpperLimit;
        /// <summary>
        /// Number of consecutive 50 ms timer ticks allowed above the limit before an error is
        /// raised.
        /// </summary>
        private int _PressureAlarmUpperLimitCounter;
        /// <summary>
        /// Running count of consecutive over-limit ticks; cleared when pressure drops back and on
        /// Home.
        /// </summary>
        private int _RealPressureAlarmUpperLimitCounter;
        public ModuleName Module { get; private set; }
        public LLStatus Status { get; private set; }

        public bool IsIdle => fsm.State == (int)STATE.Idle;
        public bool IsError => fsm.State == (int)STATE.Error;
        /// <summary>
        /// Unknown and Init both count as not yet homed; they are excluded from IsBusy.
        /// </summary>
        public bool IsInit => fsm.State == (int)STATE.Unknown || fsm.State == (int)STATE.Init;
        /// <summary>
        /// Busy means any working or ready state, so Ready_For_TM and Ready_For_EFEM count as busy
        /// too.
        /// </summary>
        public bool IsBusy => !IsInit && !IsError && !IsIdle;

        public bool IsOnline
        {
            get;
            internal set;
        }

        public bool IsVac => _JetTM.IsModuleVaccum(Module);

        public bool IsATM => _JetTM.IsModuleATM(Module);

        /// <summary>
        /// Only Pumping and Venting report the base estimate; every other state reports
        /// int.MaxValue / 2, a very large value that still leaves room to add to it without
        /// overflowing.
        /// </summary>
        public override int TimeToReady
        {
            get
            {
                switch ((STATE)fsm.State)
                {
                    case STATE.Pumping:
                    case STATE.Venting:
                        return base.TimeToReady;
                    default:
                        return int.MaxValue / 2;
                }
            }
        }

        public bool IsInclude { get; private set; } = true;

        public LLEntity(ModuleName module)
        {
            Module = module;
            _JetTM = DEVICE.GetDevice<JetTM>("TM");
            _pumpingRoutine = new MFPumpRoutine(_JetTM, Module);
            _ventingRoutine = new MFVentRoutine(_JetTM, Module);
            _leakCheckRoutine = new MFLeakCheckRoutine(_JetTM, Module);
            _purgeRoutine = new MFPurgeRoutine(_JetTM, Module);
            _coolingRoutine = new MFCoolingRoutine(_JetTM, Module);

            // The slot count must be read before the wafer location is subscribed and before the
            // cooling array is sized, since both use it.
            _slotNumber = SC.GetValue<int>(module + ".SlotNumber");
            MECF.Framework.Common.SubstrateTrackings.WaferManager.Instance.SubscribeLocation(Module, _slotNumber);

            InitFsmMap();

            _coolingStatus = new CoolingStatu[_slotNumber];
            for (int i = 0; i < _slotNumber; i++)
            {
                _coolingStatus[i] = CoolingStatu.NotWait;
            }
            GetCoolingInfo();

            // Converts the configured alarm duration from seconds to timer ticks; e.g. 5 s gives
            // 5000 ms / 50 = 100 ticks, so the 101st consecutive over-limit tick raises the error.
            _PressureAlarmUpperLimit = SC.GetValue<int>($"{Module}.PressureAlarmUpperLimit");
            int _PressureAlarmUpperLimitDuration = SC.GetValue<int>($"{Module}.PressureAlarmUpperLimitDuration") * 1000;
            _PressureAlarmUpperLimitCounter = _PressureAlarmUpperLimitDuration / 50;
        }

        /// <summary>
        /// Cooling flow and time are only loaded when the runtime runs the Current config type;
        /// otherwise they keep their zero defaults until a cooling or auto-vent start reads them
        /// again.
        /// </summary>
        private void GetCoolingInfo()
        {
            if (RtInstance.ConfigType == ConfigType.Current)
            {
                _coolingMFCFlow = SC.GetValue<double>(Module.ToString() + ".Cooling.MFCFlow");
                _coolingTime = SC.GetValue<int>(Module.ToString() + ".Cooling.CoolingTime");
            }
        }

        /// <summary>
        /// Registers operator commands under "&lt;Module&gt;.&lt;operation&gt;" and publishes live
        /// status values; the data is flagged so it is not saved to the database.
        /// </summary>
        protected override bool Init()
        {
            // State-changing commands go through CheckToPostMessage, so a command that is not
            // valid in the current state is logged and rejected instead of being queued.
            OP.Subscribe(Module.ToString() + "." + RtOperation.Home, (string cmd, object[] args) => { return CheckToPostMessage((int)MSG.Home); });
            OP.Subscribe(Module.ToString() + "." + RtOperation.Pump, (string cmd, object[] args) => { return CheckToPostMessage((int)MSG.Pump); });
            OP.Subscribe(Module.ToString() + "." + RtOperation.Vent, (string cmd, object[] args) => { return CheckToPostMessage((int)MSG.Vent); });
            OP.Subscribe(Module.ToString() + "." + RtOperation.Purging, (string cmd, object[] args) => { return CheckToPostMessage((int)MSG.Purge); });
            OP.Subscribe(Module.ToString() + "." + RtOperation.Abort, (string cmd, object[] args) => { return CheckToPostMessage((int)MSG.Abort); });
            OP.Subscribe(Module.ToString() + "." + RtOperation.LeakCheck, (string cmd, object[] args) => { return CheckToPostMessage((int)MSG.LeakCheck); });

            OP.Subscribe(Module.ToString() + "." + RtOperation.Offline, (string cmd, object[] args) => { return CheckToPostMessage((int)MSG.Offline); });
            OP.Subscribe(Module.ToString() + "." + RtOperation.Online, (string cmd, object[] args) => { return CheckToPostMessage((int)MSG.Online); });

            // Install and uninstall run directly, not through the state machine; they only change
            // IsInclude and are refused while online.
            OP.Subscribe(Module.ToString() + "." + RtOperation.Func_InstallModule, (string cmd, object[] args) => { return FnSetInclude(); });
            OP.Subscribe(Module.ToString() + "." + RtOperation.Func_UninstallModule, (string cmd, object[] args) => { return FnSetExclude(); });

            OP.Subscribe(Module + "." + RtOperation.StartControlPressure, (string cmd, object[] args) => { return StartControlPressure(); });
            OP.Subscribe(Module + "." + RtOperation.StopControlPressure, (string cmd, object[] args) => { return StopControlPressure(); });

            DATA.Subscribe(Module + ".FsmState", () => ((STATE)fsm.State).ToString(), SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe(Module + ".FsmPrevState", () => ((STATE)fsm.PrevState).ToString(), SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe(Module + ".FsmLastMessage", () => ((MSG)fsm.LastMsg).ToString(), SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe(Module + ".IsOnline", () => IsOnline, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe(Module + ".IsInclude", () => IsInclude, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe(Module + ".IsBusy", () => IsBusy, SubscriptionAttribute.FLAG.IgnoreSaveDB);

            DATA.Subscribe(Module + ".IsEnableControlPressure", () => _isEnableControlPressure, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            // Published in whole seconds using integer division, e.g. 2500 ms elapsed shows as 2.
            DATA.Subscribe(Module + ".CoolingTime", () => _coolingStopWatch.ElapsedMilliseconds / 1000, SubscriptionAttribute.FLAG.IgnoreSaveDB);

            return true;
        }

        /// <summary>
        /// Builds the transition table; the machine starts in Init and ticks every 50 ms, the
        /// interval the pressure alarm counter is based on.
        /// </summary>
        private void InitFsmMap()
        {
            fsm = new StateMachine<LLEntity>(Module.ToString(), (int)STATE.Init, 50);
            fsm.EnableRepeatedMsg(true);

            // The TM-ready hooks start pressure control on entry and stop it on exit, so every
            // path out of Ready_For_TM (exchange done, abort, auto vent) turns it off again.
            EnterExitTransition(STATE.Ready_For_TM, fnEnterTMReady, (int)FSM_MSG.NONE, fnExitTMReady);
            EnterExitTransition(STATE.Ready_For_EFEM, fnEnterEFEMReady, (int)FSM_MSG.NONE, fnExitEFEMReady);

            // Runs on every tick regardless of state, so the pressure alarm is watched even while
            // a routine is running.
            AnyStateTransition(FSM_MSG.TIMER, fnMonitorPressure, FSM_STATE.IGNORED);

            // Error, Online, Offline and Home are registered for any state, so they can interrupt
            // any operation.
            AnyStateTransition(MSG.Error, fnError, STATE.Error);
            AnyStateTransition(MSG.Online, fnOnline, FSM_STATE.IGNORED);
            AnyStateTransition(MSG.Offline, fnOffline, FSM_STATE.IGNORED);
            AnyStateTransition(MSG.Home, fnHome, STATE.Initializing);

            // Homing completes on its first tick, which moves Initializing straight to Idle.
            Transition(STATE.Initializing, FSM_MSG.TIMER, fnHoming, STATE.Idle);
            Transition(STATE.Idle, FSM_MSG.TIMER, fnMonitor, STATE.Idle);
            Transition(STATE.Init, FSM_MSG.TIMER, fnMonitor, STATE.Init);


            Transition(STATE.Idle, MSG.Vent, FnStartVent, STATE.Venting);
            // Each busy state polls its routine on every tick; the handler returns true only when
            // the routine ends, which moves the machine back to Idle.
            Transition(STATE.Venting, FSM_MSG.TIMER, FnVentTimeout, STATE.Idle);
            Transition(STATE.Venting, MSG.Abort, FnAbortVent, STATE.Idle);

            Transition(STATE.Idle, MSG.AutoCooling, FnStartCooling, STATE.Cooling);
            Transition(STATE.Cooling, FSM_MSG.TIMER, FnCoolingTimeout, STATE.Idle);
            Transition(STATE.Cooling, MSG.Abort, FnAbortCooling, STATE.Idle);

            Transition(STATE.Idle, MSG.Pump, FnStartPump, STATE.Pumping);
            Transition(STATE.Pumping, FSM_MSG.TIMER, FnPumpTimeout, STATE.Idle);
            Transition(STATE.Pumping, MSG.Abort, FnAbortPump, STATE.Idle);

            Transition(STATE.Idle, MSG.Purge, FnStartPurge, STATE.Purging);
            Transition(STATE.Purging, FSM_MSG.TIMER, FnPurgeTimeout, STATE.Idle);
            Transition(STATE.Purging, MSG.Abort, FnAbortPurge, STATE.Idle);

            Transition(STATE.Idle, MSG.LeakCheck, FnStartLeakCheck, STATE.LeakCheck);
            Transition(STATE.LeakCheck, FSM_MSG.TIMER, FnLeakCheckTimeout, STATE.Idle);
            Transition(STATE.LeakCheck, MSG.Abort, FnAbortLeakCheck, STATE.Idle);

            Transition(STATE.Idle, MSG.Prepare_TM, FnStartPrepareTM, STATE.Prepare_For_TM);
            Transition(STATE.Prepare_For_TM, FSM_MSG.TIMER, FnPreparaTMTimeout, STATE.Ready_For_TM);
            // A repeated prepare request while preparing or already ready is accepted with no
            // handler, so it keeps the state without restarting the pump.
            Transition(STATE.Prepare_For_TM, MSG.Prepare_TM, null, STATE.Prepare_For_TM);
            Transition(STATE.Prepare_For_TM, MSG.Abort, FnAbortPreparaTM, STATE.Idle);

            Transition(STATE.Ready_For_TM, MSG.TM_Exchange_Ready, FnTMExchange, STATE.Idle);
            Transition(STATE.Ready_For_TM, MSG.Prepare_TM, null, STATE.Ready_For_TM);
            Transition(STATE.Ready_For_TM, MSG.Abort, null, STATE.Idle);

            // Auto vent is allowed from Idle or after a TM exchange setup; FnTryAutoVent may
            // decline it and leave the state unchanged.
            Transition(STATE.Idle, MSG.AutoVent, FnTryAutoVent, STATE.Venting);
            Transition(STATE.Ready_For_TM, MSG.AutoVent, FnTryAutoVent, STATE.Venting);

            Transition(STATE.Idle, MSG.Prepare_EFEM, FnStartPrepareEFEM, STATE.Prepare_For_EFEM);
            Transition(STATE.Prepare_For_EFEM, FSM_MSG.TIMER, FnPrepareEFEMTimeout, STATE.Ready_For_EFEM);
            Transition(STATE.Prepare_For_EFEM, MSG.Abort, FnAbortPrepareEFEM, STATE.Idle);

            // Leaving EFEM-ready needs no handler; the exit hook resets Status to Not_Ready.
            Transition(STATE.Ready_For_EFEM, MSG.EFEM_Exchange_Ready, null, STATE.Idle);
            Transition(STATE.Ready_For_EFEM, MSG.Prepare_EFEM, null, STATE.Ready_For_EFEM);
            Transition(STATE.Ready_For_EFEM, MSG.Abort, null, STATE.Idle);

            // Auto pump is only allowed from Ready_For_EFEM, i.e. right after the EFEM side has
            // been served.
            Transition(STATE.Ready_For_EFEM, MSG.AutoPump, FnTryAutoPump, STATE.Pumping);

            Running = true;
        }

        /// <summary>
        /// Only Home, Vent, Pump and AutoCooling can be started this way; the returned message
        /// value is the token for CheckAcked, and FSM_MSG.NONE means the name was not accepted or
        /// the state machine refused it. Example: "Vent" while Idle returns (int)MSG.Vent = 4;
        /// "Vent" while Pumping returns NONE.
        /// </summary>
        public int Invoke(string function, params object[] args)
        {
            if (function == "Home" || function == "Vent" || function == "Pump" || function == "AutoCooling")
            {
                MSG msg;
                if (Enum.TryParse(function, out msg))
                {
                    if (CheckToPostMessage((int)msg))
                    {
                        return (int)msg;
                    }
                }
            }

            return (int)FSM_MSG.NONE;
        }

        public bool CheckAcked(int msg)
        {
            return fsm.CheckExecuted(msg);
        }

        /// <summary>
        /// Checks that the current state has a transition for the message before posting; a
        /// rejected message is logged and never enters the queue. Running is set before the post so
        /// the machine processes it.
        /// </summary>
        public bool CheckToPostMessage(int msg, params object[] args)
        {
            if (!fsm.FindTransition(fsm.State, msg))
            {
                LOG.Write(eEvent.EVENT_EVENT_UNBUSY_CHECK_NG, Module, $"{Module} is in {(STATE)fsm.State} state，can not do {(MSG)msg}");
                return false;
            }

            Running = true;
            fsm.PostMsg(msg, args);
            return true;
        }

        /// <summary>
        /// Counts occupied slots in this module's wafer locations: Completed wafers are processed,
        /// any other process state is pending, and empty slots are ignored.
        /// </summary>
        public (int processWaferNum, int pendingWaferNum) GetWaferProcessStatus()
        {
            int processWaferNum = 0;
            int pendingWaferNum = 0;
            for (int i = 0; i < _slotNumber; i++)
            {
                var wafer = WaferManager.Instance.GetWafer(this.Module, i);
                if (!wafer.IsEmpty)
                {
                    if (wafer.ProcessState == EnumWaferProcessStatus.Completed)
                    {
                        processWaferNum++;
                    }
                    else
                    {
                        pendingWaferNum++;
                    }
                }
            }

            return (processWaferNum, pendingWaferNum);
        }

        /// <summary>
        /// In ATM mode there is no vacuum to hold, so only Status changes; otherwise pressure
        /// control holds the chamber at its set point while the TM side may access it.
        /// </summary>
        private bool fnEnterTMReady(object[] param)
        {
            if (RouteManager.IsATMMode)
            {
                Status = LLStatus.Ready_For_TM;
                return true;
            }

            StartControlPressure();
            Status = LLStatus.Ready_For_TM;
            return true;
        }

        /// <summary>
        /// Mirrors fnEnterTMReady so pressure control is stopped whenever it was started.
        /// </summary>
        private bool fnExitTMReady(object[] param)
        {
            if (RouteManager.IsATMMode)
            {
                Status = LLStatus.Not_Ready;
                return true;
            }

            StopControlPressure();
            Status = LLStatus.Not_Ready;
            return true;
        }

        private bool fnEnterEFEMReady(object[] param)
        {
            Status = LLStatus.Ready_For_EFEM;
            return true;
        }

        private bool fnExitEFEMReady(object[] param)
        {
            Status = LLStatus.Not_Ready;
            return true;
        }

        private bool fnMonitor(object[] param)
        {
            _debugRoutine();

            return true;
        }

        /// <summary>
        /// Only LLA and LLB have a pressure reading here; any other module skips the check. A
        /// missing TM device reads as 0, which never exceeds a non-negative limit.
        /// </summary>
        private bool fnMonitorPressure(object[] param)
        {
            double pressureValue;
            if (Module == ModuleName.LLA)
            {
                pressureValue = _JetTM == null ? 0 : _JetTM.LLAPressure;
            }
            else if (Module == ModuleName.LLB)
            {
                pressureValue = _JetTM == null ? 0 : _JetTM.LLBPressure;
            }
            else
            {
                return true;
            }

            // The counter only grows on consecutive over-limit ticks; a single reading at or below
            // the limit clears it, so short spikes do not raise the alarm.
            if (pressureValue > _PressureAlarmUpperLimit)
            {
                _RealPressureAlarmUpperLimitCounter++;
                if (_RealPressureAlarmUpperLimitCounter > _PressureAlarmUpperLimitCounter)
                {
                    PostMsg(MSG.Error);
                }
            }
            else
            {
                _RealPressureAlarmUpperLimitCounter = 0;
            }

            return true;
        }

        /// <summary>
        /// Dropping to Error also takes the module offline; it must be put back online explicitly.
        /// </summary>
        private bool fnError(object[] param)
        {
            IsOnline = false;
            return true;
        }

        /// <summary>
        /// Returning false refuses the request, so an excluded module cannot go online.
        /// </summary>
        private bool fnOnline(object[] param)
        {
            if (!IsInclude)
            {
                LOG.Write(eEvent.ERR_LL, Module, $"{Module} is excluded，can not be put online");
                return false;
            }

            IsOnline = true;
            return true;
        }

        private bool fnOffline(object[] param)
        {
            IsOnline = false;
            return true;
        }

        /// <summary>
        /// Include and exclude may only change while offline, so an online module is never taken
        /// out of or put into use under the scheduler.
        /// </summary>
        private bool FnSetInclude()
        {
            if (IsOnline)
            {
                LOG.Write(eEvent.ERR_LL, Module, $"{Module} is online，can not set Include");
                return false;
            }

            IsInclude = true;
            LOG.Write(eEvent.WARN_LL, Module, $"{Module}  Set Include Success");
            return true;
        }

        private bool FnSetExclude()
        {
            if (IsOnline)
            {
                LOG.Write(eEvent.ERR_LL, Module, $"{Module} is online，can not set Exclude");
                return false;
            }

            IsInclude = false;
            LOG.Write(eEvent.WARN_LL, Module, $"{Module}  Set Exclude Success");
            return true;
        }

        private bool fnAbort(object[] param)
        {
            return true;
        }

        /// <summary>
        /// Clears the pressure alarm count so a homed module does not re-enter Error from ticks
        /// counted before.
        /// </summary>
        private bool fnHome(object[] param)
        {
            _RealPressureAlarmUpperLimitCounter = 0;
            return true;
        }

        private bool fnHoming(object[] param)
        {
            return true;
        }

        private bool FnStartVent(object[] param)
        {
            // The transition to Venting only happens if the routine reports Running after start.
            return _ventingRoutine.Start(false) == RState.Running;
        }

        /// <summary>
        /// In ATM mode the vent is skipped: returning false keeps the current state, and the posted
        /// TM_Exchange_Ready moves Ready_For_TM to Idle.
        /// </summary>
        private bool FnTryAutoVent(object[] param)
        {
            if (RouteManager.IsATMMode)
            {
                PostMsg(MSG.TM_Exchange_Ready, false);
                return false;
            }
            _coolingMFCFlow = SC.GetValue<double>(Module.ToString() + ".Cooling.MFCFlow");
            _coolingTime = SC.GetValue<int>(Module.ToString() + ".Cooling.CoolingTime");
            return _ventingRoutine.Start(false) == RState.Running;
        }

        /// <summary>
        /// On Fail or Timeout the handler posts Error and returns false, so the machine stays in
        /// Venting until the queued Error moves it to the Error state.
        /// </summary>
        private bool FnVentTimeout(object[] param)
        {
            RState st = _ventingRoutine.Monitor();
            if (st == RState.Fail || st == RState.Timeout)
            {
                PostMsg(MSG.Error);
                return false;
            }
            // Records the completion time before returning true to go to Idle.
            if (st == RState.End)
            {
                MarkStateTime();
                return true;
            }
            return false;
        }

        private bool FnAbortVent(object[] param)
        {
            _ventingRoutine.Abort();
            return true;
        }

        private bool FnStartPump(object[] param)
        {
            return _pumpingRoutine.Start() == RState.Running;
        }

        private bool FnPumpTimeout(object[] param)
        {
            RState st = _pumpingRoutine.Monitor();
            if (st == RState.Fail || st == RState.Timeout)
            {
                PostMsg(MSG.Error);
                return false;
            }
            if (st == RState.End)
            {
                MarkStateTime();
                return true;
            }
            return false;
        }

        private bool FnAbortPump(object[] param)
        {
            _pumpingRoutine.Abort();
            return true;
        }

        /// <summary>
        /// If the pump is not idle or the tool runs in ATM mode, pumping is skipped: returning
        /// false keeps Ready_For_EFEM, and the posted EFEM_Exchange_Ready moves it to Idle.
        /// </summary>
        private bool FnTryAutoPump(object[] param)
        {
            if (_JetTM.LLPumpStatus != JetTM.LLPumpState.Idle || RouteManager.IsATMMode)
            {
                PostMsg(MSG.EFEM_Exchange_Ready);
                return false;
            }
            return _pumpingRoutine.Start() == RState.Running;
        }

        private bool FnStartPurge(object[] param)
        {
            return _purgeRoutine.Start() == RState.Running;
        }

        /// <summary>
        /// Same polling pattern as venting, without recording a completion time.
        /// </summary>
        private bool FnPurgeTimeout(object[] param)
        {
            RState st = _purgeRoutine.Monitor();
            if (st == RState.Fail || st == RState.Timeout)
            {
                PostMsg(MSG.Error);
                return false;
            }

            return st == RState.End;
        }

        private bool FnAbortPurge(object[] param)
        {
            _purgeRoutine.Abort();
            return true;
        }

        private bool FnStartLeakCheck(object[] param)
        {
            return _leakCheckRoutine.Start() == RState.Running;
        }

        private bool FnLeakCheckTimeout(object[] param)
        {
            RState st = _leakCheckRoutine.Monitor();
            if (st == RState.Fail || st == RState.Timeout)
            {
                PostMsg(MSG.Error);
                return false;
            }
            return st == RState.End;
        }

        private bool FnAbortLeakCheck(object[] param)
        {
            _leakCheckRoutine.Abort();
            return true;
        }

        /// <summary>
        /// In ATM mode nothing is started and the timer handler only waits for the chamber to read
        /// atmospheric; otherwise the chamber is pumped down for the TM side.
        /// </summary>
        private bool FnStartPrepareTM(object[] param)
        {
            if (RouteManager.IsATMMode) return true;

            return _pumpingRoutine.Start() == RState.Running;
        }

        private bool FnPreparaTMTimeout(object[] param)
        {
            if (RouteManager.IsATMMode)
            {
                if (fsm.ElapsedTime > 10000)
                {
                    LOG.Write(eEvent.ERR_TM, Module, $"Cannot transfer wafer as {Module} is not ATM.");
                    PostMsg(MSG.Error);
                    return true;
                }

                // Completes once the module reads atmospheric.
                return _JetTM.IsModuleATM(Module);
            }

            // The pump routine's result decides the move from Prepare_For_TM to Ready_For_TM.
            RState st = _pumpingRoutine.Monitor();
            if (st == RState.Fail || st == RState.Timeout)
            {
                PostMsg(MSG.Error);
                return false;
            }

            return st == RState.End;
        }

        private bool FnAbortPreparaTM(object[] param)
        {
            _pumpingRoutine.Abort();
            return true;
        }

        /// <summary>
        /// Mirror of the TM preparation: vent for the EFEM side, or in ATM mode just wait for the
        /// atmospheric reading.
        /// </summary>
        private bool FnStartPrepareEFEM(object[] param)
        {
            if (RouteManager.IsATMMode) return true;

            return _ventingRoutine.Start(false) == RState.Running;
        }

        private bool FnPrepareEFEMTimeout(object[] param)
        {
            if (RouteManager.IsATMMode)
            {
                return _JetTM.IsModuleATM(Module);
            }

            RState st = _ventingRoutine.Monitor();
            if (st == RState.Fail || st == RState.Timeout)
            {
                PostMsg(MSG.Error);
                return false;
            }
            return st == RState.End;
        }

        private bool FnAbortPrepareEFEM(object[] param)
        {
            _ventingRoutine.Abort();
            return true;
        }

        /// <summary>
        /// Reloads the check point, set point and flow from config on every call, so a config
        /// change takes effect the next time the TM-ready state is entered. Opens the fast pump and
        /// purge valves and the N2 valve, then switches LLA or LLB into pressure-control mode at
        /// the set point.
        /// </summary>
        private bool StartControlPressure()
        {
            _isEnableControlPressure = true;
            _controlPressureCheckPoint = SC.GetValue<int>($"{Module}.ControlPressureCheckPoint");
            _controlPressureSetPoint = SC.GetValue<int>($"{Module}.ControlPressureSetPoint");
            _controlFlowSetPoint = SC.GetValue<int>($"{Module}.{Module}_MFC1.DefaultSetPoint");
            _JetTM.TurnFastPumpValve(Module, true);
            _JetTM.TurnPurgeValve(Module, true);
            _JetTM.TurnN2Valve(true); // open N2 valve
            if (Module == ModuleName.LLA)
            {
                _JetTM.SwitchLLAPressureMode(true);
                _JetTM.SetLLAPressure(_controlPressureSetPoint);
            }
            else if (Module == ModuleName.LLB)
            {
                _JetTM.SwitchLLBPressureMode(true);
                _JetTM.SetLLBPressure(_controlPressureSetPoint);
            }

            return true;
        }

        /// <summary>
        /// Sets the flag, closes the fast pump, soft pump and purge valves, and turns the LLA or
        /// LLB pressure mode off with a zero set point.
        /// </summary>
        private bool StopControlPressure()
        {
            _isEnableControlPressure = false;
            _JetTM.TurnFastPumpValve(Module, false);
            _JetTM.TurnSoftPumpValve(Module, false);
            _JetTM.TurnPurgeValve(Module, false);
            if (Module == ModuleName.LLA)
            {
                _JetTM.SwitchLLAPressureMode(false);
                _JetTM.SetLLAPressure(0);
            }
            else if (Module == ModuleName.LLB)
            {
                _JetTM.SwitchLLBPressureMode(false);
                _JetTM.SetLLBPressure(0);
            }

            return true;
        }

        /// <summary>
        /// Cooling is a vent run with the routine's cooling flag set; the configured time is in
        /// seconds and stored here in milliseconds, e.g. 30 becomes 30000.
        /// </summary>
        private bool FnStartCooling(object[] param)
        {
            _coolingStopWatch.Restart();
            _coolingTime = SC.GetValue<int>($"{Module}.Cooling.CoolingTime") * 1000;
            return _ventingRoutine.Start(true) == RState.Running;
        }

        /// <summary>
        /// Cooling ends in one of three ways: a routine failure posts Error, the configured time
        /// passing while the chamber reads atmospheric aborts the vent and finishes early, or the
        /// vent routine ends by itself. The stopwatch is reset on each of these exits. Example:
        /// with 30000 ms configured, a check at 31000 ms with the chamber atmospheric aborts the
        /// vent and moves to Idle.
        /// </summary>
        private bool FnCoolingTimeout(object[] param)
        {
            RState st = _ventingRoutine.Monitor();
            if (st == RState.Fail || st == RState.Timeout)
            {
                PostMsg(MSG.Error);
                _coolingStopWatch.Reset();
                return false;
            }

            if (_coolingStopWatch.ElapsedMilliseconds > _coolingTime && _JetTM.IsModuleATM(Module))
            {
                // cooling time is OK, abort
                MarkStateTime();
                _ventingRoutine.Abort();
                _coolingStopWatch.Reset();
                return true;
            }

            if (st == RState.End)
            {
                _coolingStopWatch.Reset();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Resets the stopwatch before aborting so the published CoolingTime drops back to zero.
        /// </summary>
        private bool FnAbortCooling(object[] param)
        {
            _coolingStopWatch.Reset();
            _ventingRoutine.Abort();
            return true;
        }

        private bool FnTMExchange(object[] param)
        {
            return true;
        }

        private void _debugRoutine()
        {
            int d = 0;
            switch (d)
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
                case 10:
                    PostMsg(MSG.CyclePurge);
                    break;
            }
        }
    }


}
