/*
 * Runs one EFEM load port as a message-driven state machine. Operator commands subscribed under
 * the module name are posted as MSG values, and transitions out of Idle start one of the routines
 * built in InitRoutine and move into a matching busy state. While the port is busy, each timer
 * tick polls the running routine: End returns the port to Idle, Failed or Timeout posts Error, and
 * Abort leaves the busy state at once. Only a completed home sets _isInit, and Reset out of Error
 * reaches Idle only after that. State and last-message strings are published for display, and the
 * two Check methods read cassette flags from the shared EFEM device.
 */
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Fsm;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using Torrozo.Sorter.Common;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.Schedulers;
using MECF.Framework.RT.ModuleLibrary.LPModules;
using System;
using System.Timers;
using Venus_Core;
using Venus_RT.Devices.EFEM;

namespace Venus_RT.Modules.LPs
{
    internal sealed class LoadPortModule : LoadPortModuleBase
    {
        /// <summary>
        /// Shared EFEM device that supplies this port's Loadport object and answers the cassette,
        /// map and thickness checks for any module passed in.
        /// </summary>
        readonly EfemBase _efem;
        /// <summary>
        /// Set once in the constructor with an 'as' cast, so it is null when the EFEM entry for
        /// this module is not a Loadport. FsmStartLoad and FsmStartUnload call it without a null
        /// check.
        /// </summary>
        Loadport _lpDevice;
        private LoadPortHomeRoutine _home;
        private LoadPortClampRoutine _clamp;
        private LoadPortReadCarrierIdRoutine _readCarrierId;
        private LoadPortWriteCarrierIdRoutine _writeCarrierId;
        private LoadPortReadTagDataRoutine _readTag;
        private LoadPortWriteTagDataRoutine _writeTag;
        private LoadPortUnclampRoutine _unclamp;
        private LoadPortDockRoutine _dock;
        private LoadPortUnDockRoutine _undock;
        private LoadPortLoadRoutine _load;
        private LoadPortUnloadRoutine _unload;
        /// <summary>
        /// Raised with the module name each time the machine enters Error, through FsmEnterError.
        /// </summary>
        public event Action<string> OnEnterError;

        public Loadport LPDevice
        {
            get { return _lpDevice; }
        }

        /// <summary>
        /// Both conditions must hold. A port in Idle is not ready while CheckAllMessageProcessed
        /// reports false, for example right after a command has been posted but not yet handled.
        /// </summary>
        public override bool IsReady => FsmState == (int)STATE.Idle && CheckAllMessageProcessed();

        public override bool IsError => FsmState == (int)STATE.Error;

        public override bool IsInit => FsmState == (int)STATE.Init;

        /// <summary>
        /// Reads the robot status of the EFEM held by RouteManager, not the _efem passed to this
        /// module.
        /// </summary>
        public bool IsRobotIdle => Singleton<RouteManager>.Instance.EFEM.RobotStatus == RState.End;

        /// <summary>
        /// The slot count passed to the base class comes from the system configuration key
        /// EFEM.LoadPort.SlotNumber. The FSM map is built before any operation is subscribed.
        /// _lpDevice is assigned before InitRoutine, so it is already set when the routines are
        /// constructed with this module.
        /// </summary>
        public LoadPortModule(ModuleName module, EfemBase efem) : base(SC.GetValue<int>("EFEM.LoadPort.SlotNumber"))
        {
            Name = module.ToString();
            Module = module.ToString();
            _efem = efem;
            InitFsmMap();

            // Each handler below only queues a message and returns true. Whether the command runs
            // depends on the current state when the message is taken from the queue, not on this
            // return value.
            OP.Subscribe(Module + ".ReadCarrierId", (cmd, args) =>
            {
                PostMsg(MSG.ReadCarrierId);
                return true;
            });

            OP.Subscribe(Module + ".WriteCarrierID", (cmd, args) =>
            {
                // args[0] travels as the message parameter, and FsmStartWriteCarrierId casts it to
                // string.
                PostMsg(MSG.WriteCarrierID, args[0]);
                return true;
            });

            OP.Subscribe(Module + ".ReadTagData", (cmd, args) =>
            {
                PostMsg(MSG.ReadTagData);
                return true;
            });

            OP.Subscribe(Module + ".WriteTagData", (cmd, args) =>
            {
                PostMsg(MSG.WriteTagData, args[0]);
                return true;
            });

            OP.Subscribe(Module + ".Load", (cmd, args) =>
            {
                PostMsg(MSG.Load);
                return true;
            });

            OP.Subscribe(Module + ".Unload", (cmd, args) =>
            {
                PostMsg(MSG.Unload);
                return true;
            });

            OP.Subscribe(Module + ".Clamp", (cmd, args) =>
            {
                PostMsg(MSG.Clamp);
                return true;
            });

            OP.Subscribe(Module + ".Unclamp", (cmd, args) =>
            {
                PostMsg(MSG.Unclamp);
                return true;
            });

            OP.Subscribe(Module + ".Dock", (cmd, args) =>
            {
                PostMsg(MSG.Dock);
                return true;
            });

            OP.Subscribe(Module + ".Undock", (cmd, args) =>
            {
                PostMsg(MSG.Undock);
                return true;
            });

            OP.Subscribe(Module + ".Home", (cmd, args) =>
            {
                PostMsg(MSG.Home);
                return true;
            });

            OP.Subscribe(Module + ".Abort", (cmd, args) =>
            {
                PostMsg(MSG.Abort);
                return true;
            });

            OP.Subscribe(Module + ".Online", (cmd, args) =>
            {
                // fnOnline casts this argument to bool, so a non-boolean value throws when the
                // message is handled.
                PostMsg(MSG.Online, args[0]);
                return true;
            });

            // Unlike the other operations, the result of CheckToPostMessage is returned to the
            // caller instead of a fixed true.
            OP.Subscribe(Name + ".OpenDoor", (cmd, args) =>
            {
                return CheckToPostMessage((int)MSG.OpenDoor);
            });
            OP.Subscribe(Name + ".CloseDoor", (cmd, args) =>
            {
                return CheckToPostMessage((int)MSG.CloseDoor);
            });
            OP.Subscribe(Module + ".ReSet", (cmd, args) =>
            {
                PostMsg(MSG.Reset);
                return true;
            });

            // Status and FsmState publish the same state name.
            DATA.Subscribe(Module + ".Status", () =>
            {
                return ((STATE)FsmState).ToString();
            }, SubscriptionAttribute.FLAG.IgnoreSaveDB);

            DATA.Subscribe(Module + ".FsmState", () => {
                return ((STATE)FsmState).ToString();
            }, SubscriptionAttribute.FLAG.IgnoreSaveDB);

            DATA.Subscribe(Module + ".FsmPrevState", () => {
                return ((STATE)FsmPreviousState).ToString();
            }, SubscriptionAttribute.FLAG.IgnoreSaveDB);

            DATA.Subscribe(Module + ".FsmLastMessage", () => {
                return GetFsmLastMessage();
            }, SubscriptionAttribute.FLAG.IgnoreSaveDB);

            // This lookup runs after all subscriptions are made, so a command that arrives earlier
            // than this line would see a null _lpDevice.
            _lpDevice = efem[module] as Loadport;
            InitRoutine();
        }

        /// <summary>
        /// Each routine is built once and reused for every run. Per-run inputs such as set points
        /// are written into these instances just before StartRoutine.
        /// </summary>
        private void InitRoutine()
        {
            _home = new LoadPortHomeRoutine(this);
            _clamp = new LoadPortClampRoutine(this);
            _dock = new LoadPortDockRoutine(this);
            _readCarrierId = new LoadPortReadCarrierIdRoutine(this);
            _writeCarrierId = new LoadPortWriteCarrierIdRoutine(this);
            _readTag = new LoadPortReadTagDataRoutine(this);
            _writeTag = new LoadPortWriteTagDataRoutine(this);
            _unclamp = new LoadPortUnclampRoutine(this);
            _undock = new LoadPortUnDockRoutine(this);
            _load = new LoadPortLoadRoutine(this);
            _unload = new LoadPortUnloadRoutine(this);
        }

        /// <summary>
        /// Turns the last handled message number into a readable name. Example: 9 gives "Load", and
        /// FSM_MSG.TIMER gives "Timer". Any other value outside 0 to 20 gives its number as text.
        /// </summary>
        private string GetFsmLastMessage()
        {
            int message = FsmLastMessage;
            // The upper bound is OpenDoor because it is the last MSG member. A member added after
            // it would be shown only as a number.
            if (message < 0 || message > (int)MSG.OpenDoor)
            {
                if ((message == (int)FSM_MSG.TIMER)) { return "Timer"; }
                return message.ToString();
            }
            return ((MSG)message).ToString();
        }

        private void InitFsmMap()
        {
            // STATE.Idle is the state handed to EnableFsm. The numeric argument is passed through
            // as is.
            EnableFsm(50, STATE.Idle);
            // Online is accepted in every state and keeps the current state.
            AnyStateTransition(MSG.Online, fnOnline, FSM_STATE.SAME);
            // Error is accepted in every state, and FsmOnError decides whether the move to Error
            // happens.
            AnyStateTransition(MSG.Error, FsmOnError, STATE.Error);

            // FsmReset returns false until a home has completed, which keeps the port in Error.
            Transition(STATE.Error, MSG.Reset, FsmReset, STATE.Idle);
            // Only the entry action does work. It raises OnEnterError.
            EnterExitTransition<STATE, FSM_MSG>(STATE.Error, FsmEnterError, FSM_MSG.NONE, FsmExitError);

            // Home is accepted from Init, Error and Idle, so homing is the way out of Init.
            Transition(STATE.Init, MSG.Home, FsmStartHome, STATE.Homing);
            Transition(STATE.Error, MSG.Home, FsmStartHome, STATE.Homing);
            Transition(STATE.Idle, MSG.Home, FsmStartHome, STATE.Homing);
            // FsmMonitorHomeTask reports true only on End, which moves the port from Homing to
            // Idle.
            Transition(STATE.Homing, FSM_MSG.TIMER, FsmMonitorHomeTask, STATE.Idle);
            // An error during homing has a dedicated target of Init with no handler, apart from
            // the any-state Error transition.
            Transition(STATE.Homing, MSG.Error, null, STATE.Init);
            // Aborting a home lands in Init rather than Idle, because the port has not been homed.
            Transition(STATE.Homing, MSG.Abort, FsmAbortTask, STATE.Init);

            // Each action below follows the same triple. Idle plus the command starts a routine
            // and enters the busy state. The timer polls the routine through FsmMonitorTask back
            // to Idle. Abort returns to Idle.
            Transition(STATE.Idle, MSG.Load, FsmStartLoad, STATE.Loading);
            Transition(STATE.Loading, FSM_MSG.TIMER, FsmMonitorTask, STATE.Idle);
            Transition(STATE.Loading, MSG.Abort, FsmAbortTask, STATE.Idle);

            Transition(STATE.Idle, MSG.Unload, FsmStartUnload, STATE.Unloading);
            Transition(STATE.Unloading, FSM_MSG.TIMER, FsmMonitorTask, STATE.Idle);
            Transition(STATE.Unloading, MSG.Abort, FsmAbortTask, STATE.Idle);

            Transition(STATE.Idle, MSG.ReadCarrierId, FsmStartReadCarrierId, STATE.ReadingCarrierId);
            Transition(STATE.ReadingCarrierId, FSM_MSG.TIMER, FsmMonitorTask, STATE.Idle);
            Transition(STATE.ReadingCarrierId, MSG.Abort, FsmAbortTask, STATE.Idle);

            Transition(STATE.Idle, MSG.Clamp, FsmStartClamp, STATE.Clamping);
            Transition(STATE.Clamping, FSM_MSG.TIMER, FsmMonitorTask, STATE.Idle);
            Transition(STATE.Clamping, MSG.Abort, FsmAbortTask, STATE.Idle);

            Transition(STATE.Idle, MSG.Unclamp, FsmStartUnclamp, STATE.Unclamping);
            Transition(STATE.Unclamping, FSM_MSG.TIMER, FsmMonitorTask, STATE.Idle);
            Transition(STATE.Unclamping, MSG.Abort, FsmAbortTask, STATE.Idle);

            Transition(STATE.Idle, MSG.Dock, FsmStartDock, STATE.Docking);
            Transition(STATE.Docking, FSM_MSG.TIMER, FsmMonitorTask, STATE.Idle);
            Transition(STATE.Docking, MSG.Abort, FsmAbortTask, STATE.Idle);

            Transition(STATE.Idle, MSG.Undock, FsmStartUndock, STATE.Undocking);
            Transition(STATE.Undocking, FSM_MSG.TIMER, FsmMonitorTask, STATE.Idle);
            Transition(STATE.Undocking, MSG.Abort, FsmAbortTask, STATE.Idle);

            Transition(STATE.Idle, MSG.WriteCarrierID, FsmStartWriteCarrierId, STATE.WritingCarrierId);
            Transition(STATE.WritingCarrierId, FSM_MSG.TIMER, FsmMonitorTask, STATE.Idle);
            Transition(STATE.WritingCarrierId, MSG.Abort, FsmAbortTask, STATE.Idle);

            Transition(STATE.Idle, MSG.ReadTagData, FsmStartReadTagData, STATE.ReadingTagData);
            Transition(STATE.ReadingTagData, FSM_MSG.TIMER, FsmMonitorTask, STATE.Idle);
            Transition(STATE.ReadingTagData, MSG.Abort, FsmAbortTask, STATE.Idle);

            Transition(STATE.Idle, MSG.WriteTagData, FsmStartWriteTagData, STATE.WritingTagData);
            Transition(STATE.WritingTagData, FSM_MSG.TIMER, FsmMonitorTask, STATE.Idle);
            Transition(STATE.WritingTagData, MSG.Abort, FsmAbortTask, STATE.Idle);

            // Registers every STATE and MSG name with the FSM so states and messages can be shown
            // by name.
            EnumLoop<STATE>.ForEach((item) => { MapState((int)item, item.ToString()); });
            EnumLoop<MSG>.ForEach((item) => { MapMessage((int)item, item.ToString()); });
        }

        /// <summary>
        /// Returns true without touching the running routine, so Abort always completes the
        /// transition out of the busy state.
        /// </summary>
        private bool FsmAbortTask(object[] param)
        {
            return true;
        }

        /// <summary>
        /// While _isInit is false, ToInit is posted and false is returned, leaving the port in
        /// Error. After a successful home, Reset moves the port to Idle.
        /// </summary>
        private bool FsmReset(object[] param)
        {
            if (!_isInit)
            {
                PostMsg(MSG.ToInit);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Cleared when a home routine starts running and set only when it reports End. An aborted
        /// or failed home therefore leaves it false.
        /// </summary>
        private bool _isInit = false;
        /// <summary>
        /// Returns false when the port is already in Error, so a repeated Error message does not
        /// re-enter the state or raise OnEnterError again.
        /// </summary>
        private bool FsmOnError(object[] param)
        {
            if (FsmState == (int)STATE.Error)
            {
                return false;
            }
            // Any routine in progress is aborted before the state changes.
            AbortRoutine();
            // In Init the port stays where it is after the abort and does not move to Error.
            if (FsmState == (int)STATE.Init)
            {
                return false;
            }
            return true;
        }

        private bool FsmExitError(object[] m)
        {
            return true;
        }

        private bool FsmEnterError(object[] m)
        {
            if (OnEnterError != null)
            {
                OnEnterError.Invoke(Module);
            }
            return true;
        }


        /// <summary>
        /// Shared poll for every busy state except Homing. Running returns false and keeps the busy
        /// state. End returns true and moves the port to Idle.
        /// </summary>
        private bool FsmMonitorTask(object[] param)
        {
            RState routeState = MonitorRoutine();
            if (routeState == RState.Failed || routeState == RState.Timeout)
            {
                // The posted Error is handled on a later cycle through the any-state transition,
                // and returning false keeps the busy state until then.
                PostMsg(MSG.Error);
                return false;
            }
            return routeState == RState.End;
        }

        /// <summary>
        /// Failed or End from StartRoutine returns false, so the port never enters Homing and
        /// _isInit keeps its previous value.
        /// </summary>
        private bool FsmStartHome(object[] param)
        {
            RState ret = StartRoutine(_home);
            if (ret == RState.Failed || ret == RState.End)
            { return false; }
            // Cleared only once the routine is actually running, so a home that fails to start
            // does not undo an earlier successful home.
            _isInit = false;
            return ret == RState.Running;
        }

        /// <summary>
        /// The port stays in Homing until the routine reports End. Only End marks the port as
        /// initialised, and Failed or Timeout posts Error.
        /// </summary>
        private bool FsmMonitorHomeTask(object[] param)
        {
            RState routeState = MonitorRoutine();
            if (routeState == RState.Failed || routeState == RState.Timeout)
            {
                PostMsg(MSG.Error);
                return false;
            }
            if (routeState == RState.End)
            {
                _isInit = true;
                return true;
            }
            return false;
        }

        private bool FsmStartUndock(object[] param)
        {
            RState ret = StartRoutine(_undock);
            if (ret == RState.Failed || ret == RState.End)
            { return false; }
            return ret == RState.Running;
        }

        private bool FsmStartDock(object[] param)
        {
            RState ret = StartRoutine(_dock);
            if (ret == RState.Failed || ret == RState.End)
            { return false; }
            return ret == RState.Running;
        }

        private bool FsmStartUnclamp(object[] param)
        {
            RState ret = StartRoutine(_unclamp);
            if (ret == RState.Failed || ret == RState.End)
            { return false; }
            return ret == RState.Running;
        }

        private bool FsmStartClamp(object[] param)
        {
            // The single _clamp instance keeps this flag between runs, so it is set explicitly for
            // every Clamp command.
            _clamp.IsUnloadClamp = false;
            RState ret = StartRoutine(_clamp);
            if (ret == RState.Failed || ret == RState.End)
            { return false; }
            return ret == RState.Running;
        }

        private bool FsmStartReadCarrierId(object[] param)
        {
            RState ret = StartRoutine(_readCarrierId);
            if (ret == RState.Failed || ret == RState.End)
            { return false; }
            return ret == RState.Running;
        }

        private bool FsmStartWriteCarrierId(object[] param)
        {
            // The set point comes from the operation argument carried by the message. A non-string
            // argument throws here before the routine starts.
            _writeCarrierId.CarrierIdSetPoint = (string)param[0];
            RState ret = StartRoutine(_writeCarrierId);
            if (ret == RState.Failed || ret == RState.End)
            { return false; }
            return ret == RState.Running;
        }

        private bool FsmStartReadTagData(object[] param)
        {
            RState ret = StartRoutine(_readTag);
            if (ret == RState.Failed || ret == RState.End)
            { return false; }
            return ret == RState.Running;
        }

        private bool FsmStartWriteTagData(object[] param)
        {
            // Same pattern as the carrier ID write: the tag data set point is written into the
            // reused routine before it starts.
            _writeTag.TagDataSetPoint = (string)param[0];
            RState ret = StartRoutine(_writeTag);
            if (ret == RState.Failed || ret == RState.End)
            { return false; }
            return ret == RState.Running;
        }

        private bool FsmStartUnload(object[] param)
        {
            RState ret = StartRoutine(_unload);
            if (ret == RState.Failed || ret == RState.End)
            { return false; }
            // The device is told that an unload has started only after the routine is running, not
            // when it fails or ends at once.
            if (ret == RState.Running)
            {
                _lpDevice.UnloadStart();
            }
            return ret == RState.Running;
        }

        private bool FsmStartLoad(object[] param)
        {
            RState ret = StartRoutine(_load);
            if (ret == RState.Failed || ret == RState.End)
            { return false; }
            if (ret == RState.Running)
            {
                // As with unload, LoadStart is called only once the load routine is running.
                _lpDevice.LoadStart();
            }
            return ret == RState.Running;
        }

        /// <summary>
        /// The argument is cast to bool but not stored, and the state never changes.
        /// </summary>
        private bool fnOnline(object[] m)
        {
            _ = (bool)m[0];
            return true;
        }

        /// <summary>
        /// Handler code and GetFsmLastMessage use these members as integers, so their order sets
        /// their values. OpenDoor must stay last for GetFsmLastMessage to name every member.
        /// </summary>
        public enum MSG
        {
            Home,
            Map,
            ActionDone,
            Abort,
            Online,
            Error,
            Reset,
            ReadCarrierId,
            WriteCarrierID,
            Load,
            Unload,
            Dock,
            Undock,
            Clamp,
            Unclamp,
            ToInit,
            ToIdle,
            ReadTagData,
            WriteTagData,
            CloseDoor,
            OpenDoor,
        }

        /// <summary>
        /// Member names are what the Status and FsmState data items publish.
        /// </summary>
        enum STATE
        {
            Unknown,
            Idle,
            Init,
            Error,
            Homing,
            Mapping,
            Loading,
            ReadingCarrierId,
            Unloading,
            Docking,
            Undocking,
            Clamping,
            Unclamping,
            WritingCarrierId,
            ReadingTagData,
            WritingTagData,
        }

        public bool IsPrepareTransferReady(ModuleName module, EnumTransferType type, int slot)
        {
            return false;
        }

        /// <summary>
        /// Reads the flags of the module passed in from the shared EFEM, which can be any module it
        /// holds. All three flags must be true.
        /// </summary>
        internal bool CheckReadyRunNewJob(ModuleName module)
        {
            // 检查Loadport是否满足上片条件
            return _efem[module].HasCassette && _efem[module].IsMapped && _efem[module].IsThicknessValid;
        }

        /// <summary>
        /// Uses the same three-flag condition as CheckReadyRunNewJob.
        /// </summary>
        internal bool CheckReadyTransfer(ModuleName module)
        {
            // 检查Loadport是否满足带片要求
            return _efem[module].HasCassette && _efem[module].IsMapped && _efem[module].IsThicknessValid;
        }

        /// <summary>
        /// Throws on every call, like the base-class transfer hooks below. Here homing runs through
        /// the Home operation and the Homing state.
        /// </summary>
        public override bool Home(out string reason)
        {
            throw new NotSupportedException();
        }

        public override void NoteJobStart()
        {
            throw new NotSupportedException();
        }

        public override void NoteJobComplete()
        {
            throw new NotSupportedException();
        }

        public override bool PrepareTransfer(ModuleName robot, Hand blade, int targetSlot, EnumTransferType transferType, out string reason)
        {
            throw new NotSupportedException();
        }

        public override bool TransferHandoff(ModuleName robot, Hand blade, int targetSlot, EnumTransferType transferType, out string reason)
        {
            throw new NotSupportedException();
        }

        public override bool PostTransfer(ModuleName robot, Hand blade, int targetSlot, EnumTransferType transferType, out string reason)
        {
            throw new NotSupportedException();
        }

        public override bool CheckReadyForTransfer(ModuleName robot, Hand blade, int targetSlot, EnumTransferType transferType, out string reason)
        {
            throw new NotSupportedException();
        }

        public override void NoteTransferStart(ModuleName robot, Hand blade, int targetSlot, EnumTransferType transferType)
        {
            throw new NotSupportedException();
        }

        public override void NoteTransferStop(ModuleName robot, Hand blade, int targetSlot, EnumTransferType transferType)
        {
            throw new NotSupportedException();
        }

        public override bool CheckReadyForMap(ModuleName robot, Hand blade, out string reason)
        {
            throw new NotSupportedException();
        }
    }
}
