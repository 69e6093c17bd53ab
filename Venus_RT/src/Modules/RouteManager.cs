/*
 * Acts as the system-level controller. It creates an entity for each installed process chamber,
 * load lock, transfer robot and front-end robot, then drives them through one state machine whose
 * current state decides which requests are accepted. UI operations registered with OP.Subscribe
 * and host commands arriving through ExcuteCommand both funnel into CheckToPostMessage, which
 * posts a message only when the current state has a transition row for it. On TIMER messages,
 * monitor handlers poll the TM cycle, the manual transfer or the auto cycle object until it
 * reports End, Failed or Timeout. Init must run before any request is accepted, because it creates
 * those cycle objects and builds the transition table.
 */
using Torrozo.Core.Common;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Fsm;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.RecipeCenter;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.Jobs;
using MECF.Framework.Common.SubstrateTrackings;
using Newtonsoft.Json.Linq;
using SecsGem.Core.Application;
using SecsGem.Core.EnumData;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Venus_Core;
using Venus_RT.Devices.EFEM;
using Venus_RT.Modules.LPs;
using Venus_RT.Modules.PMs;
using Venus_RT.Modules.Schedulers;
namespace Venus_RT.Modules
{
    internal class RouteManager : Entity, IEntity, IEquipmentCommand
    {
        /// <summary>
        /// Tri-state cache for IsATMMode: -1 means the config has not been read yet, 1 means true
        /// and 0 means false. Once set, it is not re-read for the life of the process, so a later
        /// change to System.IsATMMode does not show up here.
        /// </summary>
        private static int _isATMMode = -1;

        /// <summary>The one RouteManager, the same object as Singleton&lt;RouteManager&gt;.Instance.</summary>
        public static RouteManager Instance => Singleton<RouteManager>.Instance;

        #region Entities
        /// <summary>
        /// Each chamber, load lock and robot entity stays null when its module is not installed,
        /// which is why Init and IsEntityError use ?. and why GetPM and GetLL exist.
        /// </summary>
        public PMEntity PMA { get; private set; }

        public PMEntity PMB { get; private set; }

        public PMEntity PMC { get; private set; }

        public PMEntity PMD { get; private set; }

        /// <summary>
        /// Null unless TMRobot is installed and the config type is Cohesion4200 or Kepler2200.
        /// IsTMIdle repeats that config check so it never reads this property when it was not
        /// created.
        /// </summary>
        public TMEntity TM { get; private set; }

        public LLEntity LLA { get; private set; }

        public LLEntity LLB { get; private set; }

        public EfemEntity EFEM { get; private set; }
        #endregion

        public string Name { get; set; }

        /// <summary>
        /// Auto mode covers both AutoIdle and AutoRunning, and CheckAuto tests the same two states.
        /// EquipmentMode reports it as 0 and manual mode as 1.
        /// </summary>
        public bool IsAutoMode
        {
            get { return fsm.State == (int)RtState.AutoRunning || fsm.State == (int)RtState.AutoIdle; }
        }

        public bool IsAutoRunning
        {
            get { return fsm.State == (int)RtState.AutoRunning; }
        }

        public bool IsInit
        {
            get { return fsm.State == (int)RtState.Init; }
        }

        /// <summary>
        /// AutoIdle also counts as idle, so this is true in auto mode while no job runs. Init is
        /// not counted, which is why System.IsIdle adds IsInit separately.
        /// </summary>
        public bool IsIdle
        {
            get { return fsm.State == (int)RtState.Idle || fsm.State == (int)RtState.AutoIdle; }
        }

        public bool IsAlarm
        {
            get { return fsm.State == (int)RtState.Alarm; }
        }

        /// <summary>
        /// Reads the auto cycle's own CycleState rather than the FSM state, so it can be true
        /// regardless of which FSM state is current.
        /// </summary>
        public bool IsPaused
        {
            get { return _AutoCycle.CycleState == RState.Paused; }
        }

        /// <summary>
        /// Polls only the front-end robot and the four chamber entities; TM and load lock errors do
        /// not raise this flag. A missing entity counts as not in error through the ?? false
        /// fallback.
        /// </summary>
        public bool IsEntityError
        {
            get
            {
                return (EFEM?.IsError ?? false)
                    || (PMA?.IsError ?? false)
                    || (PMB?.IsError ?? false)
                    || (PMC?.IsError ?? false)
                    || (PMD?.IsError ?? false);
            }
        }

        /// <summary>
        /// True for every state other than Init, Alarm, Idle and AutoIdle, for example Homing,
        /// Running, AutoRunning, ManualTransferring or ReturnAllWafer. It is published as
        /// System.IsBusy.
        /// </summary>
        public bool IsRunning
        {
            get { return !IsInit && !IsAlarm && !IsIdle; }
        }

        public static bool IsATMMode
        {
            get
            {
                // The first read loads System.IsATMMode from SC and stores it as 1 or 0, so later
                // reads skip SC entirely.
                if (_isATMMode == -1)
                {
                    _isATMMode = SC.GetValue<bool>("System.IsATMMode") ? 1 : 0;
                }

                return _isATMMode == 1;
            }
        }

        /// <summary>
        /// Forwarded straight from the auto cycle object, so it reflects whatever path that cycle
        /// currently holds.
        /// </summary>
        public SequenceLLInOutPath LLInOutPath
        {
            get { return _AutoCycle.LLInOutPath; }
        }

        /// <summary>
        /// Init creates this only when the config type is Kepler2200. The auto-job,
        /// return-all-wafer and SE handlers below all go through it.
        /// </summary>
        ICycle _AutoCycle;
        /// <summary>
        /// Runs single MoveWafer requests accepted in Idle. It is cleared when ManualTransferring
        /// is exited and on abort.
        /// </summary>
        ManualTransfer _manualTransfer;

        /// <summary>
        /// Created in Init; the TMCycle.CycleIndex data item uses ?. because the field is still
        /// null before Init runs.
        /// </summary>
        private TMCycle _TMCycle;

        /// <summary>
        /// Message ids posted to the FSM as ints. Check and CheckToPostMessage cast an int back to
        /// MSG only to print its name in rejection messages.
        /// </summary>
        public enum MSG
        {
            MoveWafer,
            ReturnWafer,
            HomeUnit,
            PauseAuto,
            ResumeAuto,
            Stop,
            StartCycle,
            StopCycle,
            HOME,
            RESET,
            ABORT,
            ERROR,
            SetAutoMode,
            SetManualMode,
            ResetIdleCleanTime,
            ResetIdlePurgeTime,
            CreateJob,
            PauseJob,
            ResumeJob,
            StartJob,
            StopJob,
            AbortJob,
            JobDone,
            CassetteLeave,
            Map,
            ReturnAllWafer,
            TMCycle,
            SETMCycle,
            StopSECycle,
            CreateSEJob,
            StartSEJob,
            AbortSEJob,
            SEMoveWafer,
            SEReturnWafer,
            SEAbort,
            StartEAPJob
        }

        public RouteManager()
        {
            // Name must be set before the StateMachine is built below, because the FSM is created
            // with it and the log and reason texts use it.
            this.Name = "System";
            // Each entity is constructed only when ModuleHelper reports its module as installed;
            // no entity is initialized here, since that happens in Init.
            if (ModuleHelper.IsInstalled(ModuleName.PMA))
            {
                PMA = new PMEntity(ModuleName.PMA);
            }

            if (ModuleHelper.IsInstalled(ModuleName.PMB))
            {
                PMB = new PMEntity(ModuleName.PMB);
            }

            if (ModuleHelper.IsInstalled(ModuleName.PMC))
            {
                PMC = new PMEntity(ModuleName.PMC);
            }

            if (ModuleHelper.IsInstalled(ModuleName.PMD))
            {
                PMD = new PMEntity(ModuleName.PMD);
            }

            if (ModuleHelper.IsInstalled(ModuleName.TMRobot))
            {
                // An installed TMRobot still gets no TMEntity under any other config type, so TM
                // stays null there.
                if (RtInstance.ConfigType == ConfigType.Cohesion4200 || RtInstance.ConfigType == ConfigType.Kepler2200)
                {
                    TM = new TMEntity();
                }
            }

            if (ModuleHelper.IsInstalled(ModuleName.LLA))
            {
                LLA = new LLEntity(ModuleName.LLA);
            }

            if (ModuleHelper.IsInstalled(ModuleName.LLB))
            {
                LLB = new LLEntity(ModuleName.LLB);
            }

            if (ModuleHelper.IsInstalled(ModuleName.FrontRobot))
            {
                EFEM = new EfemEntity();
            }

            // The FSM starts in Init with no transition rows. CheckToPostMessage therefore rejects
            // every request until Init has called BuildTransitionTable.
            this.fsm = new StateMachine<RouteManager>(Name, (int)RtState.Init, 200);

            SubscribeOperation();
            SubscribeDataVariable();
        }

        public bool Check(int msg, out string reason, params object[] args)
        {
            // Check is a dry run of CheckToPostMessage: it reports whether the current state has a
            // row for msg but posts nothing. For example, HOME has rows only from Init, Idle and
            // Alarm, so in Homing the reason reads "System is in Homing state，can not do HOME".
            if(!fsm.FindTransition(fsm.State, msg))
            {
                reason = $"{Name} is in {(RtState)fsm.State} state，can not do {(MSG)msg}";
                return false;
            }

            // StartCycle gets an extra guard: even when a transition row exists, it is refused
            // unless the FSM is in AutoIdle or AutoRunning.
            if (msg == (int)MSG.StartCycle && !IsAutoMode)
            {
                reason = $"can not do {msg.ToString()}, isn't auto mode.";
                return false;
            }

            reason = "";
            return true;
        }

        void SubscribeDataVariable()
        {
            // Each published value is a lambda over live FSM state or flags, so nothing here
            // stores a copy. IgnoreSaveDB is passed on these items.
            DATA.Subscribe("Rt.Status", () => ((RtState)fsm.State).ToString(), SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe(ModuleName.System.ToString(), "AlarmEvent", EV.GetAlarmEvent, SubscriptionAttribute.FLAG.IgnoreSaveDB);

            DATA.Subscribe("System.IsAutoMode", () => IsAutoMode, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            // Init is folded in here, so the UI sees the system as idle both before homing and in
            // Idle or AutoIdle.
            DATA.Subscribe("System.IsIdle", () => IsIdle || IsInit, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            // Alarm is reported for the FSM Alarm state and also when any chamber or the front-end
            // robot reports an error while the FSM itself is elsewhere.
            DATA.Subscribe("System.IsAlarm", () => IsAlarm || IsEntityError, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe("System.IsBusy", () => IsRunning, SubscriptionAttribute.FLAG.IgnoreSaveDB);

            // The wait-for-unload flag is shown only in auto mode; in manual mode this reads false
            // whatever _isWaitUnload holds.
            DATA.Subscribe("System.IsWaitUnload", () => _isWaitUnload && IsAutoMode, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe("System.IsAutoRunning", () => fsm.State == (int)RtState.AutoRunning, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe("EquipmentMode", () => IsAutoMode ? 0 : 1, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            // The checks run in order: Init gives 0, idle gives 1, Alarm gives 3, paused gives 4,
            // and anything else gives 2. Because IsIdle covers AutoIdle, an AutoIdle system with a
            // paused cycle reports 1, while AutoRunning with a paused cycle reports 4.
            DATA.Subscribe("EquipmentStatus", () => IsInit ? 0 : IsIdle ? 1 : IsAlarm ? 3 : IsPaused ? 4 : 2, SubscriptionAttribute.FLAG.IgnoreSaveDB);
        }

        /// <summary>
        /// Most operations only forward to CheckToPostMessage, so whether they act depends on the
        /// FSM state at call time, and a false return means the state had no row for the message.
        /// </summary>
        void SubscribeOperation()
        {

            //Create wafer at PM or TM
            OP.Subscribe("CreateWafer", InvokeCreateWafer); //(cmd, args) 0:module 1:slot index
            // CreateWafer and DeleteWafer take args[0] as a module name and args[1] as a
            // zero-based slot index.
            OP.Subscribe("DeleteWafer", InvokeDeleteWafer); //(cmd, args) 0:module 1:slot index
            // Passing the caller's object[] into a params object[] parameter hands over that same
            // array, so the FSM handler receives the UI arguments unchanged.
            OP.Subscribe("System.Home", (cmd, args) => CheckToPostMessage((int)RouteManager.MSG.HOME, args));
            OP.Subscribe("TMCycle.Start", (cmd, args) => CheckToPostMessage((int)RouteManager.MSG.TMCycle, args));
            OP.Subscribe("TMCycle.Abort", (cmd, args) => CheckToPostMessage((int)RouteManager.MSG.StopCycle, args));
            OP.Subscribe("System.StopSECycle", (cmd, args) => CheckToPostMessage((int)RouteManager.MSG.StopSECycle, args));
            DATA.Subscribe("SYSTEM.FsmState", () => ((RtState)fsm.State).ToString());
            DATA.Subscribe("TMCycle.CycleIndex", () => _TMCycle?.CycleIndex);
            // Host connection is derived from the SECS/GEM control state on each read; the two
            // items are exact opposites of each other.
            DATA.Subscribe("System.IsConnectedWithHost", () => CheckSecsGemOnline(Singleton<SecGemApplication>.Instance.ControlState));
            DATA.Subscribe("System.IsDisconnectWithHost", () => !CheckSecsGemOnline(Singleton<SecGemApplication>.Instance.ControlState));


            OP.Subscribe("ReturnWafer", InvokeReturnWafer);
            // Only the first four elements are forwarded, so callers must supply at least four
            // arguments. System.ReturnAllSEWafer below posts the same message with the whole
            // array.
            OP.Subscribe("System.ReturnAllWafer", (cmd, args) => CheckToPostMessage((int)MSG.ReturnAllWafer, args[0], args[1], args[2], args[3]));
            OP.Subscribe("System.MoveWafer", (cmd, args) =>
            {
                // Argument layout for System.MoveWafer: 0 is the source module name, 1 the source
                // slot, 2 the destination module name, 3 the destination slot, 4 to 7 are option
                // values passed through untouched, and 8 is the blade name.
                ModuleName source;
                if (!Enum.TryParse((string)args[0], out source))
                {
                    EV.PostWarningLog(Name, $"Parameter source {args[0]} not valid");
                    return false;
                }

                ModuleName destination;
                if (!Enum.TryParse((string)args[2], out destination))
                {
                    EV.PostWarningLog(Name, $"Parameter destination {args[1]} not valid");
                    return false;
                }

                // Slots are unboxed directly with (int), so the UI must pass boxed ints, not
                // strings, or the cast throws before anything is posted.
                return CheckToPostMessage((int)MSG.MoveWafer, source, (int)args[1], destination, (int)args[3], args[4], args[5], args[6], args[7], (string)args[8]);
            });

            OP.Subscribe("System.HomeAll", (cmd, args) => CheckToPostMessage((int)MSG.HOME));
            OP.Subscribe("System.Abort", (cmd, args) => CheckToPostMessage((int)MSG.ABORT));
            OP.Subscribe("System.Reset", (cmd, args) => CheckToPostMessage((int)MSG.RESET));
            OP.Subscribe("System.SetAutoMode", (cmd, args) => CheckToPostMessage((int)RouteManager.MSG.SetAutoMode));
            OP.Subscribe("System.SetManualMode", (cmd, args) => CheckToPostMessage((int)RouteManager.MSG.SetManualMode));
            OP.Subscribe("System.CreateJob", (cmd, args) => CheckToPostMessage((int)MSG.CreateJob, args[0]));
            OP.Subscribe("System.StartJob", (cmd, args) => CheckToPostMessage((int)MSG.StartJob, args[0]));
            OP.Subscribe("System.PauseJob", (cmd, args) => CheckToPostMessage((int)MSG.PauseJob, args[0]));
            OP.Subscribe("System.ResumeJob", (cmd, args) => CheckToPostMessage((int)MSG.ResumeJob, args[0]));
            OP.Subscribe("System.StopJob", (cmd, args) => CheckToPostMessage((int)MSG.StopJob, args[0]));
            OP.Subscribe("System.AbortJob", (cmd, args) => CheckToPostMessage((int)MSG.AbortJob, args[0]));
            OP.Subscribe("SE.AbortJob", (cmd, args) => CheckToPostMessage((int)MSG.AbortSEJob, args[0]));
            // In auto mode the map request goes through the FSM as MSG.Map. In manual mode it
            // calls EFEM.InvokeMap directly and counts as success when the returned message id is
            // not FSM_MSG.NONE.
            OP.Subscribe("LP1.Map", (cmd, args) => IsAutoMode ? CheckToPostMessage((int)MSG.Map, ModuleName.LP1.ToString()) : EFEM.InvokeMap(ModuleName.LP1.ToString()) != (int)FSM_MSG.NONE);
            OP.Subscribe("LP2.Map", (cmd, args) => IsAutoMode ? CheckToPostMessage((int)MSG.Map, ModuleName.LP2.ToString()) : EFEM.InvokeMap(ModuleName.LP2.ToString()) != (int)FSM_MSG.NONE);
            // Writes one SC item: args[0] is the key and args[1] the value. A blank key or a
            // missing value is silently skipped, and the operation returns true in every case.
            OP.Subscribe(RtOperation.MachineParameterSet.ToString(), (name, args) =>
            {
                string left = args[0] as string;
                if (!string.IsNullOrWhiteSpace(left))
                {
                    if (args.Length > 1)
                    {
                        SC.SetItemValue(left, args[1]);
                    }
                }
                return true;
            });

            OP.Subscribe("System.ResetIdleCleanTime", (cmd, args) => CheckToPostMessage((int)MSG.ResetIdleCleanTime, args[0]));
            OP.Subscribe("System.ResetIdlePurgeTime", (cmd, args) => CheckToPostMessage((int)MSG.ResetIdlePurgeTime, args[0]));
            // Maps "3", "4" and "6" to WS3, WS4 and WS6 and applies the size to slot 0 of the
            // given module. Any other text only logs a warning, and the operation still returns
            // true.
            OP.Subscribe("System.SetWaferSize", (cmd, args) =>
            {
                string module = (string)args[0];
                string waferSize = (string)args[1];

                switch (waferSize)
                {
                    case "3":
                        Singleton<WaferManager>.Instance.UpdateWaferSize(ModuleHelper.Converter(module), 0, WaferSize.WS3);
                        break;
                    case "4":
                        Singleton<WaferManager>.Instance.UpdateWaferSize(ModuleHelper.Converter(module), 0, WaferSize.WS4);
                        break;
                    case "6":
                        Singleton<WaferManager>.Instance.UpdateWaferSize(ModuleHelper.Converter(module), 0, WaferSize.WS6);
                        break;
                    default:
                        EV.PostWarningLog(ModuleName.System.ToString(), $"wafer size {waferSize} not valid");
                        break;
                }

                return true;
            });

            OP.Subscribe("System.CassetteLeave", (cmd, args) => CheckToPostMessage((int)MSG.CassetteLeave));
            // args[0] is unboxed straight to ModuleName, so it must arrive as that enum rather
            // than as a string.
            OP.Subscribe("System.IsModuleInstalled", (cmd, args) => ModuleHelper.IsInstalled((ModuleName)args[0]));

            OP.Subscribe("System.SETMCycle", (cmd, args) => CheckToPostMessage((int)MSG.SETMCycle, args));

            OP.Subscribe("System.CreateSEJob", (cmd, args) => CheckToPostMessage((int)MSG.CreateSEJob, args));
            OP.Subscribe("System.StartSEJob", (cmd, args) => CheckToPostMessage((int)MSG.StartSEJob, args));
            OP.Subscribe("System.ReturnAllSEWafer", (cmd, args) => CheckToPostMessage((int)MSG.ReturnAllWafer, args));
            OP.Subscribe("System.SEAbort", (cmd, args) => CheckToPostMessage((int)MSG.SEAbort, args)); 
        }

        public bool CheckToPostMessage(int msg, params object[] args)
        {
            // Gatekeeper for every FSM request: if the current state has no row for msg, it logs
            // the state and message names and returns false. A true result means only that the
            // message was posted, not that its handler succeeded.
            if (!fsm.FindTransition(fsm.State, msg))
            {
                LOG.Write(eEvent.ERR_GENERAL, ModuleName.System, $"System is in {((RtState)fsm.State)} state，can not do {((MSG)msg)}");
                return false;
            }

            // Running is set before posting, so any accepted request marks the entity as running.
            Running = true;
            fsm.PostMsg(msg, args);
            return true;
        }

        public bool InvokeAbort(object[] args)
        {
            // Lets outside callers post ABORT with the same state check as the UI; only Homing,
            // AutoRunning, ManualTransferring and ReturnAllWafer have ABORT rows.
            return CheckToPostMessage((int)MSG.ABORT, args);
        }

        bool InvokeCreateWafer(string arg1, object[] args)
        {
            // args[1] is a zero-based slot; log texts show slot + 1 to the user, so slot 0 appears
            // as 1.
            ModuleName module = ModuleHelper.Converter(args[0].ToString());
            int slot = (int)args[1];

            // Wafers created by hand always start with Process status.
            WaferStatus waferStatus = WaferStatus.Process;
            if (!Singleton<WaferManager>.Instance.IsWaferSlotLocationValid(module, slot))
            {
                LOG.Write(eEvent.ERR_GENERAL, "System", $"Invalid position，{module.ToString()}，{slot.ToString()}");
                return false;
            }

            // An already occupied slot is logged as an error but still returns true; only an
            // invalid module/slot pair returns false.
            if (Singleton<WaferManager>.Instance.CheckHasWafer(module, slot))
            {
                LOG.Write(eEvent.ERR_WAFER, "System", $"{module} slot {slot} already has wafer.create wafer is not valid");
                return true;
            }

            var w = Singleton<WaferManager>.Instance.CreateWafer(module, slot, waferStatus);
            if (w != null)
                LOG.Write(eEvent.EVENT_GENERAL, ModuleName.System, module.ToString(), (slot + 1).ToString(), waferStatus.ToString());
            return true;
        }

        bool InvokeDeleteWafer(string arg1, object[] args)
        {
            ModuleName module = ModuleHelper.Converter(args[0].ToString());
            int slot = (int)args[1];

            if (!Singleton<WaferManager>.Instance.IsWaferSlotLocationValid(module, slot))
            {
                LOG.Write(eEvent.ERR_GENERAL, "System", $"Invalid position，{module.ToString()}，{slot.ToString()}");
                return false;
            }

            // Deleting from an empty slot is logged and still returns true; only an invalid
            // location returns false.
            if (Singleton<WaferManager>.Instance.CheckHasWafer(module, slot))
            {
                Singleton<WaferManager>.Instance.DeleteWafer(module, slot);
                EV.PostMessage(ModuleName.System.ToString(), EventEnum.Custom, new object[] { module.ToString(), slot+1 });
            }
            else
            {
                LOG.Write(eEvent.ERR_WAFER, "System", $"No wafer at {module.ToString()} {slot + 1}, delete not valid");
            }

            return true;
        }


        bool InvokeReturnWafer(string arg1, object[] args)
        {
            ModuleName module = ModuleHelper.Converter(args[0].ToString());
            int slot = (int)args[1];
            // Load ports are refused first, because a wafer sitting in one is already at a carrier
            // position and has nothing to return to.
            if (ModuleHelper.IsLoadPort(module))
            {
                LOG.Write(eEvent.ERR_GENERAL, "System", $"Wafer already at LoadPort {module.ToString()} {slot + 1}, return operation is not valid");
                return false;
            }

            if (!Singleton<WaferManager>.Instance.IsWaferSlotLocationValid(module, slot))
            {
                LOG.Write(eEvent.ERR_GENERAL, "System", $"Invalid position，{module.ToString()}，{slot.ToString()}");
                return false;
            }

            // The wafer record supplies OriginStation and OriginSlot, which become the destination
            // of the move.
            WaferInfo w = Singleton<WaferManager>.Instance.GetWafer(module, slot);
            if (w.IsEmpty)
            {
                LOG.Write(eEvent.ERR_GENERAL, "System", $"No wafer at {module.ToString()} {slot + 1}, return operation is not valid");
                return false;
            }

            // Uses the same nine-argument layout as System.MoveWafer, with the four option values
            // set to false, 0, false, 0 and Blade1 as the blade. The request is accepted in Idle,
            // where it starts a manual transfer, and in AutoRunning, where FsmAutoReturnWafer
            // hands it to the auto cycle.
            return CheckToPostMessage((int)MSG.MoveWafer,
                module,
                slot,
                (ModuleName)w.OriginStation,
                w.OriginSlot,
                false,
                0,
                false,
                0,
                ModuleName.Blade1.ToString());
        }


        public PMEntity GetPM(ModuleName mod)
        {
            // Returns null for an uninstalled module and for any name that is not one of the four
            // chambers, for example GetPM(ModuleName.LLA).
            if (ModuleHelper.IsInstalled(mod))
            {
                switch (mod)
                {
                    case ModuleName.PMA:
                        return PMA;
                    case ModuleName.PMB:
                        return PMB;
                    case ModuleName.PMC:
                        return PMC;
                    case ModuleName.PMD:
                        return PMD;
                }
            }

            return null;
        }

        public LLEntity GetLL(ModuleName mod)
        {
            // Returns null for an uninstalled module and for any name other than LLA or LLB.
            if (ModuleHelper.IsInstalled(mod))
            {
                switch (mod)
                {
                    case ModuleName.LLA:
                        return LLA;
                    case ModuleName.LLB:
                        return LLB;
                }
            }

            return null;
        }

        public bool IsTMIdle()
        {
            // The config test runs first and short-circuits, so TM is never read under config
            // types where the constructor left it null.
            return (RtInstance.ConfigType == ConfigType.Cohesion4200 ||
                RtInstance.ConfigType == ConfigType.Kepler2200) &&
                TM.IsIdle;
        }

        public TMEntity GetTM()
        {
            return TM;
        }

        protected override bool Init()
        {
            // Entities are initialized before the cycle objects are built, and the ?. skips each
            // module that was not installed.
            PMA?.Initialize();
            PMB?.Initialize();
            PMC?.Initialize();
            PMD?.Initialize();
            LLA?.Initialize();
            LLB?.Initialize();
            EFEM?.Initialize();
            TM?.Initialize();
            _TMCycle = new TMCycle();
            _manualTransfer = new ManualTransfer();
            // Only Kepler2200 gets an auto cycle; under other config types _AutoCycle stays null.
            if (RtInstance.ConfigType == ConfigType.Kepler2200)
            {
                _AutoCycle = new Kepler2200SystemDispatcher();
            }

            // Comes last because CheckToPostMessage and Check reject everything until these rows
            // exist.
            BuildTransitionTable();
            return true;
        }

        void BuildTransitionTable()
        {
            // Each row reads as (current state, message, handler, next state). HOME can start from
            // Init, Idle or Alarm, and it is the only row that leaves Alarm.
            Transition(RtState.Init, MSG.HOME, FsmStartHome, RtState.Homing);
            Transition(RtState.Idle, MSG.HOME, FsmStartHome, RtState.Homing);
            Transition(RtState.Alarm, MSG.HOME, FsmStartHome, RtState.Homing);

            // These register enter and exit handlers: leaving AutoRunning clears the auto cycle,
            // and leaving ManualTransferring clears the manual transfer, whichever message caused
            // the exit.
            EnterExitTransition(RtState.AutoRunning, FsmEnterAutoRunning, FSM_MSG.NONE, FsmExitAutoTransfer);
            EnterExitTransition(RtState.ManualTransferring, null, FSM_MSG.NONE, FsmExitTransfer);
            EnterExitTransition(RtState.ReturnAllWafer, null, FSM_MSG.NONE, FsmExitReturnWafer);

            // ERROR is accepted in any state and leads to Alarm. The monitor handlers post it when
            // their cycle reports Failed or Timeout.
            AnyStateTransition(MSG.ERROR, FsmError, RtState.Alarm);
            Transition(RtState.Idle, FSM_MSG.TIMER, FsmMonitor, RtState.Idle);
            Transition(RtState.Init, FSM_MSG.TIMER, FsmMonitor, RtState.Init);
            // Homing polls FsmMonitorHome on each timer tick, and its row leads to Idle once every
            // included module is idle.
            Transition(RtState.Homing, FSM_MSG.TIMER, FsmMonitorHome, RtState.Idle);
            Transition(RtState.Homing, MSG.ERROR, FsmError, RtState.Alarm);
            // Aborting a home goes back to Init rather than Idle, so homing has to be started
            // again.
            Transition(RtState.Homing, MSG.ABORT, FsmAbort, RtState.Init);

            Transition(RtState.Idle, MSG.TMCycle, FsmStartTMCycle, RtState.Running);
            Transition(RtState.Running, FSM_MSG.TIMER, FsmMonitorTMCycle, RtState.Idle);
            Transition(RtState.Running, MSG.StopCycle, FsmStopTMCycle, RtState.Idle);

            // Auto mode can only be entered from Idle, and entering it starts the auto cycle.
            Transition(RtState.Idle, MSG.SetAutoMode, FsmStartAutoTransfer, RtState.AutoIdle);

            Transition(RtState.AutoRunning, FSM_MSG.TIMER, FsmAutoTransfer, RtState.AutoIdle);
            Transition(RtState.AutoRunning, MSG.ABORT, FsmAbortAutoTransfer, RtState.Idle);
            Transition(RtState.AutoRunning, MSG.JobDone, FsmJobDone, RtState.AutoIdle);
            Transition(RtState.AutoRunning, MSG.CreateJob, FsmCreateJob, RtState.AutoRunning);
            Transition(RtState.AutoRunning, MSG.StartJob, FsmStartJob, RtState.AutoRunning);
            Transition(RtState.AutoRunning, MSG.PauseJob, FsmPauseJob, RtState.AutoRunning);
            Transition(RtState.AutoRunning, MSG.ResumeJob, FsmResumeJob, RtState.AutoRunning);
            Transition(RtState.AutoRunning, MSG.StopJob, FsmStopJob, RtState.AutoRunning);
            Transition(RtState.AutoRunning, MSG.AbortJob, FsmAbortJob, RtState.AutoRunning);
            // In AutoRunning, a MoveWafer request is handed to the auto cycle as a manual return,
            // and the state does not change.
            Transition(RtState.AutoRunning, MSG.MoveWafer, FsmAutoReturnWafer, RtState.AutoRunning);
            Transition(RtState.AutoRunning, MSG.Map, FsmMap, RtState.AutoRunning);
            Transition(RtState.AutoRunning, MSG.ResetIdleCleanTime, FsmResetIdleCleanTime, RtState.AutoRunning);
            Transition(RtState.AutoRunning, MSG.ResetIdlePurgeTime, FsmResetIdlePurgeTime, RtState.AutoRunning);

            Transition(RtState.AutoIdle, FSM_MSG.TIMER, FsmMonitorAutoIdle, RtState.AutoIdle);
            // Leaving auto mode happens only from AutoIdle, and FsmStartSetManualMode refuses it
            // while a job is running.
            Transition(RtState.AutoIdle, MSG.SetManualMode, FsmStartSetManualMode, RtState.Idle);
            Transition(RtState.AutoIdle, MSG.CreateJob, FsmCreateJob,RtState.AutoIdle);
            // Starting a job from AutoIdle moves to AutoRunning. StartEAPJob, sent by the host's
            // STARTJOB command, uses the same handler.
            Transition(RtState.AutoIdle, MSG.StartJob, FsmStartJob, RtState.AutoRunning);
            Transition(RtState.AutoIdle, MSG.PauseJob, FsmPauseJob, RtState.AutoIdle);
            Transition(RtState.AutoIdle, MSG.ResumeJob, FsmResumeJob, RtState.AutoIdle);
            Transition(RtState.AutoIdle, MSG.StopJob, FsmStopJob, RtState.AutoIdle);
            Transition(RtState.AutoIdle, MSG.AbortJob, FsmAbortJob, RtState.AutoIdle);
            Transition(RtState.AutoIdle, MSG.Map, FsmMap, RtState.AutoIdle);
            Transition(RtState.AutoIdle, MSG.StartEAPJob, FsmStartJob, RtState.AutoRunning);
            Transition(RtState.AutoRunning, MSG.StartEAPJob, FsmStartJob, RtState.AutoRunning);

            // A manual move can only start from Idle; a timer tick then polls it until it ends,
            // and the row leads back to Idle.
            Transition(RtState.Idle, MSG.MoveWafer, FsmStartTransfer, RtState.ManualTransferring);
            Transition(RtState.ManualTransferring, FSM_MSG.TIMER, FsmMonitorTransfer, RtState.Idle);
            Transition(RtState.ManualTransferring, MSG.ABORT, FsmAbort, RtState.Idle);

            Transition(RtState.Idle, MSG.ReturnAllWafer, FsmStartReturnWafer, RtState.ReturnAllWafer);
            Transition(RtState.ReturnAllWafer, FSM_MSG.TIMER, FsmMonitorReturnWafer, RtState.Idle);
            Transition(RtState.ReturnAllWafer, MSG.ABORT, FsmAbort, RtState.Idle);

            // The SE cycle and SE job rows all start from Idle and return to Idle on completion,
            // SEAbort, StopSECycle or AbortSEJob.
            Transition(RtState.Idle, MSG.SETMCycle, FsmStartSETMCycle, RtState.RunningScheduling);
            Transition(RtState.RunningScheduling, FSM_MSG.TIMER, FsmMonitorSETMCycle, RtState.Idle);
            Transition(RtState.RunningScheduling, MSG.SEAbort, SEAbort, RtState.Idle);
            Transition(RtState.RunningScheduling, MSG.StopSECycle, FsmStopSETMCycle, RtState.Idle);
            Transition(RtState.RunningScheduling, MSG.AbortSEJob, SEAbortJob, RtState.Idle);

            Transition(RtState.Idle, MSG.CreateSEJob, FsmStartCreateSEJob, RtState.Idle);
            Transition(RtState.Idle, MSG.StartSEJob, FsmStartSEJob , RtState.SEJobRunning);
            Transition(RtState.SEJobRunning, FSM_MSG.TIMER, FsmSEJobMonitor, RtState.Idle);
            Transition(RtState.SEJobRunning, MSG.SEAbort, SEAbort, RtState.Idle);
            Transition(RtState.SEJobRunning, MSG.AbortSEJob, SEAbortJob, RtState.Idle);
            Transition(RtState.Idle, MSG.AbortSEJob, SEAbortJob, RtState.Idle);
        }

        /// <summary>
        /// Timer handler for Idle and Init; it has no work to poll and always returns true.
        /// </summary>
        bool FsmMonitor(object[] objs)
        {
            return true;
        }

        bool FsmStartHome(object[] objs)
        {
            // Home is fired at TM and EFEM when present, then at every installed chamber and load
            // lock whose IsInclude is set. Excluded modules are neither homed here nor waited for
            // in FsmMonitorHome.
            TM?.Invoke("Home");
            EFEM?.Invoke("Home");

            foreach (ModuleName module in ModuleHelper.InstalledModules)
            {
                if (ModuleHelper.IsPm(module))
                {
                    var ePM = GetPM(module);
                    if (ePM.IsInclude)
                    {
                        ePM.Invoke("Home");
                    }
                }
                else if (ModuleHelper.IsLoadLock(module))
                {
                    var eLL = GetLL(module);
                    if (eLL.IsInclude)
                    {
                        eLL.Invoke("Home");
                    }
                }
            }

            // Returns at once without waiting; completion is detected on later timer ticks by
            // FsmMonitorHome.
            return true;
        }

        bool FsmMonitorHome(object[] objs)
        {
            // ModuleName.System marks "nothing busy". The loop stores the first installed module
            // that is still busy and stops there.
            ModuleName mMonitor = ModuleName.System;
            foreach (ModuleName module in ModuleHelper.InstalledModules)
            {
                // The TM is checked through IsTMIdle, and excluded chambers and load locks are
                // skipped. For example, if PMB is included and not yet idle, mMonitor becomes PMB
                // and the method keeps returning false.
                if (ModuleHelper.IsPm(module) && GetPM(module).IsInclude && !GetPM(module).IsIdle ||
                    ModuleHelper.IsLoadLock(module) && GetLL(module).IsInclude && !GetLL(module).IsIdle ||
                    ModuleHelper.IsTM(module) && !IsTMIdle() ||
                    ModuleHelper.IsEFEM(module) && !EFEM.IsIdle)
                {
                    mMonitor = module;
                    break;
                }
            }

            if (mMonitor != ModuleName.System)
            {
                // Once the FSM elapsed time passes 100000, the busy module is logged as timed out
                // and ERROR is posted. Returning true after that lets the ERROR row take the
                // system to Alarm.
                if (fsm.ElapsedTime > 100000)
                {
                    LOG.Write(eEvent.ERR_TIMEOUT, ModuleName.System, $"{mMonitor} home timeout");
                    PostMsg(MSG.ERROR);
                    return true;
                }

                return false;
            }

            // Reached only when no installed module is busy, which completes homing.
            return true;
        }

        bool FsmEnterAutoRunning(object[] objs)
        {
            return true;
        }

        bool FsmExitAutoTransfer(object[] objs)
        {
            // Runs on every exit from AutoRunning, including a normal return to AutoIdle, so the
            // auto cycle is cleared each time.
            _AutoCycle.Clear();
            return true;
        }

        bool FsmExitTransfer(object[] objs)
        {
            _manualTransfer.Clear();
            return true;
        }

        bool FsmExitReturnWafer(object[] objs)
        {
            return true;
        }

        bool FsmError(object[] objs)
        {
            return true;
        }

        bool FsmAbort(object[] objs)
        {
            // Uses ?. on both objects because ABORT may arrive before either cycle object exists,
            // or under a config type without an auto cycle.
            _manualTransfer?.Clear();
            _AutoCycle?.Clear();
            return true;
        }

        bool FsmStartTMCycle(object[] objs)
        {
            // Counts as started only when the cycle reports Running right after Start.
            return _TMCycle.Start(objs) == RState.Running;
        }

        bool FsmMonitorTMCycle(object[] objs)
        {
            // A Failed or Timeout result posts ERROR and returns false. End returns true and ends
            // the cycle; any other result keeps polling.
            var state = _TMCycle.Monitor();
            if (state == RState.Failed || state == RState.Timeout)
            {
                PostMsg(RouteManager.MSG.ERROR);
                return false;
            }

            return state == RState.End;
        }

        bool FsmStopTMCycle(object[] objs)
        {
            _TMCycle.Abort();
            return true;
        }

        bool FsmStartAutoTransfer(object[] objs)
        {
            // Entering auto mode counts as successful only if the auto cycle reports Running after
            // Start.
            return _AutoCycle.Start(objs) == RState.Running;
        }

        bool FsmAutoTransfer(object[] objs)
        {
            // When every job is finished, JobDone is posted first. If the FSM refuses it, the tick
            // ends without monitoring the cycle.
            if (_AutoCycle.CheckAllJobDone())
            {
                if (!CheckToPostMessage((int)MSG.JobDone))
                    return false;
            }

            // The cycle is still monitored on the same tick. A job that has just finished is only
            // logged by name; it does not change the state.
            var state = _AutoCycle.Monitor();
            if (_AutoCycle.CheckJobJustDone(out string jobGot))
            {
                LOG.Write(eEvent.ERR_WAFER, ModuleName.System, "Job complete," + jobGot);
            }

            // A failed cycle posts ERROR, and the ERROR row moves to Alarm. Only End returns true
            // here.
            if (state == RState.Failed)
            {
                if (!CheckToPostMessage((int)MSG.ERROR))
                    return false;
            }

            return state == RState.End;
        }

        bool FsmAbortAutoTransfer(object[] objs)
        {
            _AutoCycle.Clear();
            return true;
        }

        /// <summary>
        /// Starts true, and JobDone sets it true again. System.IsWaitUnload exposes it only in auto
        /// mode.
        /// </summary>
        private bool _isWaitUnload = true;
        bool FsmJobDone(object[] objs)
        {
            _isWaitUnload = true;
            return true;
        }

        bool FsmCreateJob(object[] objs)
        {
            // objs[0] must be a Dictionary whose "Module" entry names a load port. The job is
            // created only if that port's scheduler reports a loaded carrier; otherwise the reason
            // is logged and false is returned.
            var para = (Dictionary<string, object>)objs[0];
            ModuleName mod = (ModuleName)Enum.Parse(typeof(ModuleName), para["Module"].ToString());
            if ((Singleton<TransferModule>.Instance.GetScheduler(mod) as SchedulerLoadPort).IsLoaded)
            {
                return _AutoCycle.CreateJob(para, out string _);
            }
            else
            {
                LOG.Write(eEvent.ERR_GENERAL, ModuleName.System, $"{para["Module"]} is unload,can not create job");
                return false;
            }
        }

        bool FsmStartJob(object[] objs)
        {
            // The job command result and reason are discarded, so this handler and the pause,
            // resume, stop and abort handlers below always succeed as far as the FSM is concerned.
            _AutoCycle.StartJob((string)objs[0], out string _);
            return true;
        }

        bool FsmPauseJob(object[] objs)
        {
            _AutoCycle.PauseJob((string)objs[0], out string _);
            return true;
        }

        bool FsmResumeJob(object[] objs)
        {
            _AutoCycle.ResumeJob((string)objs[0], out string _);
            return true;
        }

        bool FsmStopJob(object[] objs)
        {
            _AutoCycle.StopJob((string)objs[0], out string _);
            return true;
        }

        bool FsmAbortJob(object[] objs)
        {
            _AutoCycle.AbortJob((string)objs[0], out string _);
            return true;
        }

        bool FsmStartTransfer(object[] objs)
        {
            // Counts as started only when the manual transfer reports Running.
            return _manualTransfer.Start(objs) == RState.Running;
        }

        bool FsmMonitorTransfer(object[] objs)
        {
            // Same polling rule as the TM cycle: Failed or Timeout posts ERROR, End finishes the
            // transfer, and anything else keeps polling.
            var state = _manualTransfer.Monitor();
            if (state == RState.Failed || state == RState.Timeout)
            {
                PostMsg(RouteManager.MSG.ERROR);
                return false;
            }

            return state == RState.End;
        }

        bool FsmStartReturnWafer(object[] objs)
        {
            // The start check asks the auto cycle whether a manual return can begin; each later
            // tick in ReturnAllWafer calls ReturnAllWafers to advance it.
            return _AutoCycle.CheckManualReturnWafer() == RState.Running;
        }

        bool FsmMonitorReturnWafer(object[] objs)
        {
            var state = _AutoCycle.ReturnAllWafers();
            if (state == RState.Failed || state == RState.Timeout)
            {
                PostMsg(RouteManager.MSG.ERROR);
                return false;
            }

            return state == RState.End;
        }

        bool FsmMap(object[] objs)
        {
            return true;
        }

        bool FsmResetIdleCleanTime(object[] objs)
        {
            return true;
        }

        bool FsmResetIdlePurgeTime(object[] objs)
        {
            return true;
        }

        bool FsmAutoReturnWafer(object[] objs)
        {
            // In AutoRunning, the MoveWafer arguments from InvokeReturnWafer or System.MoveWafer
            // are passed through to the auto cycle as they are.
            return _AutoCycle.ManualReturnWafer(objs);
        }

        bool FsmMonitorAutoIdle(object[] objs)
        {
            // Keeps driving the auto cycle while in AutoIdle, so it still runs on each timer tick
            // when no job is active.
            var state = _AutoCycle.Monitor();
            return state == RState.End;
        }

        bool FsmStartSetManualMode(object[] objs)
        {
            // Manual mode is refused while any job is running; returning false here keeps the
            // system in AutoIdle.
            if (_AutoCycle.HasJobRunning)
            {
                LOG.Write(eEvent.ERR_GENERAL, "System", "Can not change to manual mode, abort running job first");
                return false;
            }

            return true;
        }

        bool FsmStartSETMCycle(object[] objs)
        {
            // The SE TM cycle reuses the auto cycle object and is started with the same Start call
            // as auto mode.
            return _AutoCycle.Start(objs) == RState.Running;
        }

        bool FsmMonitorSETMCycle(object[] objs)
        {
            var state = _AutoCycle.Monitor();
            if (state == RState.Failed || state == RState.Timeout)
            {
                PostMsg(RouteManager.MSG.ERROR);
                return false;
            }

            return state == RState.End;
        }

        bool FsmStopSETMCycle(object[] objs)
        {
            _AutoCycle.Abort();
            return true;
        }

        bool FsmStartCreateSEJob(object[] objs)
        {
            // The create result is discarded, so CreateSEJob always succeeds and stays in Idle.
            _AutoCycle.CreateJob((Dictionary<string, object>)objs[0], out string _);
            return true;
        }

        bool FsmStartSEJob(object[] objs)
        {
            // Unlike FsmStartJob, this returns the real StartJob result, and the job id is taken
            // with ToString rather than a cast.
            return _AutoCycle.StartJob(objs[0].ToString(), out string _);
        }

        bool FsmSEJobMonitor(object[] objs)
        {
            var state = _AutoCycle.Monitor();
            return state == RState.End;
        }

        bool SEAbortJob(object[] objs)
        {
            _AutoCycle.AbortJob((string)objs[0], out string _);
            return true;
        }

        bool SEAbort(object[] objs)
        {
            return true;
        }

        /// <param name="command">PP-SELECT,STARTJOB,STOPJOB,ABORTJOB,PAUSEJOB,RESUMEJOB,MAPCASSETTE,LOAD,UNLOAD,READID,WRITEID</param>
        public bool ExcuteCommand(string command, object[] paras, out string reason)
        {
            // Host command entry; the command text is upper-cased first, so matching ignores case.
            // Unknown commands return true with an empty reason.
            reason = string.Empty;
            switch (command.ToUpper())
            {
                case "PP-SELECT":
                    // PP-SELECT under Kepler2200 uses the layout with slot reversal and wafer ids;
                    // other config types use the plain layout.
                    if (RtInstance.ConfigType == ConfigType.Kepler2200)
                    {
                        return FaKepler2200CreateJob(paras, out reason);
                    }
                    else
                    {
                        return FaCreateJob(paras, out reason);
                    }

                case "STARTJOB":
                    // STARTJOB goes through the FSM rather than calling the cycle directly, so it
                    // succeeds only in AutoIdle or AutoRunning, and paras[0] becomes the job name.
                    return CheckToPostMessage((int)MSG.StartEAPJob, paras);

                case "STOPJOB":
                    return FaStopJob(paras[0].ToString(), out reason);

                case "ABORTJOB":
                    return FaAbortob(paras[0].ToString(), out reason);

                case "PAUSEJOB":
                    return FaPauseJob(paras[0].ToString(), out reason);

                case "RESUMEJOB":
                    return FaResumeJob(paras[0].ToString(), out reason);

                case "MAPCASSETTE":
                    return FaMapCassete(paras[0].ToString(), out reason);

                case "LOAD":
                    return FaLoad(paras[0].ToString(), out reason);

                case "UNLOAD":
                    return FaUnLoad(paras[0].ToString(), out reason);

                case "READID":
                    return FaReadId(paras[0].ToString(), out reason);

                case "WRITEID":
                    return FaWriteId(paras[0].ToString(), paras[1].ToString(), out reason);

                case "DCMMODECHANGE":
                    // An empty parameter list fails with an empty reason; otherwise paras[0]
                    // selects the chamber to take offline.
                    if (paras.Length == 0)
                        return false;
                    return StopChamber(paras[0].ToString(), out reason);

                default:
                    return true;
            }
        }

        bool FaCreateJob(object[] paras, out string reason)
        {
            // Jobs can be created only in AutoIdle or AutoRunning.
            if (!CheckAuto())
            {
                reason = $"System is not in Auto,cannot create job";
                return false;
            }
            Dictionary<string, object> para = new Dictionary<string, object>();

            // paras[0] is a port number turned into a module name; for example, 1 gives "LP1".
            para["Module"] = $"LP{paras[0]}";
            para["JobId"] = paras[1].ToString();
            para["LotId"] = paras[2].ToString();
            // paras[3] must be an object[] of slot entries, which are turned into strings in their
            // given order.
            object[] originwafer = (object[])paras[3];

            string[] wafers = new string[originwafer.Length];

            for (int i = 0; i < originwafer.Length; ++i)
            {
                wafers[i] = originwafer[i].ToString();
            }

            para["SlotSequence"] = wafers;
            para["AutoStart"] = true;
            // Pre- and post-clean recipe names are optional fifth and sixth parameters.
            if (paras.Length >= 5)
                para["PreCleanRecipeName"] = paras[4].ToString();

            if (paras.Length >= 6)
                para["PostCleanRecipeName"] = paras[5].ToString();

            return _AutoCycle.CreateJob(para, out reason);
        }

        bool FaKepler2200CreateJob(object[] paras, out string reason)
        {
            if (!CheckAuto())
            {
                reason = $"System is not in Auto,cannot create job";
                return false;
            }
            Dictionary<string, object> para = new Dictionary<string, object>();

            para["Module"] = $"LP{paras[0]}";
            para["JobId"] = paras[1].ToString();
            para["LotId"] = paras[2].ToString();
            object[] originwafer = (object[])paras[3];

            string[] wafers = new string[originwafer.Length];

            // When PPSelectFoupMode is 0, the slot order is reversed; for example, {"1","2","3"}
            // becomes {"3","2","1"}. Any other mode keeps the host's order.
            if (SC.GetValue<int>("System.Job.PPSelectFoupMode") == 0)
            {
                for (int i = 0; i < originwafer.Length; ++i)
                {
                    wafers[i] = originwafer[originwafer.Length - 1 - i].ToString();
                }
            }
            else
            {
                for (int i = 0; i < originwafer.Length; ++i)
                {
                    wafers[i] = originwafer[i].ToString();
                }
            }
            // Wafer ids are stored in an array the length of the slot list. When a fifth parameter
            // is present, its entries are copied in, reversed under the same mode-0 rule so that
            // each id stays aligned with its slot.
            String[] mapData = new string[originwafer.Length]; 
            if (paras.Length >= 5) 
            { 
                object[] mapData_paras = (object[])paras[4];
                
                if (RtInstance.ConfigType == ConfigType.Kepler2200 && SC.GetValue<int>("System.Job.PPSelectFoupMode") == 0)
                {
                    for (int i = 0; i < mapData_paras.Length; ++i)
                    {
                        mapData[i] = mapData_paras[mapData_paras.Length - 1 - i].ToString();
                    }
                }
                else
                {
                    for (int i = 0; i < mapData_paras.Length; ++i)
                    {
                        mapData[i] = mapData_paras[i].ToString();
                    }
                }
               
            }

            // An optional sixth parameter carries the lot type.
            if (paras.Length >= 6)
                para["LotType"] = paras[5].ToString();

            para["SlotSequence"] = wafers;
            para["WaferId"] = mapData;
            para["AutoStart"] = true;

            return _AutoCycle.CreateJob(para, out reason);
        }

        bool FaStartJob(string jobName, out string reason)
        {
            return _AutoCycle.StartJob(jobName, out reason);
        }

        bool FaStopJob(string jobName, out string reason)
        {
            return _AutoCycle.StopJob(jobName, out reason);
        }

        bool FaAbortob(string jobName, out string reason)
        {
            return _AutoCycle.AbortJob(jobName, out reason);
        }

        bool FaPauseJob(string jobName, out string reason)
        {
            return _AutoCycle.PauseJob(jobName, out reason);
        }

        bool FaResumeJob(string jobName, out string reason)
        {
            return _AutoCycle.ResumeJob(jobName, out reason);
        }

        bool FaLoad(string lp, out string reason)
        {
            reason = "";
            // The reason from FaGetLoadPort replaces the empty one set above; Load is called only
            // when a port with a carrier was found.
            Loadport lpMod = FaGetLoadPort(lp, out reason);
            if (lpMod != null)
            {
                lpMod.Load();
                return true;
            }
            return false;
        }

        private Loadport FaGetLoadPort(string lp, out string reason)
        {
            reason = "";
            // lp must be plain digits: "2" asks EFEM for load port module 2, while "LP2" fails to
            // parse and returns "LP2 is invalid data".
            if (int.TryParse(lp, out int i))
            {
                LoadPortModule iModule = EFEM.GetLoadportModule(i);
                if (iModule != null)
                {
                    // A port without a cassette is rejected, so load, unload, map, read-id and
                    // write-id all require a carrier to be present.
                    if (!iModule.LPDevice.HasCassette)
                    {
                        reason = $"LP{i} not found carrier, can not load";
                        return null;
                    }

                    return iModule.LPDevice;
                }

                reason = $"LP{lp} is null";
                return null;
            }

            reason = $"{lp} is invalid data";
            return null;
        }

        bool FaMapCassete(string lp, out string reason)
        {
            reason = "";
            Loadport lpMod = FaGetLoadPort(lp, out reason);
            if (lpMod != null)
            {
                lpMod.Map();
                return true;
            }
            return false;
        }

        bool FaReadId(String lp, out string reason)
        {
            reason = "";

            // ReadId and WriteId are refused under the VcePv and VceHs config types before the
            // port is looked up.
            if (RtInstance.ConfigType == ConfigType.VcePv || RtInstance.ConfigType == ConfigType.VceHs)
            {
                reason = "VCE device not support readId Command";
                return false;
            }

            Loadport lpMod = FaGetLoadPort(lp, out reason);
            if (lpMod != null)
            {
                lpMod.ReadCarrierID();
                return true;
            }
            return false;
        }

        bool FaWriteId(String lp, string carrierId, out string reason)
        {
            reason = "";
            if (RtInstance.ConfigType == ConfigType.VcePv || RtInstance.ConfigType == ConfigType.VceHs)
            {
                reason = "VCE device not support readId Command";
                return false;
            }

            Loadport lpMod = FaGetLoadPort(lp, out reason);
            if (lpMod != null)
            {
                lpMod.WriteCarrierID(carrierId);
                return true;
            }
            return false;
        }

        bool FaUnLoad(string lp, out string reason)
        {
            reason = "";
            Loadport lpMod = FaGetLoadPort(lp, out reason);
            // CARRIER_UNLOADED is notified only when the port reports not loaded. Unload is then
            // called in any case once a port with a carrier is found.
            if (lpMod != null && !lpMod.IsLoaded)
            {
                var atts = new SerializableDictionary<string, string> { { "CarrierID", lpMod.CarrierId ?? "" }, { "PortID", lpMod.PortId.ToString() } };
                EV.Notify("CARRIER_UNLOADED", atts);
            }

            if (lpMod != null)
            {
                lpMod.Unload();
                return true;
            }

            return false;
        }

        public bool StopChamber(string info, out string reason)
        {
            reason = "";
            // "1" to "4" select PMA to PMD; any other value returns false with an empty reason.
            switch (info) { 
                case "1":
                    return ChamberToOffline(PMA, "PMA");
                case "2":
                    return ChamberToOffline(PMB, "PMB");
                case "3":
                    return ChamberToOffline(PMC, "PMC");
                case "4":
                    return ChamberToOffline(PMD, "PMD");
                default:
                    return false;
            }
        }

        private bool ChamberToOffline(PMEntity entity, String module)
        {
            // Offline is sent only to a chamber that is processing. An idle chamber or a missing
            // entity is logged with its cause and returns false.
            if (entity != null && entity.IsProcessing)
            {
                entity.Invoke("Offline");
                LOG.Write(eEvent.EAP_STOP_CHAMBER, ModuleName.System, $"EAP switch {entity.Module} to Offline success");
                return true;
            }
            else if (entity != null && !entity.IsProcessing)
            {
                LOG.Write(eEvent.EAP_STOP_CHAMBER, ModuleName.System, $"EAP switch {entity.Module} to Offline failed,due to {entity.Module} not in processing");
                return false;
            }
            else
            {
                LOG.Write(eEvent.EAP_STOP_CHAMBER, ModuleName.System, $"EAP switch {module} to Offline failed,due to {module} uninstalled");
                return false;
            }
        }

        public string[] GetSequenceList()
        {
            // Lists sequence names from the recipe file manager as an array.
            return Singleton<RecipeFileManager>.Instance.GetSequenceNameList().ToArray();
        }

        public string GetSequenceBody(string ppid)
        {
            return Singleton<RecipeFileManager>.Instance.GetSequence(ppid, false);
        }

        public List<string> GetFormatedSequence(string ppid)
        {
            List<string> sequenceList = new List<string>();

            try
            {
                String ppCode = string.Empty;

                // A ppid starting with a chamber name is read as "chamber\recipe": for example,
                // "PMA\Etch1" loads recipe Etch1 for PMA as JSON and converts it to XML under a
                // Root element. A chamber ppid without a backslash leaves ppCode empty.
                if (ppid.StartsWith("PMA") || ppid.StartsWith("PMB") || ppid.StartsWith("PMC") || ppid.StartsWith("PMD"))
                {
                    String[] paraArr = ppid.Split('\\');
                    if (paraArr.Length > 1)
                    {
                        JObject jObject = JObject.Parse(Singleton<RecipeFileManager>.Instance.LoadEAPRecipe(paraArr[0], paraArr[1], false));

                        XmlDocument xmlDocument = new XmlDocument();
                        xmlDocument.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\" ?><Root></Root>");
                        XmlNode rootNode = xmlDocument.SelectSingleNode("Root");
                        // 将 JObject 内容添加到 XML 文档中
                        AddJObjectToXmlNode(jObject, rootNode);
                        ppCode = xmlDocument.InnerXml;
                    }
                }
                else
                {
                    // Any other ppid is returned as the stored sequence text.
                    ppCode = Singleton<RecipeFileManager>.Instance.GetSequence(ppid, false);
                }
                sequenceList.Add(ppCode);
            }
            catch (Exception ex)
            {
                // Load, parse or XML errors are swallowed; because the Add above is skipped, the
                // caller then gets an empty list.
                string debugError = ex.Message;
            }

            return sequenceList;
        }

        void AddJObjectToXmlNode(JObject jObject, XmlNode parent)
        {
            // Each JSON property becomes an element with the same name. An array repeats that
            // element once per item, so {"Step":[{"T":1},{"T":2}]} gives
            // <Step><T>1</T></Step><Step><T>2</T></Step>. Scalars become the element's text
            // through ToString, and a name that is not a valid XML name makes CreateElement throw.
            foreach (JProperty prop in jObject.Properties())
            {
                string propName = prop.Name;
                JToken propValue = prop.Value;

                if (propValue is JArray)
                {
                    foreach (JToken item in (JArray)propValue)
                    {
                        if (item is JObject)
                        {
                            XmlElement childNode = parent.OwnerDocument.CreateElement(propName);
                            parent.AppendChild(childNode);
                            AddJObjectToXmlNode((JObject)item, childNode);
                        }
                        else
                        {
                            XmlElement childNode = parent.OwnerDocument.CreateElement(propName);
                            childNode.InnerText = item.ToString();
                            parent.AppendChild(childNode);
                        }
                    }
                }
                else if (propValue is JObject)
                {
                    XmlElement childNode = parent.OwnerDocument.CreateElement(propName);
                    parent.AppendChild(childNode);
                    AddJObjectToXmlNode((JObject)propValue, childNode);
                }
                else
                {
                    XmlElement childNode = parent.OwnerDocument.CreateElement(propName);
                    childNode.InnerText = propValue.ToString();
                    parent.AppendChild(childNode);
                }
            }
        }

        public bool deleteSequence(string ppid)
        {
            return false;
        }

        public bool UpdateSequence(string ppid, string body)
        {
            return false;
        }

        public void ShowTerminalMessage(string message)
        {
        }

        public bool CreateProcessJob(string processJobId, string sequenceName, string carrierId, out string reason)
        {
            reason = "";
            return true;
        }

        public void UpdateProcessJobCarrierSlot(string processJobId, string moduleName, List<int> slots)
        {
        }

        public void CreateControlJob(string controlJobId, string carrierId, List<string> processJobs)
        {
        }

        public bool CheckCreateControlJobCondition(List<String> modules, out string reason)
        {
            reason = "";
            return true;
        }

        public bool StartControlJob(string controlJob)
        {
            return true;
        }

        public bool StopControlJob(string controlJob)
        {
            return true;
        }

        public bool AbortControlJob(string controlJob)
        {

            return true;
        }

        public bool PauseControlJob(string controlJob)
        {
            return true;
        }

        public bool ResumeControlJob(string controlJob)
        {
            return true;
        }

        public bool CheckAuto()
        {
            // Same test as IsAutoMode, used by the host job paths.
            return fsm.State == (int)RtState.AutoIdle || fsm.State == (int)RtState.AutoRunning;
        }

        public void UpdateControlJobModule(string controlJobId, string moduleName)
        {
        }

        public void WriteWarningLog(String message)
        {
            // Host log levels are mapped to event ids: warnings go to ERR_CEID, errors to
            // ERR_EAP_CODE and info to ERR_NOSTOP_CEID.
            LOG.Write(eEvent.ERR_CEID, ModuleName.System, message);
        }

        public void WriteErrorLog(String message)
        {
            LOG.Write(eEvent.ERR_EAP_CODE, ModuleName.System, message);
        }

        public void WriteInfoLog(String message)
        {
            LOG.Write(eEvent.ERR_NOSTOP_CEID, ModuleName.System, message);
        }


        private bool CheckSecsGemOnline(ControlState controlState)
        {
            // Only OnlineRemote and OnlineLocal count as connected; every other control state
            // reads as disconnected.
            if (controlState == ControlState.OnlineRemote || controlState == ControlState.OnlineLocal)
            {
                return true;
            }

            return false;
        }
    }
}
