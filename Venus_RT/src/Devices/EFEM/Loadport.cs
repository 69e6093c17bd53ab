/*
 * Models one EFEM load port. It publishes the port's flags as DATA items, accepts thickness
 * operations, sends motion and carrier-ID requests to the EFEM entity, and updates its state when
 * results and status events come back. Most request methods refuse to run while IsBusy or IsError
 * is set; otherwise they mark the port busy and send a background command, and the matching On...
 * handler clears IsBusy, sets or clears IsError and adjusts the docking, clamping and loading
 * flags. HandleEvent turns slot-map strings into wafer records in WaferManager. It also turns hex
 * status words into wafer size, carrier presence and protrusion, creating or deleting the carrier
 * record when presence changes. The nested LoadPortFACallback registers its event names when each
 * port is built and raises them with the port and carrier IDs.
 */
using Torrozo.Core.Common;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using Torrozo.Sorter.Common;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.SubstrateTrackings;
using SecsGem.Core.Application.E87;
using System;
using System.Diagnostics;
using Venus_RT.Devices.YASKAWA;
using Venus_RT.Modules;

namespace Venus_RT.Devices.EFEM
{
    /// <summary>
    /// Keeps the port's state in plain settable properties. Inside this class, the request methods,
    /// their completion handlers and HandleEvent are the places that change those properties.
    /// </summary>
    internal sealed class Loadport : ILoadport
    {
        /// <summary>
        /// E87 load-port callback fetched from E87LoadPortManager by the same 1-based port number
        /// used for PortId. It can be replaced through LPCallBack, and LoadStart, OnLoaded and
        /// UnloadStart each check it for null before using it.
        /// </summary>
        private IE87CallBack _lpCallBack;
        /// <summary>
        /// Chosen wafer thickness: "Thick" after SetThick, "Thin" after SetThin, null before
        /// either. HandleEvent resets it to an empty string whenever a carrier arrives or is
        /// removed, so each new carrier needs a fresh choice before IsThicknessValid can become
        /// true while thickness checking is on.
        /// </summary>
        private string _waferThicknessType;
        /// <summary>
        /// Turns the thickness requirement on. Both constructors set it to false, and in that state
        /// IsThicknessValid is true whatever _waferThicknessType holds.
        /// </summary>
        private bool _enableThickness;

        /// <summary>
        /// Resolved from the RouteManager singleton on every access, so each command goes to
        /// whatever EFEM entity RouteManager holds at the moment it is sent.
        /// </summary>
        private Modules.EfemEntity _controller
        {
            get
            {
                // Every SendEfemBackroundCommand call in this class goes through this getter.
                return Singleton<Modules.RouteManager>.Instance.EFEM;
            }
        }

        /// <summary>
        /// Scratch buffer for SlotMap, one string per slot, allocated with 25 entries here. SlotMap
        /// overwrites its contents on every read, so it holds no state of its own between reads.
        /// </summary>
        private string[] _slotMap = new string[25];

        /// <summary>S
        /// Loadport online/offline flag
        /// </summary>
        public OnlineFlag OnlineFlag { get; set; }

        /// <summary>
        /// Gets or sets the module name.
        /// </summary>
        /// <value>The module name.</value>
        public ModuleName Module { get; set; }

        /// <summary>
        /// Gets or sets the loadport status.
        /// </summary>
        /// <value>The status.</value>
        public DeviceState Status { get; set; }

        /// <summary>
        /// Gets or sets the size of the wafer.
        /// </summary>
        /// <value>The size of the wafer.</value>
        public WaferSize WaferSize { get; set; }

        /// <summary>
        /// Gets or sets the wafer info.
        /// </summary>
        /// <value>The wafer info.</value>
        public WaferStatus[] WaferInfo { get; set; }

        /// <summary>
        /// Gets or sets the flag play a cassette.
        /// </summary>
        /// <value>The carrier state.</value>
        public bool HasCassette { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="Loadport"/> is protrusion.
        /// </summary>
        /// <value><c>true</c> if protrusion; otherwise, <c>false</c>.</value>
        public bool Protrusion { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is mapped.
        /// </summary>
        /// <value><c>true</c> if this instance is mapped; otherwise, <c>false</c>.</value>
        public bool IsMapped { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [job done].
        /// </summary>
        /// <value><c>true</c> if [job done]; otherwise, <c>false</c>.</value>
        public bool JobDone { get; set; }
        /// <summary>
        /// Gets or sets the timer notify job done.
        /// </summary>
        /// <value>The timer notify job done.</value>
        public Stopwatch TimerNotifyJobDone { get; set; }

        /// <summary>
        /// Gets or sets the lp call back interface
        /// </summary>
        public IE87CallBack LPCallBack
        {
            get { return _lpCallBack; }
            set { _lpCallBack = value; }
        }

        /// <summary>
        /// 判断Thickness是否有效，具体判断标准是：
        /// _enableThickness 为 false ； 
        /// _waferThicknessType 不为空
        /// 这两个条件有一个为true则，Thickness就为有效
        /// 如果有新增条件的话就继续||向后增加
        /// </summary>
        public bool IsThicknessValid
        {
            get
            {
                // Example: with _enableThickness true and _waferThicknessType null or "", both
                // sides of the || are false and the result is false. After SetThin stores "Thin",
                // the second side becomes true and so does the result.
                return _enableThickness == false || !string.IsNullOrEmpty(_waferThicknessType) ? true : false;
            }
        }

        /// <summary>
        /// Read-only view of the stored thickness. It changes only through SetThick, SetThin or the
        /// resets in HandleEvent.
        /// </summary>
        public string ThicknessType
        {
            get { return _waferThicknessType; }
        }

        /// <summary>
        /// Event name of the fatal "Wafer protrude" alarm. Both constructors register it under this
        /// name.
        /// </summary>
        private string AlarmWaferProtrude = "WaferProtrude";

        /// <summary>
        /// Port number as text, derived in the constructors from the module's offset from
        /// ModuleName.LoadPort1. Every FA event payload built by LoadPortFACallback carries it as
        /// "PortID".
        /// </summary>
        public string PortId { get; private set; }
        public bool IsClamped { get; set; }

        /// <summary>
        /// Backing field for IsLoaded. The {mod}.IsLoaded DATA item reads it through the property
        /// at query time.
        /// </summary>
        private bool _IsLoaded;
        public bool IsLoaded
        {
            get { return _IsLoaded; }
            set { _IsLoaded = value; }
        }

        public bool IsDocked { get; set; }

        public string CarrierId { get; set; }

        public string SmartTag { get; set; }

        /// <summary>
        /// Set by each guarded request just before its command is sent, and cleared by every
        /// completion and failure handler in this class except OnUnclampFailed.
        /// </summary>
        public bool IsBusy { get; set; }
        /// <summary>
        /// Set by the failure handlers and OnError. Until a success handler or OnHomed clears it,
        /// every guarded request except Home refuses to send.
        /// </summary>
        public bool IsError { get; set; }
        public string LotId { get; set; }
        /// <summary>
        /// Builds a text slot map from WaferManager's current wafer records, not from a stored
        /// sensor reading. Reading it therefore reflects any CreateWafer or DeleteWafer calls made
        /// just before.
        /// </summary>
        public string SlotMap
        {
            get
            {
                // With the field initializer this branch only runs if _slotMap has been set to
                // null. In that case the slot count comes from the EFEM.LoadPort.SlotNumber
                // setting.
                if (_slotMap == null)
                {
                    _slotMap = new string[SC.GetValue<int>("EFEM.LoadPort.SlotNumber")];
                }

                for (int i = 0; i < _slotMap.Length; i++)
                {
                    // Each entry is the integer value of the slot's WaferStatus, written in
                    // decimal.
                    _slotMap[i] = ((int)Singleton<WaferManager>.Instance.GetWafer(Module, i).Status).ToString();
                }

                // Example: if slot 0 holds a wafer whose status value is 1 and the other 24 slots
                // have status value 0, the result is "1" followed by 24 zeros.
                return string.Join("", _slotMap);
            }
        }

        /// <summary>
        /// One FA notifier per port. Its constructor registers all FA event names, so creating a
        /// Loadport also registers them.
        /// </summary>
        private LoadPortFACallback _faCallback = new LoadPortFACallback();

        /// <summary>
        /// This constructor publishes two more items, AccessMode and State, and marks most DATA
        /// items IgnoreSaveDB. IsLoaded, IsClamped and IsDocked keep their default false here.
        /// </summary>
        public Loadport(ModuleName mod, EfemBase efem)
        {
            Module = mod;
            // Example: for ModuleName.LoadPort1 the offset is 0, so PortId is "1". For the enum
            // member whose value is one above LoadPort1, PortId is "2".
            this.PortId = ((int)mod - (int)ModuleName.LoadPort1 + 1).ToString();
            // Created stopped. It starts counting only when NoteJobComplete restarts it.
            this.TimerNotifyJobDone = new Stopwatch();

            // With this false, IsThicknessValid reports true whatever thickness has been chosen.
            _enableThickness = false;
            EV.Subscribe(new EventItem("Event", AlarmWaferProtrude, "Wafer protrude", EventLevel.Fatal, EventType.Alarm));

            // Each DATA item is a lambda, so a reader gets the property's value at query time, not
            // a copy taken here. In this constructor every item except CassettePlaced and IsLoaded
            // carries IgnoreSaveDB.
            DATA.Subscribe(string.Format("{0}.WaferSize", mod), () => this.WaferSize.ToString(), SubscriptionAttribute.FLAG.IgnoreSaveDB);
            // CassetteState, CassettePresent and CassettePlaced are three views of the same
            // HasCassette flag: an enum, 1 or 0, and a bool.
            DATA.Subscribe($"{mod}.CassetteState", () => HasCassette ? LoadportCassetteState.Normal : LoadportCassetteState.Absent, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe($"{mod}.CassettePresent", () => HasCassette ? 1 : 0, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe(string.Format("{0}.CassettePlaced", mod), () => HasCassette);
            DATA.Subscribe(string.Format("{0}.SlotMap", mod), () => SlotMap, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe(string.Format("{0}.IsWaferProtrude", mod), () => Protrusion ? 1 : 0, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe(string.Format("{0}.IsMapped", mod), () => IsMapped, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe(string.Format("{0}.IsLoaded", mod), () => IsLoaded);
            DATA.Subscribe(string.Format("{0}.IsClamped", mod), () => IsClamped, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe(string.Format("{0}.IsDocked", mod), () => IsDocked, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe(string.Format("{0}.CarrierId", mod), () => CarrierId, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe(string.Format("{0}.SmartTag", mod), () => SmartTag, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            // Always reports AUTO through GetAccessModel.
            DATA.Subscribe($"{mod}.AccessMode", () => GetAccessModel(), SubscriptionAttribute.FLAG.IgnoreSaveDB);
            // Reports the coarse port state computed by GetLoadPortState from HasCassette and
            // IsLoaded.
            DATA.Subscribe($"{mod}.State", () => GetLoadPortState(), SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe($"{Module}.WaferThicknessType", () => this._waferThicknessType, SubscriptionAttribute.FLAG.IgnoreSaveDB);

            // The OP handlers ignore cmd and args and always return true. Success here means only
            // that SetThick or SetThin ran, not that the EFEM accepted the setting.
            OP.Subscribe(string.Format("{0}.SetThick", Module), (string cmd, object[] args) =>
            {
                SetThick();
                return true;
            });
            OP.Subscribe(string.Format("{0}.SetThin", Module), (string cmd, object[] args) =>
            {
                SetThin();
                return true;
            });

            // Uses the same 1-based number as PortId, so LoadPort1 maps to E87 port 1.
            this._lpCallBack = Singleton<E87LoadPortManager>.Instance.GetLoadPort(((int)mod - (int)ModuleName.LoadPort1 + 1));
        }

        /// <summary>
        /// Returns AUTO unconditionally. Nothing in this class switches the port to another access
        /// mode.
        /// </summary>
        private int GetAccessModel()
        {
            return (int)AccessModeConstant.AUTO;
        }

        /// <summary>
        /// Checks are ordered: no cassette gives NO_CARRIER even if IsLoaded is still true. A
        /// cassette that is not loaded gives CARRIER_PLACED, and a loaded cassette gives
        /// WAFER_PRESENT whether or not any slot holds a wafer.
        /// </summary>
        private int GetLoadPortState()
        {
            if (!HasCassette)
            {
                return (int)PortStationConstant.NO_CARRIER;
            }

            if (!IsLoaded)
            {
                return (int)PortStationConstant.CARRIER_PLACED;
            }

            return (int)PortStationConstant.WAFER_PRESENT;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Loadport" /> class.
        /// </summary>
        /// <param name="mod">The module.</param>
        public Loadport(ModuleName mod)
        {
            // This constructor does the same set-up as the one above, except for the starting
            // flags and the DATA subscriptions.
            Module = mod;
            this.PortId = ((int)mod - (int)ModuleName.LoadPort1 + 1).ToString();
            this.TimerNotifyJobDone = new Stopwatch();

            _enableThickness = false;
            // This variant starts with the carrier loaded, clamped and docked, while the other
            // constructor leaves these three flags false.
            IsLoaded = true;
            IsClamped = true;
            IsDocked = true;
            EV.Subscribe(new EventItem("Event", AlarmWaferProtrude, "Wafer protrude", EventLevel.Fatal, EventType.Alarm));

            // Publishes the same names as the other constructor except AccessMode and State, and
            // without IgnoreSaveDB on any item.
            DATA.Subscribe(string.Format("{0}.WaferSize", mod), () => this.WaferSize.ToString());
            DATA.Subscribe($"{mod}.CassetteState", () => HasCassette ? LoadportCassetteState.Normal : LoadportCassetteState.Absent);
            DATA.Subscribe($"{mod}.CassettePresent", () => HasCassette ? 1 : 0);
            DATA.Subscribe(string.Format("{0}.CassettePlaced", mod), () => HasCassette);
            DATA.Subscribe(string.Format("{0}.SlotMap", mod), () => SlotMap);
            DATA.Subscribe(string.Format("{0}.IsWaferProtrude", mod), () => Protrusion ? 1 : 0);
            DATA.Subscribe(string.Format("{0}.IsMapped", mod), () => IsMapped);
            DATA.Subscribe(string.Format("{0}.IsLoaded", mod), () => IsLoaded);
            DATA.Subscribe(string.Format("{0}.IsClamped", mod), () => IsClamped);
            DATA.Subscribe(string.Format("{0}.IsDocked", mod), () => IsDocked);
            DATA.Subscribe(string.Format("{0}.CarrierId", mod), () => CarrierId);
            DATA.Subscribe(string.Format("{0}.SmartTag", mod), () => SmartTag);
            DATA.Subscribe(string.Format("{0}.WaferThicknessType", Module), () => this._waferThicknessType);

            OP.Subscribe(string.Format("{0}.SetThick", Module), (string cmd, object[] args) =>
            {
                SetThick();
                return true;
            });
            OP.Subscribe(string.Format("{0}.SetThin", Module), (string cmd, object[] args) =>
            {
                SetThin();
                return true;
            });

            // Same 1-based E87 port lookup as in the other constructor.
            this._lpCallBack = Singleton<E87LoadPortManager>.Instance.GetLoadPort(((int)mod - (int)ModuleName.LoadPort1 + 1));
        }

        #region E87CallBack

        /// <summary>
        /// Called when [error].
        /// </summary>
        public void OnError()
        {
            // OnError raises no FA event and does not touch the docking, clamping or loading
            // flags. It only blocks further guarded requests until a success handler or OnHomed
            // clears IsError.
            this.IsError = true;
            this.IsBusy = false;
        }

        #endregion

        /// <summary>
        /// Runs with no busy or error check. It can be issued while another command is in flight.
        /// </summary>
        public void SetThick()
        {
            this._waferThicknessType = "Thick";
            // The setting key embeds the module name. For LoadPort1 it is
            // "System.WaferThickness.LoadPort1WaferThicknessType", so each port keeps its own
            // persisted value.
            SC.SetItemValue($"System.WaferThickness.{Module}WaferThicknessType", _waferThicknessType);
            // The field and the setting are updated before the command is sent. IsThicknessValid
            // and the WaferThicknessType DATA item report the new value without waiting for the
            // EFEM.
            _controller.SendEfemBackroundCommand(EfemEntity.MSG.SetThickness, Module, _waferThicknessType);
        }

        public void SetThin()
        {
            // Same three steps as SetThick, with "Thin": store in the field, persist to the
            // setting, send the command.
            this._waferThicknessType = "Thin";
            SC.SetItemValue($"System.WaferThickness.{Module}WaferThicknessType", _waferThicknessType);
            _controller.SendEfemBackroundCommand(EfemEntity.MSG.SetThickness, Module, _waferThicknessType);
        }

        /// <summary>
        /// loadport reset
        /// </summary>
        public void Home()
        {
            // Unlike the other guarded requests, Home does not refuse when IsError is set, so it
            // can still be sent after a failure. A successful OnHomed then clears IsError.
            if (this.IsBusy)
            {
                EV.PostInfoLog(Module.ToString(), string.Format("{0} is busy can not home", Module));
                return;
            }
            // Set before sending so that a second request is refused until OnHomed or OnHomeFailed
            // clears it.
            this.IsBusy = true;
            _controller.SendEfemBackroundCommand(EfemEntity.MSG.HomeLP, Module);
        }

        public void NoteJobStart()
        {
            // Only clears the flag. TimerNotifyJobDone keeps running from the last completion.
            this.JobDone = false;
        }

        public void NoteJobComplete()
        {
            // Restart resets the stopwatch to zero and starts it, so its elapsed time always
            // measures from the most recent completion.
            this.TimerNotifyJobDone.Restart();
            this.JobDone = true;
        }

        /// <summary>
        /// The data argument is ignored and no FA event is raised. Only the busy and error flags
        /// change.
        /// </summary>
        public void OnHomeFailed(string data)
        {
            this.IsError = true;
            this.IsBusy = false;
        }

        public void OnHomed()
        {
            // Homing clears the error state as well as busy.
            this.IsError = false;
            this.IsBusy = false;

            // After homing the port counts as fully retracted: clamped, loaded, mapped and docked
            // are all false. A later Load is therefore not refused by the IsLoaded check.
            this.IsClamped = false;
            this.IsLoaded = false;
            this.IsMapped = false;
            this.IsDocked = false;
        }

        /// <summary>
        /// loadport load a cassette from port
        /// </summary>
        public void Load()
        {
            // Load has three preconditions, checked in order: not already loaded (logged as a
            // warning), not busy, not in error. The other two failures are logged as info.
            if (this.IsLoaded)
            {
                EV.PostWarningLog(Module.ToString(), string.Format("{0} is loaded, can not load", Module));
                return;
            }

            if (this.IsBusy)
            {
                EV.PostInfoLog(Module.ToString(), $"{Module} is busy, can not load");
                return;
            }
            if (this.IsError)
            {
                EV.PostInfoLog(Module.ToString(), $"{Module} is error, can not load");
                return;
            }
            this.IsBusy = true;
            _controller.SendEfemBackroundCommand(EfemEntity.MSG.Load, Module);
        }

        /// <summary>
        /// Called when [load start].
        /// </summary>
        public void LoadStart()
        {
            // Forwards to the E87 callback only when one is set. No flags change here.
            if (this._lpCallBack != null)
            {
                this._lpCallBack.LoadStart();
            }
        }

        /// <summary>
        /// Leaves IsLoaded unchanged. LoadFailed is called so the notifier can react, but its body
        /// is empty.
        /// </summary>
        public void OnLoadFailed(string data)
        {
            this.IsError = true;
            this.IsBusy = false;
            this._faCallback.LoadFailed(this);
        }

        public void OnLoaded()
        {
            // A successful load marks the carrier both loaded and mapped.
            this.IsError = false;
            this.IsBusy = false;
            this.IsLoaded = true;
            this.IsMapped = true;
            // The FA CARRIER_LOADED event is raised before the E87 callback is told. Both use the
            // state set just above.
            this._faCallback.LoadComplete(this);
            if (_lpCallBack != null)
            {
                this._lpCallBack.LoadComplete();
            }
        }
        /// <summary>
        /// loadport unload a cassette
        /// </summary>
        public void Unload()
        {
            // Unlike Load, there is no IsLoaded precondition. An unload can be sent whatever the
            // loaded flag says.
            if (this.IsBusy)
            {
                EV.PostInfoLog(Module.ToString(), string.Format("{0} is busy can not unload", Module));
                return;
            }
            if (this.IsError)
            {
                EV.PostInfoLog(Module.ToString(), string.Format("{0} is error can not unload", Module));
                return;
            }
            this.IsBusy = true;
            _controller.SendEfemBackroundCommand(EfemEntity.MSG.Unload, Module);
        }

        /// <summary>
        /// Called when [unload start].
        /// </summary>
        public void UnloadStart()
        {
            if (this._lpCallBack != null)
            {
                this._lpCallBack.UnLoadStart();
            }
        }

        /// <summary>
        /// Leaves IsLoaded as it was and calls the empty UnloadFailed notifier.
        /// </summary>
        public void OnUnloadFailed(string data)
        {
            this.IsError = true;
            this.IsBusy = false;
            this._faCallback.UnloadFailed(this);
        }

        public void OnUnloaded()
        {
            // Clears loaded and mapped, then raises CARRIER_UNLOADED through UnloadComplete with
            // the current CarrierId.
            this.IsBusy = false;
            this.IsError = false;
            this.IsLoaded = false;
            this.IsMapped = false;

            if (SC.GetValue<bool>("EFEM.AutoUnlockAfterUnload"))
            {
                this._faCallback.UnloadComplete(this);
            }
            else
            {
                this._faCallback.UnloadComplete(this);
            }
        }

        /// <summary>
        /// loadport dock a cassette into loadport
        /// </summary>
        public void Dock()
        {
            // Same busy-then-error guard as the other motion requests. Each refusal is logged as
            // info and nothing is sent.
            if (this.IsBusy)
            {
                EV.PostInfoLog(Module.ToString(), string.Format("{0} is busy can not dock", Module));
                return;
            }
            if (this.IsError)
            {
                EV.PostInfoLog(Module.ToString(), string.Format("{0} is error can not dock", Module));
                return;
            }
            this.IsBusy = true;
            _controller.SendEfemBackroundCommand(EfemEntity.MSG.Dock, Module);
        }

        /// <summary>
        /// Clears IsError and sets IsDocked; no FA event is raised for a dock.
        /// </summary>
        public void OnDocked()
        {
            this.IsBusy = false;
            this.IsError = false;
            this.IsDocked = true;
        }

        /// <summary>
        /// Leaves IsDocked unchanged. Only IsError is set and IsBusy cleared.
        /// </summary>
        public void OnDockFailed(string data)
        {
            this.IsError = true;
            this.IsBusy = false;
        }

        /// <summary>
        /// loadport undock a cassette from loadport
        /// </summary>
        public void Undock()
        {
            // Guarded like Dock. On success OnUndocked clears IsDocked.
            if (this.IsBusy)
            {
                EV.PostInfoLog(Module.ToString(), string.Format("{0} is busy can not undock", Module));
                return;
            }
            if (this.IsError)
            {
                EV.PostInfoLog(Module.ToString(), string.Format("{0} is error can not undock", Module));
                return;
            }
            this.IsBusy = true;
            _controller.SendEfemBackroundCommand(EfemEntity.MSG.Undock, Module);
        }

        public void OnUndocked()
        {
            this.IsBusy = false;
            this.IsError = false;
            this.IsDocked = false;
        }

        /// <summary>
        /// As with a failed dock, IsDocked keeps its previous value.
        /// </summary>
        public void OnUndockFailed(string data)
        {
            this.IsError = true;
            this.IsBusy = false;
        }

        /// <summary>
        /// loadport clamp a cassette for transfer wafer
        /// </summary>
        public void Clamp(bool isUnloadClamp)
        {
            // The isUnloadClamp flag is passed along with the command. OnClamped uses its own bool
            // argument to choose which FA event to raise.
            if (this.IsBusy)
            {
                EV.PostInfoLog(Module.ToString(), string.Format("{0} is busy can not clamp", Module));
                return;
            }
            if (this.IsError)
            {
                EV.PostInfoLog(Module.ToString(), string.Format("{0} is error can not clamp", Module));
                return;
            }
            this.IsBusy = true;
            _controller.SendEfemBackroundCommand(EfemEntity.MSG.Clamp, Module, isUnloadClamp);
        }

        /// <summary>
        /// Completion handler for Clamp. It always sets IsClamped, then picks the FA event from the
        /// flag.
        /// </summary>
        public void OnClamped(bool isUnloadClamp)
        {
            this.IsBusy = false;
            this.IsError = false;
            this.IsClamped = true;

            // A clamp done as part of an unload raises CARRIER_UNLOADED through UnloadComplete. A
            // normal clamp raises PortClamped instead.
            if (isUnloadClamp)
            {
                this._faCallback.UnloadComplete(this);
            }
            else
            {
                this._faCallback.Clamped(this);
            }
        }

        /// <summary>
        /// Leaves IsClamped as it was.
        /// </summary>
        public void OnClampFailed(string data)
        {
            this.IsError = true;
            this.IsBusy = false;
        }
        /// <summary>
        /// loadport unclamp a cassette when transfer completed
        /// </summary>
        public void Unclamp()
        {
            if (this.IsBusy)
            {
                EV.PostInfoLog(Module.ToString(), string.Format("{0} is busy can not unclamp", Module));
                return;
            }
            if (this.IsError)
            {
                EV.PostInfoLog(Module.ToString(), string.Format("{0} is error can not unclamp", Module));
                return;
            }
            this.IsBusy = true;
            _controller.SendEfemBackroundCommand(EfemEntity.MSG.Unclamp, Module);
        }

        public void OnUnclamped()
        {
            // Clears IsClamped and raises PortUnclamped with the current carrier and port IDs.
            this.IsBusy = false;
            this.IsError = false;
            this.IsClamped = false;
            this._faCallback.Unclamped(this);
        }

        public void OnUnclampFailed(string data)
        {
        }

        /// <summary>
        /// loadport start to mapping
        /// </summary>
        public void Map()
        {
            // Sends with no busy or error check and without setting IsBusy. Slot data is turned
            // into wafer records in HandleEvent's MapCarrier and MOTNTYP case.
            _controller.SendEfemBackroundCommand(EfemEntity.MSG.Map, Module);
        }
        /// <summary>
        /// Reads the carrier id.
        /// </summary>
        public void ReadCarrierID()
        {
            // Guarded like the motion requests. OnCarrierIDRead or OnCarrierIDReadFailed releases
            // IsBusy.
            if (this.IsBusy)
            {
                EV.PostInfoLog(Module.ToString(), string.Format("{0} is busy can not read carrier ID", Module));
                return;
            }
            if (this.IsError)
            {
                EV.PostInfoLog(Module.ToString(), string.Format("{0} is error can not read carrier ID", Module));
                return;
            }
            this.IsBusy = true;
            _controller.SendEfemBackroundCommand(EfemEntity.MSG.ReadCarrierId, Module);
        }

        /// <summary>
        /// Parses the reader reply into CarrierId and LotId, keeps the raw reply as SmartTag,
        /// updates the carrier record and raises CARRIER_ID_READ.
        /// </summary>
        public void OnCarrierIDRead(string data)
        {
            this.IsBusy = false;
            this.IsError = false;

            // Splits on spaces, tabs and line breaks and drops empty pieces, so runs of separators
            // do not produce empty words.
            var allWords = data.Split(new string[] { " ", "\t", "\r", "\n" },
                StringSplitOptions.RemoveEmptyEntries);
            // Cleared first so the fallback below can tell whether any CST: word was found.
            this.CarrierId = "";
            foreach (var w in allWords)
            {
                // The length check skips a bare "CST:" with nothing after it. If several CST:
                // words appear, the last one wins. Example: "CST:A12 LOT:L7" gives CarrierId "A12"
                // and LotId "L7".
                if (w.StartsWith("CST:") && w.Length > 4)
                {
                    this.CarrierId = w.Substring(4).Trim();
                }

                // LotId is only overwritten when a LOT: word is present. Otherwise it keeps the
                // value from an earlier read.
                if (w.StartsWith("LOT:") && w.Length > 4)
                {
                    this.LotId = w.Substring(4).Trim();
                }
            }

            // With no usable CST: word, the whole raw reply becomes the carrier ID. Example: "A12"
            // with no prefix gives CarrierId "A12".
            if (string.IsNullOrEmpty(CarrierId))
            {
                this.CarrierId = data;
            }
            // SmartTag always holds the unparsed reply, which IDRead includes in the
            // CARRIER_ID_READ payload.
            this.SmartTag = data;
            // The carrier record gets the parsed carrier ID.
            Singleton<CarrierManager>.Instance.UpdateCarrierId(Module.ToString(), CarrierId);
            // Raised after CarrierManager is updated, so the event carries the same CarrierId that
            // was stored in the carrier record.
            this._faCallback.IDRead(this);
        }

        public void OnCarrierIDReadFailed(string data)
        {
            // CarrierId is not cleared on failure. It keeps whatever an earlier read or write
            // stored.
            this.IsError = true;
            this.IsBusy = false;
            this._faCallback.ReadIDFailed(this);
        }

        /// <summary>
        /// Writes the carrier id.
        /// </summary>
        /// <param name="id">The identifier.</param>
        public void WriteCarrierID(string id)
        {
            if (this.IsBusy)
            {
                EV.PostInfoLog(Module.ToString(), string.Format("{0} is busy can not write carrier ID", Module));
                return;
            }
            if (this.IsError)
            {
                EV.PostInfoLog(Module.ToString(), string.Format("{0} is error can not write carrier ID", Module));
                return;
            }

            // The requested id goes out with the command, but CarrierId is only updated from the
            // reply in OnCarrierIDWrite.
            this.IsBusy = true;
            _controller.SendEfemBackroundCommand(EfemEntity.MSG.WriteCarrierID, Module, id);
        }

        /// <summary>
        /// Same CST: parsing and raw-reply fallback as OnCarrierIDRead. The carrier ID is not
        /// trimmed, LOT: words are not read, and CarrierManager is not updated.
        /// </summary>
        public void OnCarrierIDWrite(string data)
        {
            this.IsBusy = false;
            this.IsError = false;

            var allWords = data.Split(new string[] { " ", "\t", "\r", "\n" },
                StringSplitOptions.RemoveEmptyEntries);
            this.CarrierId = "";
            foreach (var w in allWords)
            {
                if (w.StartsWith("CST:") && w.Length > 4)
                {
                    this.CarrierId = w.Substring(4);
                }
            }
            if (string.IsNullOrEmpty(CarrierId))
            {
                this.CarrierId = data;
            }
            this.SmartTag = data;
            this._faCallback.IDWrite(this);
        }
        public void OnCarrierIDWriteFailed(string data)
        {
            this.IsError = true;
            this.IsBusy = false;
            this._faCallback.WriteIDFailed(this);
        }

        /// <summary>
        /// Reads the tag data.
        /// </summary>
        public void ReadTagData()
        {
            // Guarded like ReadCarrierID, with its own log text.
            if (this.IsBusy)
            {
                EV.PostInfoLog(Module.ToString(), string.Format("{0} is busy can not read tag data", Module));
                return;
            }
            if (this.IsError)
            {
                EV.PostInfoLog(Module.ToString(), string.Format("{0} is error can not read tag data", Module));
                return;
            }

            this.IsBusy = true;
            _controller.SendEfemBackroundCommand(EfemEntity.MSG.ReadTagData, Module);
        }

        /// <summary>
        /// Called when [tag data read].
        /// </summary>
        /// <param name="data">The data.</param>
        public void OnTagDataRead(string data)
        {
            // Parses CST: and LOT: like OnCarrierIDRead but does not trim the carrier ID or update
            // CarrierManager. The FA call goes to TagDataRead, not IDRead.
            this.IsBusy = false;
            this.IsError = false;

            var allWords = data.Split(new string[] { " ", "\t", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            this.CarrierId = "";
            foreach (var w in allWords)
            {
                if (w.StartsWith("CST:") && w.Length > 4)
                {
                    this.CarrierId = w.Substring(4);
                }
                if (w.StartsWith("LOT:") && w.Length > 4)
                {
                    this.LotId = w.Substring(4).Trim();
                }
            }
            if (string.IsNullOrEmpty(CarrierId))
            {
                this.CarrierId = data;
            }
            this.SmartTag = data;
            this._faCallback.TagDataRead(this);
        }

        /// <summary>
        /// Called when [tag data read failed].
        /// </summary>
        /// <param name="data">The data.</param>
        public void OnTagDataReadFailed(string data)
        {
            // Leaves CarrierId, LotId and SmartTag unchanged.
            this.IsError = true;
            this.IsBusy = false;
            this._faCallback.ReadTagDataFailed(this);
        }
        /// <summary>
        /// Writes the tag data.
        /// </summary>
        /// <param name="tagData">The tag data.</param>
        public void WriteTagData(string tagData)
        {
            if (this.IsBusy)
            {
                EV.PostInfoLog(Module.ToString(), string.Format("{0} is busy can not write tag data", Module));
                return;
            }
            if (this.IsError)
            {
                EV.PostInfoLog(Module.ToString(), string.Format("{0} is error can not write tag data", Module));
                return;
            }

            // The tag data is sent as the command argument. OnTagDataWrite later rebuilds
            // CarrierId and SmartTag from the reply.
            this.IsBusy = true;
            _controller.SendEfemBackroundCommand(EfemEntity.MSG.WriteTagData, Module, tagData);
        }

        /// <summary>
        /// Called when [tag data write].
        /// </summary>
        /// <param name="data">The data.</param>
        public void OnTagDataWrite(string data)
        {
            // Same parsing as OnCarrierIDWrite: only CST: words are read, and with none the whole
            // reply becomes CarrierId.
            this.IsBusy = false;
            this.IsError = false;

            var allWords = data.Split(new string[] { " ", "\t", "\r", "\n" },
                StringSplitOptions.RemoveEmptyEntries);
            this.CarrierId = "";
            foreach (var w in allWords)
            {
                if (w.StartsWith("CST:") && w.Length > 4)
                {
                    this.CarrierId = w.Substring(4);
                }
            }
            if (string.IsNullOrEmpty(CarrierId))
            {
                this.CarrierId = data;
            }
            this.SmartTag = data;
            this._faCallback.TagDataWrite(this);
        }

        /// <summary>
        /// Called when [tag data write failed].
        /// </summary>
        /// <param name="data">The data.</param>
        public void OnTagDataWriteFailed(string data)
        {
            this.IsError = true;
            this.IsBusy = false;
            this._faCallback.WriteTagDataFailed(this);
        }

        /// <summary>
        /// Sets the online.
        /// </summary>
        /// <param name="online">if set to <c>true</c> [online].</param>
        public void SetOnline(bool online)
        {
            // Only records the flag; no command is sent and no event is raised.
            this.OnlineFlag = online ? OnlineFlag.Online : OnlineFlag.Offline;
        }

        /// <summary>
        /// Handles the two EFEM report groups this port uses: slot maps, which create wafer
        /// records, and load-port status words, which set size, presence and protrusion. Other
        /// command types fall through the switch and change nothing.
        /// </summary>
        public void HandleEvent(EfemEventArgs eArg)
        {
            switch (eArg.CommandType)
            {
                case Venus_Core.EfemOperation.MapCarrier:
                case Venus_Core.EfemOperation.MOTNTYP:

                    // The first data item holds one character per slot, starting at slot 0.
                    string mapData = eArg.DataList[0];

                    bool isMappingOk = true;
                    // Every character must be a decimal digit. int.Parse throws a FormatException
                    // on anything else, and mapping stops at that slot.
                    for (byte i = 0; i < mapData.Length; i++)
                    {
                        // Example: digit 0 or 1 is cast straight to WaferStatus, digits 2 to 6 all
                        // become WaferStatus.Double, and digits 7 to 9 are clamped to 7 before the
                        // cast.
                        int value = int.Parse(mapData.Substring(i, 1));
                        if (value >= 7)
                            value = 7;
                        else
                        if (value >= 2)
                            value = (int)WaferStatus.Double;

                        WaferStatus mapVal = (WaferStatus)value;

                        // The port's current WaferSize is applied to every slot, including empty
                        // ones, before any wafer is created.
                        Singleton<WaferManager>.Instance.UpdateWaferSize(Module, i, WaferSize);

                        // Only non-empty slots get a wafer record. Any status other than Normal
                        // marks the whole map as failed, although the wafer is still created.
                        if (mapVal != WaferStatus.Empty)
                        {
                            Singleton<WaferManager>.Instance.CreateWafer(Module, i, mapVal);
                            if (mapVal != WaferStatus.Normal)
                            {
                                isMappingOk = false;
                            }
                        }
                    }

                    // SLOT_MAP_AVAILABLE is raised only when all occupied slots are Normal. Its
                    // payload reads SlotMap, which is rebuilt from the wafers just created.
                    if (isMappingOk)
                    {
                        _faCallback.CarrierSlotMapComplete(this);
                    }
                    else
                    {
                        _faCallback.CarrierSlotMapFailed(this);
                    }
                    // Set on both outcomes, so IsMapped means "a map was received", not "the map
                    // was good".
                    this.IsMapped = true;
                    break;
                case Venus_Core.EfemOperation.ReadLoadportStatus:
                case Venus_Core.EfemOperation.SYSSTATUS:
                    {
                        // The first data item names the module the status belongs to.
                        ModuleName moduleName = eArg.DataList[0].ToModule();
                        
                        // Exits HandleEvent without changing anything when the reported module is
                        // not a load port.
                        if (!moduleName.IsLoadPort()) return;

                        // The two status words arrive as hex text. Example: "241" parses to 0x241,
                        // so bits 0, 6 and 9 are set.
                        int status1 = Convert.ToInt32(eArg.DataList[1], 16);
                        int status2 = Convert.ToInt32(eArg.DataList[2], 16);
                        // BitArray built from an int puts the least significant bit at index 0, so
                        // Get(n) tests bit n of the parsed value.
                        var bits1 = new System.Collections.BitArray(new int[] { status1 });
                        var bits2 = new System.Collections.BitArray(new int[] { status2 });

                        // The first clear bit among 6, 7 and 8 picks the size. Example: 0x241 has
                        // bit 6 set and bit 7 clear, giving WAFER_SIZE_200; with all three set the
                        // size is WAFER_SIZE_NULL.
                        this.WaferSize = !bits1.Get(6) ? WaferSize.WAFER_SIZE_150 :
                            !bits1.Get(7) ? WaferSize.WAFER_SIZE_200 :
                            !bits1.Get(8) ? WaferSize.WAFER_SIZE_300 : WaferSize.WAFER_SIZE_NULL;/*error*/

                        bool carrierPresenceSensor00, carrierPlacementSensor01 ;
                        // Presence needs bit 0 set and bit 1 clear. Example: 0x241 gives present
                        // and placed, while 0x243 gives not placed.
                        carrierPresenceSensor00 = bits1.Get(0);
                        carrierPlacementSensor01 = !bits1.Get(1);

                        bool res;
                        // Acts only on a change of HasCassette, so repeated status reports with
                        // the same presence do not recreate carriers or re-raise events.
                        if (HasCassette)
                        {
                            // from on to off
                            res = carrierPresenceSensor00 && carrierPlacementSensor01;
                            if (!res)
                            {
                                
                                HasCassette = false;

                                // Removing the carrier drops the mapped flag, the carrier record
                                // and the wafer records for the 25 slots starting at slot 0.
                                IsMapped = false;
                                Singleton<CarrierManager>.Instance.DeleteCarrier(Module.ToString());
                                Singleton<WaferManager>.Instance.DeleteWafer(Module, 0, 25);

                                // CARRIER_REMOVED is raised before CarrierId is cleared, so the
                                // event still carries the departing carrier's ID.
                                _faCallback.CarrierRemoved(this);

                                JobDone = false;
                                _waferThicknessType = "";
                                // Cleared only on removal; arrival below leaves CarrierId
                                // untouched until an ID read sets it.
                                CarrierId = "";
                            }
                        }
                        else
                        {
                            // from off to on
                            res = carrierPresenceSensor00 && carrierPlacementSensor01;
                            if (res)
                            {
                                // An arrival creates the carrier record and raises
                                // CARRIER_ARRIVED, and only this event's payload has no CarrierID.
                                HasCassette = true;

                                Singleton<CarrierManager>.Instance.CreateCarrier(Module.ToString());
                                _faCallback.CarrierArrived(this);

                                // Job state and thickness choice are reset so nothing carries over
                                // from the previous carrier.
                                JobDone = false;
                                _waferThicknessType = "";
                            }
                        }

                        // Protrusion is reported when bit 9 is clear. Example: 0x241 has bit 9
                        // set, so Protrusion is false. It is updated on every status report, not
                        // just on presence changes.
                        this.Protrusion = !bits1.Get(9);
                        bool lpStatus = this.Protrusion;
                        break;
                    }
            }
        }

        /// <summary>
        /// Loadport FA call back
        /// </summary>
        private sealed class LoadPortFACallback
        {
            /// <summary>
            /// Event names registered with EV by the constructor and passed to EV.Notify by the
            /// methods below.
            /// </summary>
            private string CARRIER_ARRIVED = "CARRIER_ARRIVED";
            private string CARRIER_REMOVED = "CARRIER_REMOVED";
            private string SLOT_MAP_AVAILABLE = "SLOT_MAP_AVAILABLE";
            private string SLOT_MAP_FAILED = "SLOT_MAP_FAILED";
            private const string CARRIER_LOADED = "CARRIER_LOADED";
            private const string PortLoadFailed = "PortLoadFailed";
            private const string CARRIER_UNLOADED = "CARRIER_UNLOADED";
            private const string PortUnloadFailed = "PortUnloadFailed";
            private const string PortClamped = "PortClamped";
            private const string PortUnclamped = "PortUnclamped";
            private const string CARRIER_ID_READ = "CARRIER_ID_READ";
            private const string PortReadIDFailed = "PortReadIDFailed";
            private const string PortIDWrite = "PortIDWrite";
            private const string PortWriteIDFailed = "PortWriteIDFailed";

            private const string PortTagDataRead = "PortTagDataRead";
            private const string PortReadTagDataFailed = "PortReadTagDataFailed";
            private const string PortTagDataWrite = "PortTagDataWrite";
            private const string PortWriteTagDataFailed = "PortWriteTagDataFailed";

            /// <summary>
            /// Initializes a new instance of the <see cref="LoadPortFACallback" /> class.
            /// </summary>
            public LoadPortFACallback()
            {
                // Registration happens once for each LoadPortFACallback, and each Loadport creates
                // one.
                EV.Subscribe(new EventItem("Event", CARRIER_ARRIVED, "Carrier Arrived"));
                EV.Subscribe(new EventItem("Event", CARRIER_REMOVED, "Carrier Removed"));
                EV.Subscribe(new EventItem("Event", SLOT_MAP_AVAILABLE, "Slot map available"));
                EV.Subscribe(new EventItem("Event", SLOT_MAP_FAILED, "Slot map failed"));
                EV.Subscribe(new EventItem("Event", CARRIER_LOADED, "Carrier Loaded"));
                EV.Subscribe(new EventItem("Event", PortLoadFailed, PortLoadFailed));
                EV.Subscribe(new EventItem("Event", CARRIER_UNLOADED, "Carrier Unloaded"));
                EV.Subscribe(new EventItem("Event", PortUnloadFailed, PortUnloadFailed));
                EV.Subscribe(new EventItem("Event", PortClamped, "Port Clamped"));
                EV.Subscribe(new EventItem("Event", PortUnclamped, PortUnclamped));
                EV.Subscribe(new EventItem("Event", CARRIER_ID_READ, "Carrier Id Read"));
                EV.Subscribe(new EventItem("Event", PortReadIDFailed, PortReadIDFailed));
                EV.Subscribe(new EventItem("Event", PortIDWrite, PortIDWrite));
                EV.Subscribe(new EventItem("Event", PortWriteIDFailed, PortWriteIDFailed));

                EV.Subscribe(new EventItem("Event", PortTagDataRead, PortTagDataRead));
                EV.Subscribe(new EventItem("Event", PortReadTagDataFailed, PortReadTagDataFailed));
                EV.Subscribe(new EventItem("Event", PortTagDataWrite, PortTagDataWrite));
                EV.Subscribe(new EventItem("Event", PortWriteTagDataFailed, PortWriteTagDataFailed));
            }

            #region

            /// <summary>
            /// Carriers the arrive.
            /// </summary>
            /// <param name="lp">The lp.</param>
            public void CarrierArrived(Loadport lp)
            {
                // The payload carries only the port number, since no carrier ID has been read for
                // a newly arrived carrier.
                var data = new SerializableDictionary<string, string>();
                data["PortID"] = lp.PortId;
                EV.Notify(CARRIER_ARRIVED, data);
            }

            /// <summary>
            /// Carries the removed.
            /// </summary>
            /// <param name="lp">The lp.</param>
            public void CarrierRemoved(Loadport lp)
            {
                var data = new SerializableDictionary<string, string>();
                data["PortID"] = lp.PortId;
                // The null coalescing gives an empty string instead of null when no ID was ever
                // read.
                data["CarrierID"] = lp.CarrierId ?? "";
                EV.Notify(CARRIER_REMOVED, data);
            }

            /// <summary>
            /// Carriers the slot map complete.
            /// </summary>
            /// <param name="lp">The lp.</param>
            public void CarrierSlotMapComplete(Loadport lp)
            {
                var data = new SerializableDictionary<string, string>();
                // Reading SlotMap here rebuilds the map text from WaferManager at the moment of
                // the event.
                data["SlotMap"] = lp.SlotMap;
                data["PortID"] = lp.PortId;
                data["CarrierID"] = lp.CarrierId ?? "";
                EV.Notify(SLOT_MAP_AVAILABLE, data);
            }

            /// <summary>
            /// Carriers the slot map failed.
            /// </summary>
            /// <param name="lp">The lp.</param>
            public void CarrierSlotMapFailed(Loadport lp)
            {
            }

            /// <summary>
            /// Called when [load complete].
            /// </summary>
            /// <param name="lp">The lp.</param>
            public void LoadComplete(Loadport lp)
            {
                // Sends the carrier ID, or "" if none is known, with the port number. The module
                // local is not part of the payload.
                var module = lp.Module;
                var data = new SerializableDictionary<string, string>
                {
                    ["CarrierID"] = lp.CarrierId ?? "",
                    ["PortID"] = lp.PortId.ToString()
                };
                EV.Notify(CARRIER_LOADED, data);
            }

            /// <summary>
            /// Loads failed.
            /// </summary>
            /// <param name="lp">The lp.</param>
            public void LoadFailed(Loadport lp)
            {
            }

            /// <summary>
            /// Unloads complete.
            /// </summary>
            /// <param name="lp">The lp.</param>
            public void UnloadComplete(Loadport lp)
            {
                // Used both by OnUnloaded and by OnClamped for an unload clamp, so both paths
                // raise the same CARRIER_UNLOADED event.
                var module = lp.Module;
                var data = new SerializableDictionary<string, string>
                {
                    ["CarrierID"] = lp.CarrierId ?? "",
                    ["PortID"] = lp.PortId.ToString()
                };
                EV.Notify(CARRIER_UNLOADED, data);
            }

            /// <summary>
            /// Unloads failed.
            /// </summary>
            /// <param name="lp">The lp.</param>
            public void UnloadFailed(Loadport lp)
            {
            }

            /// <summary>
            /// Clampeds the specified lp.
            /// </summary>
            /// <param name="lp">The lp.</param>
            public void Clamped(Loadport lp)
            {
                // Raised only by OnClamped for a clamp that is not part of an unload.
                var module = lp.Module;
                var data = new SerializableDictionary<string, string>
                {
                    ["CarrierID"] = lp.CarrierId ?? "",
                    ["PortID"] = lp.PortId.ToString()
                };
                EV.Notify(PortClamped, data);
            }

            /// <summary>
            /// Unclampeds the specified lp.
            /// </summary>
            /// <param name="lp">The lp.</param>
            public void Unclamped(Loadport lp)
            {
                // Raised from OnUnclamped after IsClamped has been cleared.
                var module = lp.Module;
                var data = new SerializableDictionary<string, string>
                {
                    ["CarrierID"] = lp.CarrierId ?? "",
                    ["PortID"] = lp.PortId.ToString()
                };
                EV.Notify(PortUnclamped, data);
            }

            /// <summary>
            /// Ids the read.
            /// </summary>
            /// <param name="lp">The lp.</param>
            public void IDRead(Loadport lp)
            {
                // The only payload that includes SmartTag, the raw reader reply stored by
                // OnCarrierIDRead.
                var data = new SerializableDictionary<string, string>
                {
                    ["CarrierID"] = lp.CarrierId ?? "",
                    ["PortID"] = lp.PortId.ToString(),
                    ["SmartTag"] = lp.SmartTag
                };
                EV.Notify(CARRIER_ID_READ, data);
            }

            /// <summary>
            /// Reads the identifier failed.
            /// </summary>
            /// <param name="lp">The lp.</param>
            public void ReadIDFailed(Loadport lp)
            {
            }

            /// <summary>
            /// Ids the write.
            /// </summary>
            /// <param name="lp">The lp.</param>
            public void IDWrite(Loadport lp)
            {
            }

            /// <summary>
            /// Writes the identifier failed.
            /// </summary>
            /// <param name="lp">The lp.</param>
            public void WriteIDFailed(Loadport lp)
            {
            }

            /// <summary>
            /// Tags the data read.
            /// </summary>
            /// <param name="lp">The lp.</param>
            public void TagDataRead(Loadport lp)
            {
            }

            /// <summary>
            /// Reads the tag data failed.
            /// </summary>
            /// <param name="lp">The lp.</param>
            public void ReadTagDataFailed(Loadport lp)
            {
            }

            /// <summary>
            /// Tags the data write.
            /// </summary>
            /// <param name="lp">The lp.</param>
            public void TagDataWrite(Loadport lp)
            {
            }

            /// <summary>
            /// Writes the tag data failed.
            /// </summary>
            /// <param name="lp">The lp.</param>
            public void WriteTagDataFailed(Loadport lp)
            {
            }

            #endregion
        }
    }
}
