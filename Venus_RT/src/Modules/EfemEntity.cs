/*
 * Runs the EFEM (the wafer-handling front end with robot, aligners and three load ports) as a
 * message-driven state machine on one shared EFEM device. Operator commands subscribed in Init and
 * the public Invoke methods post messages. Transitions built in InitFsmMap start routines or
 * device calls from Idle, then poll them on each timer message until the device or routine reports
 * completion. Failures post Error; Recover clears it back to Idle. The constructor must run first,
 * because it builds the device, the routines and the state machine; Init then creates the load
 * ports, which NotifyLP, NotifyLPError and LPCarrierId index into.
 */
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Fsm;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Common;
using Torrozo.Core.Util;
using MECF.Framework.Common;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.Schedulers;
using System;

using Venus_RT.Devices.EFEM;
using Torrozo.Core.RT.Device;
using Venus_RT.Modules.EFEM;
using Venus_Core;
using Venus_RT.Modules.LPs;
using Torrozo.Sorter.Common;
using System.Diagnostics;


namespace Venus_RT.Modules
{
    class EfemEntity : Entity
    {
        #region Enum
        /// <summary>
        /// Selected through the integer config key EFEM.EfemType; the value is kept in _efemType
        /// and exposed through EFEMType.
        /// </summary>
        public enum EfemType
        {
            FutureEfem = 1,
            JetEfem = 2,
            BrooksEFEM = 3
        }

        /// <summary>
        /// Message ids posted to the state machine; the Invoke methods return them to callers, and
        /// CheckAcked takes them back.
        /// </summary>
        public enum MSG
        {
            /// <summary>
            /// HomeAll through Error have the values 0 to 8, the only range GetFsmLastMessage turns
            /// into names.
            /// </summary>
            HomeAll = 0,
            Pick,
            Place,
            Align,
            ActionDone,
            MoveCmd,
            Recover,
            Goto,
            Error,
            Online,
            CommReady,
            Lift,
            HomeAL,
            HomeRB,
            Extend,
            Retract,
            PMLiftPinUp,
            PMLiftPinDown,
            TurnOffBuzzer,
            Abort,
            ToInit,
            Cool,
            Swap,
            Grip,
            Ungrip,
            Flip,
            LiftActionDone,
            Offline,
            /// <summary>
            /// Starts a second numbering block, so Light is 101 and so on up to MaxMsgValue at 115
            /// and Invalid at 116.
            /// </summary>
            BackroundCmd = 100,
            Light,
            SetThickness,
            HomeLP,
            Load,
            Unload,
            Dock,
            Undock,
            Clamp,
            Unclamp,
            Map,
            ReadCarrierId,
            WriteCarrierID,
            ReadTagData,
            WriteTagData,
            MaxMsgValue,
            // No message: the scheduler's token while no EFEM task runs (never posted).
            Invalid,
        }

        /// <summary>
        /// Only the first four values are explicit; Picking continues at 4, so Fiping ends at 19
        /// and the numeric values shown through DATA depend on this order.
        /// </summary>
        public enum STATE
        {
            Unknown = 0,
            Initializing = 1,
            Idle = 2,
            Error = 3,
            Picking,
            Placing,
            Aligning,
            Mapping,
            /// <summary>
            /// Together with Unknown, counts as "initial" for IsInit and is the target of ToInit
            /// and CommReady.
            /// </summary>
            Init,
            Orgshing,
            Lifting,
            InitingAL,
            InitingRB,
            Extending,
            Retracting,
            Swapping,
            Gotoing,
            Gripping,
            Ungripping,
            Fliping
        }
        #endregion

        #region Members
        /// <summary>
        /// Holds ModuleName.EFEM as text and prefixes every DATA key, for example EFEM.FsmState.
        /// </summary>
        readonly string Name;
        /// <summary>
        /// The one device shared by every routine, each load port module and the background
        /// processor, so all commands act on the same hardware state.
        /// </summary>
        readonly EfemBase _efem;
        /// <summary>
        /// Fed through the BackroundCmd message and polled from fnMonitor on each timer tick.
        /// </summary>
        readonly EfemBackroundMsgProcessor _backroundMsgPrococessor;
        readonly EfemType _efemType;
        readonly EfemPickRoutine _pickRoutine;
        readonly EfemPlaceRoutine _placeRoutine;
        readonly EfemSwapRoutine _swapRoutine;
        readonly EfemHomeRoutine _homeRoutine;

        readonly EFEMAlignRoutine _alignRoutine;
        /// <summary>
        /// Three fixed slots for LoadPort1 to LoadPort3; they stay null until Init runs.
        /// </summary>
        readonly LoadPortModule[] _lpms = new LoadPortModule[3];
        /// <summary>
        /// Restarted when the robot leaves the Running status, so RobotStatus can hold Running for
        /// a short settle window.
        /// </summary>
        private Stopwatch _robotWatch = new Stopwatch();
        /// <summary>
        /// Rising-edge trigger on "device not running", so the watch restarts once per stop, not on
        /// every tick while stopped.
        /// </summary>
        private R_TRIG _robotIdleTrigger = new R_TRIG();

        #endregion

        #region Properties
        /// <summary>
        /// Is Robot Idle
        /// </summary>
        public bool IsIdle
        {
            get { return fsm.State == (int)EfemEntity.STATE.Idle; }
        }

        /// <summary>
        /// Is Robot Error
        /// </summary>
        public bool IsError
        {
            get { return fsm.State == (int)EfemEntity.STATE.Error; }
        }
        /// <summary>
        /// Is Init
        /// </summary>
        public bool IsInit
        {
            // Unknown is the state machine's initial state, so a fresh entity counts as
            // initializing until homed.
            get { return fsm.State == (int)EfemEntity.STATE.Unknown || fsm.State == (int)EfemEntity.STATE.Init; }
        }

        /// <summary>
        /// True in every action state such as Picking, Initializing or Lifting, that is anything
        /// but Unknown, Init, Idle and Error.
        /// </summary>
        public bool IsBusy => !IsInit && !IsError && !IsIdle;

        public bool IsOnline { get; internal set; } = false;

        /// <summary>
        /// Adds a 200 ms settle window after the device stops: once the device leaves Running,
        /// fnMonitor restarts _robotWatch, and for the next 200 ms this still reports Running.
        /// Example: the device reaches End at t=0; a read at 150 ms returns Running, a read at 250
        /// ms returns End. Init also restarts the watch, so the first 200 ms after Init report
        /// Running.
        /// </summary>
        public RState RobotStatus
        {
            get
            {
                if (_efem.Status != RState.Running)
                {
                    if (_robotWatch.ElapsedMilliseconds < 200)
                    {
                        return RState.Running;
                    }
                    else
                    {
                        return _efem.Status;
                    }
                }
                return RState.Running;
            }
        }

        #endregion

        #region Extenal  Public Interfaces
        public EfemBase EfemDevice
        {
            get => _efem;
        }
        public EfemType EFEMType
        {
            get
            {
                return _efemType;
            }
        }
        /// <summary>
        /// Takes a 1-based number: 1 to 3 map to slots 0 to 2; 0, negative values and anything
        /// above 3 return null. Before Init even valid numbers return null, since the slots are
        /// empty.
        /// </summary>
        public LoadPortModule GetLoadportModule(int lpNumber)
        {
            if (lpNumber <= 0)
            {
                return null;
            }
            if (_lpms.Length >= lpNumber)
            {
                return _lpms[lpNumber - 1];
            }
            return null;
        }
        #endregion

        /// <summary>
        /// Routines are built here, so they exist before any message is handled; InitFsmMap must
        /// come last because it creates fsm and sets Running.
        /// </summary>
        public EfemEntity()
        {
            // The int is cast to EfemType with no range check; 1 to 3 match named values.
            _efemType = (EfemType)SC.GetValue<int>("EFEM.EfemType");

            // The device is created as JetEfem whatever EfemType value is read above.
            _efem = new JetEfem();
            _backroundMsgPrococessor = new EfemBackroundMsgProcessor(_efem);
            Name = ModuleName.EFEM.ToString();

            _homeRoutine = new EfemHomeRoutine(_efem);
            _pickRoutine = new EfemPickRoutine(_efem);
            _placeRoutine = new EfemPlaceRoutine(_efem);
            _swapRoutine = new EfemSwapRoutine(_efem);
            _alignRoutine = new EFEMAlignRoutine(_efem);

            InitFsmMap();
        }

        /// <summary>
        /// Indexes the load port array with the module's enum value minus one, so mod must be a
        /// load port whose value lands in 1 to 3, and Init must have run.
        /// </summary>
        public void NotifyLP(ModuleName mod, LoadportEntity.MSG msg)
        {
            _lpms[(int)mod - 1].PostMsg(msg);
        }

        /// <summary>
        /// Reports an error to the load port by posting ActionDone to it, not an error message.
        /// </summary>
        public void NotifyLPError(ModuleName mod)
        {
            _lpms[(int)mod - 1].PostMsg(LoadportEntity.MSG.ActionDone);
        }

        /// <summary>
        /// Builds and initializes the three load ports on the shared device, then maps operator
        /// command names to message posts and publishes state values. These handlers call PostMsg
        /// directly, without the transition check done by CheckToPostMessage.
        /// </summary>
        protected override bool Init()
        {
            _lpms[0] = new LoadPortModule(ModuleName.LoadPort1, _efem);
            _lpms[1] = new LoadPortModule(ModuleName.LoadPort2, _efem);
            _lpms[2] = new LoadPortModule(ModuleName.LoadPort3, _efem);

            _lpms[0].Initialize();
            _lpms[1].Initialize();
            _lpms[2].Initialize();

            OP.Subscribe(string.Format("{0}.{1}", ModuleName.EFEM, EfemOperation.HomeAll), (string cmd, object[] args) =>
            {
                PostMsg(MSG.HomeAll);
                return true;
            });
            OP.Subscribe(string.Format("{0}.{1}", ModuleName.EFEM, EfemOperation.Recover), (string cmd, object[] args) =>
            {
                PostMsg(MSG.Recover);
                return true;
            });
            OP.Subscribe(string.Format("{0}.{1}", ModuleName.EFEM, EfemOperation.Buzzer), (string cmd, object[] args) =>
            {
                PostMsg(MSG.TurnOffBuzzer);
                return true;
            });
            OP.Subscribe(string.Format("{0}.{1}", ModuleName.EFEM, EfemOperation.MoveAbort), (string cmd, object[] args) =>
            {
                PostMsg(MSG.Abort);
                return true;
            });

            // The first argument is forwarded unchanged; fnOnline casts it to bool, so callers
            // must pass a boolean.
            OP.Subscribe(string.Format("{0}.Online", ModuleName.EFEM), (string cmd, object[] args) =>
            {
                PostMsg(MSG.Online, args[0]);
                return true;
            });
            // Pick, Place and Swap pass only their first argument on; the routine receives it as
            // its parameter array.
            OP.Subscribe(string.Format("{0}.{1}", ModuleName.Robot, EfemOperation.Pick), (string cmd, object[] args) =>
            {
                PostMsg(MSG.Pick, args[0]);
                return true;
            });
            OP.Subscribe(string.Format("{0}.{1}", ModuleName.Robot, EfemOperation.Place), (string cmd, object[] args) =>
            {
                PostMsg(MSG.Place, args[0]);
                return true;
            });
            OP.Subscribe(string.Format("{0}.{1}", ModuleName.Robot, EfemOperation.Swap), (string cmd, object[] args) =>
            {
                PostMsg(MSG.Swap, args[0]);
                return true;
            });
            OP.Subscribe(string.Format("{0}.{1}", ModuleName.Robot, EfemOperation.MoveAbort), (string cmd, object[] args) =>
            {
                PostMsg(MSG.Abort);
                return true;
            });
            // A Robot home command homes only the robot (HomeRB), which is accepted only in Idle,
            // unlike EFEM.HomeAll.
            OP.Subscribe(string.Format("{0}.{1}", ModuleName.Robot, EfemOperation.HomeAll), (string cmd, object[] args) =>
            {
                PostMsg(MSG.HomeRB);
                return true;
            });
            // Flip is handled by flip, which turns it into a Grip or Ungrip message.
            OP.Subscribe(string.Format("{0}.{1}", ModuleName.Robot, EfemOperation.Flip), new Func<string, object[], bool>(flip));

            // Aligner and FrogLeg home commands all use HomeAL with the module name as the
            // argument; fnHomeAligner reads it back as a ModuleName.
            OP.Subscribe(string.Format("{0}.{1}", ModuleName.Aligner1, EfemOperation.HomeAll), (string cmd, object[] args) =>
            {
                PostMsg(MSG.HomeAL, ModuleName.Aligner1);
                return true;
            });
            OP.Subscribe(string.Format("{0}.{1}", ModuleName.Aligner2, EfemOperation.HomeAll), (string cmd, object[] args) =>
            {
                PostMsg(MSG.HomeAL, ModuleName.Aligner2);
                return true;
            });
            OP.Subscribe(string.Format("{0}.{1}", ModuleName.FrogLeg1, EfemOperation.HomeAll), (string cmd, object[] args) =>
            {
                PostMsg(MSG.HomeAL, ModuleName.FrogLeg1);
                return true;
            });
            OP.Subscribe(string.Format("{0}.{1}", ModuleName.FrogLeg2, EfemOperation.HomeAll), (string cmd, object[] args) =>
            {
                PostMsg(MSG.HomeAL, ModuleName.FrogLeg2);
                return true;
            });


            // Only Aligner1 forwards two extra arguments; the other align handlers post just the
            // module name.
            OP.Subscribe(string.Format("{0}.{1}", ModuleName.Aligner1, EfemOperation.Align), (string cmd, object[] args) =>
            {
                PostMsg(MSG.Align, ModuleName.Aligner1, args[0], args[1]);
                return true;
            });
            OP.Subscribe(string.Format("{0}.{1}", ModuleName.Aligner2, EfemOperation.Align), (string cmd, object[] args) =>
            {
                PostMsg(MSG.Align, ModuleName.Aligner2);
                return true;
            });
            OP.Subscribe(string.Format("{0}.{1}", ModuleName.FrogLeg1, EfemOperation.Align), (string cmd, object[] args) =>
            {
                PostMsg(MSG.Align, ModuleName.FrogLeg1);
                return true;
            });
            OP.Subscribe(string.Format("{0}.{1}", ModuleName.FrogLeg2, EfemOperation.Align), (string cmd, object[] args) =>
            {
                PostMsg(MSG.Align, ModuleName.FrogLeg2);
                return true;
            });


            // Lift is posted without a direction, so fnLift defaults to raising the pins.
            OP.Subscribe(string.Format("{0}.{1}", ModuleName.Aligner1, EfemOperation.AlignLift), (string cmd, object[] args) =>
            {
                PostMsg(MSG.Lift, ModuleName.Aligner1);
                return true;
            });
            OP.Subscribe(string.Format("{0}.{1}", ModuleName.Aligner2, EfemOperation.AlignLift), (string cmd, object[] args) =>
            {
                PostMsg(MSG.Lift, ModuleName.Aligner2);
                return true;
            });
            OP.Subscribe(string.Format("{0}.{1}", ModuleName.FrogLeg1, EfemOperation.AlignLift), (string cmd, object[] args) =>
            {
                PostMsg(MSG.Lift, ModuleName.FrogLeg1);
                return true;
            });
            OP.Subscribe(string.Format("{0}.{1}", ModuleName.FrogLeg2, EfemOperation.AlignLift), (string cmd, object[] args) =>
            {
                PostMsg(MSG.Lift, ModuleName.FrogLeg2);
                return true;
            });

            DATA.Subscribe($"{Name}.FsmState", () => ((STATE)fsm.State).ToString(), SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe($"{Name}.FsmPrevState", () => ((STATE)fsm.PrevState).ToString(), SubscriptionAttribute.FLAG.IgnoreSaveDB);
            // Reports the last message as a name or number through GetFsmLastMessage.
            DATA.Subscribe($"{Name}.FsmLastMessage", GetFsmLastMessage, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe($"{Name}.RobotMoveAction", () => _efem.TMRobotMoveInfo, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe($"{Name}.IsOnline", () => IsOnline, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            // Starts the settle window so RobotStatus reports Running for the first 200 ms after
            // Init.
            _robotWatch.Restart();
            return true;
        }

        /// <summary>
        /// Builds the transition table: messages valid in any state, timer polling in the resting
        /// states, and for each action a start transition from Idle plus a timer transition that
        /// polls for completion back to Idle.
        /// </summary>
        private void InitFsmMap()
        {
            fsm = new StateMachine<EfemEntity>("EFEM", (int)STATE.Unknown, 50);
            fsm.EnableRepeatedMsg(true);

            // Runs fnMonitor on timer messages in any state without a more specific timer
            // transition; fnMonitor keeps the device and the background processor polled.
            AnyStateTransition(FSM_MSG.TIMEOUT, fnMonitor, FSM_STATE.DEFAULT_STATE);
            AnyStateTransition(MSG.TurnOffBuzzer, fnTurnOffBuzzer, FSM_STATE.DEFAULT_STATE);
            AnyStateTransition(MSG.Recover, fnRecover, STATE.Idle);
            AnyStateTransition(MSG.Error, fnError, STATE.Error);
            AnyStateTransition(MSG.Online, fnOnline, FSM_STATE.DEFAULT_STATE);
            // Picking, Placing and Swapping have their own Abort transitions below that also abort
            // the running routine; this one only returns to Idle.
            AnyStateTransition(MSG.Abort, fnAbortRobot, STATE.Idle);
            AnyStateTransition(MSG.ToInit, fnToInit, STATE.Init);
            // Background commands are forwarded in any state and leave the current state
            // unchanged, so they can run alongside a robot action.
            AnyStateTransition(MSG.BackroundCmd, fnBackroundCommand, FSM_STATE.DEFAULT_STATE);
            AnyStateTransition(MSG.CommReady, fnCommReady, STATE.Init);

            Transition(STATE.Init, FSM_MSG.TIMEOUT, fnMonitor, STATE.Init);
            Transition(STATE.Idle, FSM_MSG.TIMEOUT, fnMonitor, STATE.Idle);
            Transition(STATE.Error, FSM_MSG.TIMEOUT, fnMonitor, STATE.Error);

            #region HomeAll
            // Full homing is accepted from Init, Idle and Error, and is the way out of both the
            // initial and the error states besides Recover.
            Transition(STATE.Init, MSG.HomeAll, fnHomeAll, STATE.Initializing);
            Transition(STATE.Idle, MSG.HomeAll, fnHomeAll, STATE.Initializing);
            Transition(STATE.Error, MSG.HomeAll, fnHomeAll, STATE.Initializing);
            // Timer ticks in Initializing poll the home routine; fnHomingTimeout returns true only
            // when it ends.
            Transition(STATE.Initializing, FSM_MSG.TIMEOUT, fnHomingTimeout, STATE.Idle);
            #endregion

            #region Home(Robot)
            Transition(STATE.Idle, MSG.HomeRB, fnHomeRobot, STATE.InitingRB);
            Transition(STATE.InitingRB, FSM_MSG.TIMEOUT, fnHomingTimeout, STATE.Idle);
            #endregion

            #region Home(Align)
            Transition(STATE.Idle, MSG.HomeAL, fnHomeAligner, STATE.InitingAL);
            Transition(STATE.InitingAL, FSM_MSG.TIMEOUT, fnHomingTimeout, STATE.Idle);
            #endregion

            #region Pick
            Transition(STATE.Idle, MSG.Pick, FnStartPick, STATE.Picking);
            Transition(STATE.Picking, FSM_MSG.TIMEOUT, FnPickTimeout, STATE.Idle);
            Transition(STATE.Picking, MSG.Abort, FnAbortPick, STATE.Idle);
            #endregion

            #region Place
            Transition(STATE.Idle, MSG.Place, FnStartPlace, STATE.Placing);
            Transition(STATE.Placing, FSM_MSG.TIMEOUT, FnPlaceTimeout, STATE.Idle);
            Transition(STATE.Placing, MSG.Abort, FnAbortPlace, STATE.Idle);
            #endregion

            #region Swap
            Transition(STATE.Idle, MSG.Swap, FnStartSwap, STATE.Swapping);
            Transition(STATE.Swapping, FSM_MSG.TIMEOUT, FnSwapTimeout, STATE.Idle);
            Transition(STATE.Swapping, MSG.Abort, FnAbortSwap, STATE.Idle);
            #endregion

            #region Goto
            // Goto, Map, Grip and Ungrip complete through fnActionDone, which only checks that the
            // device status is End.
            Transition(STATE.Idle, MSG.Goto, fnGoto, STATE.Gotoing);
            Transition(STATE.Gotoing, FSM_MSG.TIMEOUT, fnActionDone, STATE.Idle);
            #endregion

            #region Map
            Transition(STATE.Idle, MSG.Map, fnMap, STATE.Mapping);
            Transition(STATE.Mapping, FSM_MSG.TIMEOUT, fnActionDone, STATE.Idle);
            #endregion

            #region Grip 夹取
            Transition(STATE.Idle, MSG.Grip, fnGrip, STATE.Gripping);
            Transition(STATE.Gripping, FSM_MSG.TIMEOUT, fnActionDone, STATE.Idle);
            #endregion

            #region UnGrip 松开
            Transition(STATE.Idle, MSG.Ungrip, fnUngrip, STATE.Ungripping);
            Transition(STATE.Ungripping, FSM_MSG.TIMEOUT, fnActionDone, STATE.Idle);
            #endregion

            #region Lift
            Transition(STATE.Idle, MSG.Lift, fnLift, STATE.Lifting);
            Transition(STATE.Lifting, FSM_MSG.TIMEOUT, fnLiftTimeout, STATE.Idle);
            #endregion

            #region Align
            Transition(STATE.Idle, MSG.Align, fnAlign, STATE.Aligning);
            Transition(STATE.Aligning, FSM_MSG.TIMEOUT, fnAlignTimeout, STATE.Idle);
            // Aligning can also be completed by an ActionDone message, again tied to the device
            // status.
            Transition(STATE.Aligning, MSG.ActionDone, fnActionDone, STATE.Idle);
            #endregion

            // Registers readable names for every state and message value so the state machine can
            // report them.
            EnumLoop<STATE>.ForEach(item => fsm.MapState((int)item, item.ToString()));
            EnumLoop<MSG>.ForEach(item => fsm.MapMessage((int)item, item.ToString()));
            Running = true;
        }

        private bool fnCommReady(object[] param)
        {
            return true;
        }
        /// <summary>
        /// Starts the home routine for the whole EFEM; any result other than Running is returned as
        /// false.
        /// </summary>
        private bool fnHomeAll(object[] param)
        {
            var ret = _homeRoutine.Start(ModuleName.EFEM);
            if (ret == RState.Running)
                return true;
            return false;
        }

        /// <summary>
        /// Shared by full, robot and aligner homing, since all three start the same home routine.
        /// Failed or Timeout posts Error, End returns true, and Running returns false so polling
        /// continues.
        /// </summary>
        private bool fnHomingTimeout(object[] param)
        {
            var ret = _homeRoutine.Monitor();

            if (ret == RState.Failed || ret == RState.Timeout)
            {
                PostMsg(MSG.Error);
                return false;
            }

            if (ret == RState.End)
                return true;

            return false;
        }

        private bool fnHomeRobot(object[] param)
        {
            var ret = _homeRoutine.Start(ModuleName.Robot);
            if (ret == RState.Running)
                return true;
            return false;
        }
        /// <summary>
        /// The target comes from param[0] as a module name string or a ModuleName; any other type
        /// throws ArgumentException, and an empty param array fails on the index.
        /// </summary>
        private bool fnHomeAligner(object[] param)
        {
            ModuleName module = ModuleName.EFEM;
            if (param[0] is string)
                module = ModuleNameString.ToEnum((string)param[0]);
            else if (param[0] is ModuleName)
                module = (ModuleName)param[0];
            else throw new ArgumentException("Argument error");

            var ret = _homeRoutine.Start(module);
            if (ret == RState.Running)
                return true;
            return false;
        }
        private bool fnActionDone(object[] param)
        {
            return _efem.Status == RState.End;
        }

        /// <summary>
        /// Posts only if the current state has a transition for msg, otherwise logs the state and
        /// message and returns false. Example: InvokePick while in Placing finds no Placing/Pick
        /// transition, so it returns false and the caller gets IGNORED.
        /// </summary>
        public bool CheckToPostMessage(int msg, params object[] args)
        {
            if (!fsm.FindTransition(fsm.State, msg))
            {
                LOG.Write(eEvent.ERR_EFEM, ModuleName.EFEM, $"{Name} is in {(STATE)fsm.State} state，can not do {(MSG)msg}");
                return false;
            }
            // Set before posting so the machine is running when the message arrives.
            Running = true;
            fsm.PostMsg(msg, args);
            return true;
        }

        /// <summary>
        /// On each tick, a change of the device from Running to any other status is a rising edge
        /// that restarts _robotWatch for RobotStatus; then the device and background queue are
        /// polled.
        /// </summary>
        private bool fnMonitor(object[] param)
        {

            _robotIdleTrigger.CLK = _efem.Status != RState.Running;
            if (_robotIdleTrigger.Q)
                _robotWatch.Restart();

            _efem.Monitor();
            _backroundMsgPrococessor.Monitor();
            return true;
        }
        private bool fnOnline(object[] param)
        {
            // Throws if param[0] is not a boolean; the device is told first, then IsOnline is
            // updated for the DATA subscription.
            bool online = (bool)param[0];
            _efem?.SetOnline(online);
            IsOnline = online;
            return true;
        }
        /// <summary>
        /// Example: a last message of 2 gives "Place", the timer message gives "Timer", and Online
        /// (9) or Light (101) come back as the digits "9" and "101".
        /// </summary>
        private string GetFsmLastMessage()
        {
            int msg = fsm.LastMsg;
            if (msg >= (int)MSG.HomeAll && msg <= (int)MSG.Error)
                return ((MSG)msg).ToString();
            if (msg == (int)FSM_MSG.TIMEOUT)
                return "Timer";
            return msg.ToString();
        }
        private bool fnError(object[] param)
        {
            return true;
        }

        private bool fnToInit(object[] param)
        {
            return true;
        }

        /// <summary>
        /// Clears the device error; the Recover transition then moves to Idle from any state.
        /// </summary>
        private bool fnRecover(object[] param)
        {
            _efem.ClearError();
            return true;
        }

        private bool fnAbortRobot(object[] param)
        {
            return true;
        }

        /// <summary>
        /// param holds the arguments given to SendEfemBackroundCommand.
        /// </summary>
        private bool fnBackroundCommand(object[] param)
        {
            _backroundMsgPrococessor.SendBackroundCommand(param);
            return true;
        }

        private bool fnTurnOffBuzzer(object[] param)
        {
            return false;
        }

        /// <summary>
        /// The whole parameter array goes to the pick routine, in the order InvokePick posts it:
        /// source, slot, hand, size.
        /// </summary>
        private bool FnStartPick(object[] param)
        {
            var ret = _pickRoutine.Start(param);
            if (ret == RState.Running)
                return true;
            return false;
        }

        /// <summary>
        /// Polled on each timer tick in Picking. Failure or timeout posts Error and asks the route
        /// manager to abort work involving the EFEM; End returns true; Running returns false and
        /// waits for the next tick.
        /// </summary>
        private bool FnPickTimeout(object[] param)
        {
            var ret = _pickRoutine.Monitor();

            if (ret == RState.Failed || ret == RState.Timeout)
            {
                PostMsg(MSG.Error);
                Singleton<RouteManager>.Instance.InvokeAbort(new object[] { ModuleName.EFEM });
                return false;
            }

            if (ret == RState.End)
                return true;
            return false;
        }

        /// <summary>
        /// Stops the pick routine when Abort arrives during Picking; the transition then goes to
        /// Idle.
        /// </summary>
        private bool FnAbortPick(object[] param)
        {
            _pickRoutine.Abort();
            return true;
        }

        /// <summary>
        /// Parameters arrive in InvokePlace order: target, slot, hand, size.
        /// </summary>
        private bool FnStartPlace(object[] param)
        {
            var ret = _placeRoutine.Start(param);
            if (ret == RState.Running)
                return true;
            return false;
        }

        /// <summary>
        /// Same polling rules as FnPickTimeout, applied to the place routine.
        /// </summary>
        private bool FnPlaceTimeout(object[] param)
        {
            var ret = _placeRoutine.Monitor();

            if (ret == RState.Failed || ret == RState.Timeout)
            {
                PostMsg(MSG.Error);
                Singleton<RouteManager>.Instance.InvokeAbort(new object[] { ModuleName.EFEM });
                return false;
            }

            if (ret == RState.End)
                return true;
            return false;
        }

        private bool FnAbortPlace(object[] param)
        {
            _placeRoutine.Abort();
            return true;
        }

        /// <summary>
        /// Parameters arrive in InvokePickAndPlace order: module, pick slot, pick hand, place hand,
        /// place slot, size.
        /// </summary>
        private bool FnStartSwap(object[] param)
        {
            var ret = _swapRoutine.Start(param);
            if (ret == RState.Running)
                return true;
            return false;
        }

        /// <summary>
        /// Same polling rules as FnPickTimeout, applied to the swap routine.
        /// </summary>
        private bool FnSwapTimeout(object[] param)
        {
            var ret = _swapRoutine.Monitor();

            if (ret == RState.Failed || ret == RState.Timeout)
            {
                PostMsg(MSG.Error);
                Singleton<RouteManager>.Instance.InvokeAbort(new object[] { ModuleName.EFEM });
                return false;
            }

            if (ret == RState.End)
                return true;
            return false;
        }

        private bool FnAbortSwap(object[] param)
        {
            _swapRoutine.Abort();
            return true;
        }

        /// <summary>
        /// Only param[0] is read, as a module name string or ModuleName; the slot posted by
        /// InvokeGoto is not used, and the move always uses Blade1.
        /// </summary>
        private bool fnGoto(object[] param)
        {
            ModuleName module = ModuleName.EFEM;
            if (param[0] is string)
                module = ModuleNameString.ToEnum((string)param[0]);
            else if (param[0] is ModuleName)
                module = (ModuleName)param[0];
            else throw new ArgumentException("Argument error");

            _efem.Goto(module, Hand.Blade1);
            return true;
        }

        /// <summary>
        /// param[0] names the module as string or ModuleName; an optional boolean param[1] picks
        /// the direction, and it defaults to up when absent.
        /// </summary>
        private bool fnLift(object[] param)
        {
            ModuleName module = ModuleName.EFEM;
            if (param[0] is string)
                module = ModuleNameString.ToEnum((string)param[0]);
            else if (param[0] is ModuleName)
                module = (ModuleName)param[0];
            else throw new ArgumentException("Argument error");

            bool up = true;
            if (param.Length > 1)
                up = (bool)param[1];
            string target;

            //上升
            if (up)
            {
                target = "Up";
                // If the device refuses the command, false is returned and LiftMessage keeps its
                // earlier value.
                if (!_efem.SetPinUp(module))
                    return false;
            }
            //下降
            else
            {
                target = "Down";
                if (!_efem.SetPinDown(module))
                    return false;
            }
            // Remembered so fnLiftTimeout knows which sensor pattern means done.
            LiftMessage = target;
            return true;
        }

        private string LiftMessage;
        /// <summary>
        /// Done only when the sensors agree: for "Up", up is set and down is clear; for "Down", the
        /// reverse. Before any lift, LiftMessage is null and this returns false.
        /// </summary>
        private bool fnLiftTimeout(object[] param)
        {
            if (LiftMessage == "Up")
                return !_efem.LiftIsDown && _efem.LiftIsUp;
            else if (LiftMessage == "Down")
                return _efem.LiftIsDown && !_efem.LiftIsUp;

            return false;
        }

        /// <summary>
        /// The routine gets the full argument array, module first; InvokeAlign also passes reserv
        /// and angle.
        /// </summary>
        private bool fnAlign(object[] param)
        {
            var ret = _alignRoutine.Start(param);
            if (ret == RState.Running)
                return true;
            return false;
        }

        /// <summary>
        /// Failure or timeout posts Error but, unlike pick, place and swap, does not call the route
        /// manager abort.
        /// </summary>
        private bool fnAlignTimeout(object[] param)
        {
            RState ret = _alignRoutine.Monitor();

            if (ret == RState.Failed || ret == RState.Timeout)
            {
                PostMsg(MSG.Error);
                return false;
            }

            if (ret == RState.End)
                return true;
            return false;
        }

        /// <summary>
        /// param[0] gives the target as string or ModuleName; false from the device is passed back
        /// as the handler result.
        /// </summary>
        private bool fnMap(object[] param)
        {
            ModuleName module = ModuleName.EFEM;
            if (param[0] is string)
                module = ModuleNameString.ToEnum((string)param[0]);
            else if (param[0] is ModuleName)
                module = (ModuleName)param[0];
            else throw new ArgumentException("Argument error");

            if (!_efem.Map(module))
                return false;
            return true;
        }
        /// <summary>
        /// param[0] must be a string naming a Hand value; Enum.Parse throws for any other name.
        /// </summary>
        private bool fnGrip(object[] param)
        {
            Hand hand = (Hand)Enum.Parse(typeof(Hand), (string)param[0]);
            if (!_efem.Grip(hand, true))
                return false;
            return true;
        }
        private bool fnUngrip(object[] param)
        {
            Hand hand = (Hand)Enum.Parse(typeof(Hand), (string)param[0]);
            if (!_efem.Grip(hand, false))
                return false;
            return true;
        }
        /// <summary>
        /// Only the "Home" function is recognized; it returns the HomeAll id. Any other name
        /// returns IGNORED.
        /// </summary>
        public int Invoke(string function, params object[] args)
        {
            switch (function)
            {
                case "Home":
                    CheckToPostMessage((int)MSG.HomeAll);
                    return (int)MSG.HomeAll;
            }
            return (int)FSM_MSG.IGNORED;
        }

        /// <summary>
        /// Takes an id returned by the Invoke methods and asks the state machine whether that
        /// message has been executed.
        /// </summary>
        public bool CheckAcked(int msg)
        {
            return fsm.CheckExecuted(msg);
        }

        /// <summary>
        /// Posts Recover only from Error, so a reset in any other state does nothing.
        /// </summary>
        internal void InvokeReset()
        {
            if (fsm.State == (int)STATE.Error)
            {
                PostMsg((int)MSG.Recover);
            }
        }

        #region Manual Interface

        /// <summary>
        /// Returns the posted message id on success, or IGNORED when the current state has no Align
        /// transition; the manual Invoke methods below follow the same pattern.
        /// </summary>
        public int InvokeAlign(string module, int reserv, float angle)
        {
            if (CheckToPostMessage((int)MSG.Align, module, reserv, angle))
            {
                return (int)MSG.Align;
            }
            return (int)FSM_MSG.IGNORED;
        }

        /// <summary>
        /// Posts Lift with false, so fnLift lowers the pins on the named module.
        /// </summary>
        public int InvokeLiftDown(string module)
        {
            if (CheckToPostMessage((int)MSG.Lift, module, false))
            {
                return (int)MSG.Lift;
            }
            return (int)FSM_MSG.IGNORED;
        }

        public int InvokePick(ModuleName source, int slot, Hand hand, WaferSize size)
        {
            if (CheckToPostMessage((int)MSG.Pick, source, slot, hand, size))
            {
                return (int)MSG.Pick;
            }
            return (int)FSM_MSG.IGNORED;
        }

        public int InvokeGoto(ModuleName source, int slot)
        {
            if (CheckToPostMessage((int)MSG.Goto, source, slot))
            {
                return (int)MSG.Goto;
            }
            return (int)FSM_MSG.IGNORED;
        }

        public int InvokePlace(ModuleName target, int slot, Hand hand, WaferSize size)
        {
            if (CheckToPostMessage((int)MSG.Place, target, slot, hand, size))
            {
                return (int)MSG.Place;
            }
            return (int)FSM_MSG.IGNORED;
        }

        /// <summary>
        /// Argument order here differs from the method's own: pick slot comes before pick hand in
        /// the posted message.
        /// </summary>
        public int InvokePickAndPlace(ModuleName targetModule, Hand pickHand, int pickSlot, Hand placeHand, int placeSlot, WaferSize size)
        {
            if (CheckToPostMessage((int)MSG.Swap, targetModule, pickSlot, pickHand, placeHand, placeSlot, size))
            {
                return (int)MSG.Swap;
            }
            return (int)FSM_MSG.IGNORED;
        }
        public int InvokeMap(string target)
        {
            if (CheckToPostMessage((int)MSG.Map, target))
            {
                return (int)MSG.Map;
            }
            return (int)FSM_MSG.IGNORED;
        }

        public int InvokeFlip(Hand hand)
        {
            if (CheckToPostMessage((int)MSG.Flip, hand))
            {
                return (int)MSG.Flip;
            }
            return (int)FSM_MSG.IGNORED;

        }

        /// <summary>
        /// args is passed as a single array argument, which fnBackroundCommand forwards to the
        /// background processor.
        /// </summary>
        public int SendEfemBackroundCommand(params object[] args)
        {
            if (CheckToPostMessage((int)MSG.BackroundCmd, args))
            {
                return (int)MSG.BackroundCmd;
            }
            return (int)FSM_MSG.IGNORED;
        }

        /// <summary>
        /// Returns false for every module, transfer type and slot.
        /// </summary>
        public bool IsPrepareTransferReady(ModuleName module, EnumTransferType type, int slot)
        {
            return false;
        }

        /// <summary>
        /// These checks return true for every module.
        /// </summary>
        internal bool CheckReadyRunNewJob(ModuleName module)
        {
            return true;
        }

        internal bool CheckReadyTransfer(ModuleName module)
        {
            return true;
        }

        internal bool CheckPlaced(ModuleName module)
        {
            return true;
        }

        internal void NoteJobStart(ModuleName module)
        {
        }

        internal void NoteJobComplete(ModuleName module)
        {
        }

        #endregion

        /// <summary>
        /// Indexes the load ports like NotifyLP, so the module's enum value minus one must fall in
        /// 0 to 2 and Init must have run.
        /// </summary>
        public string LPCarrierId(ModuleName moduleName)
        {
            return _lpms[(int)moduleName - 1].LPDevice.CarrierId;
        }

        /// <summary>
        /// args[0] equal to "on" in any letter case posts Grip; any other text posts Ungrip.
        /// args[1] becomes the hand name that fnGrip or fnUngrip parses.
        /// </summary>
        private bool flip(string cmd, object[] args)
        {
            bool onoff = ((string)args[0]).ToLower() == "on";
            PostMsg(onoff ? (int)MSG.Grip : (int)MSG.Ungrip, args[1]);
            return true;
        }

    }



}
