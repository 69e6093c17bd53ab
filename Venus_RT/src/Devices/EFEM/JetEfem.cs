/*
 * Drives an EFEM controller over a text socket. Each command method checks readiness, builds an
 * EfemMessage, marks the unit Run and writes the message; replies arrive later on the socket
 * callback. OnReceiveMessage splits incoming frames, acknowledges INF completions and routes them
 * to OnCommandUpdated, sends EVT messages to OnEventUpdated, and treats CAN, ABS and NAK as
 * faults. Completion handling compares each reply with _currentMsg, or with _backroundMsg saved
 * when Home, HomeAll or Halt interrupt a running command, then returns the unit to Idle and
 * notifies the matching load port. Display motion is queued to a background consumer, and the
 * Status getter acts as a 30-second busy watchdog.
 */
using Torrozo.Core.Common;
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using Torrozo.Sorter.Common;
using MECF.Framework.Common.CommonData;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.SubstrateTrackings;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robot;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Venus_Core;
using Venus_RT.Devices.YASKAWA;
using Venus_RT.Modules;
using static Venus_RT.Devices.YASKAWA.Constant;
using AsyncSocket = MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robot.AsyncSocket;

namespace Venus_RT.Devices.EFEM
{
    /// <summary>
    /// One controller object owns the socket, the three load port objects and the signal tower, so
    /// every command and every reply passes through this class and shares the same _status and
    /// _currentMsg.
    /// </summary>
    class JetEfem : EfemBase
    {
        /// <summary>
        /// Command methods set this to Run before writing. OnCommandUpdated sets it back to Idle,
        /// socket or protocol errors set it to Fault, and the Status getter may set it to Error.
        /// </summary>
        private RState _status;
        /// <summary>
        /// Only the WFCHK completion in OnCommandUpdated sets this to true, and nothing in this
        /// class resets it, so it reflects the first successful wafer check rather than a homing
        /// reply.
        /// </summary>
        private bool _IsHomed;
        /// <summary>
        /// Cleared by CheckWaferPresence and filled from the first data item of the WFCHK reply, so
        /// it is empty while a check is still pending.
        /// </summary>
        private string _waferPresence;
        /// <summary>
        /// Remembered by Clamp so that the later CLAMP completion can pass it to the load port,
        /// because the reply itself does not carry it.
        /// </summary>
        private bool _bIsUnloadClamp;
        /// <summary>
        /// Written only by the background consumer started in the constructor, which lets readers
        /// of TMRobotMoveInfo see animation state lag behind the queued actions.
        /// </summary>
        private RobotMoveInfo _robotMoveInfo = new RobotMoveInfo();
        /// <summary>
        /// Index 0 to 2 are LoadPort1 to LoadPort3; reply handlers compute the index as Port -
        /// LoadPort1, so a reply for a non-load-port module would fall outside the array.
        /// </summary>
        private readonly Loadport[] _LPMs = new Loadport[3];
        private readonly AsyncSocket _socket;
        private readonly SignalTower _signalT = new SignalTower();
        /// <summary>
        /// The last command written. Replies are matched against its Operation, and GP, GAC and
        /// HOMING completions read its Parameters or Port rather than the reply's.
        /// </summary>
        private EfemMessage _currentMsg;
        /// <summary>
        /// Holds the command that was running when Home, HomeAll or Halt replaced _currentMsg, so
        /// the interrupted command's late completion is still accepted instead of being logged as
        /// unexpected.
        /// </summary>
        private EfemMessage _backroundMsg;
        private EfemMessage _revMsg;
        /// <summary>
        /// Rising-edge trigger on "status is Run"; together with _busyWatch it times how long a
        /// command has been running.
        /// </summary>
        private R_TRIG _busyTrig = new R_TRIG();
        private Stopwatch _busyWatch = new Stopwatch();
        private bool _LiftIsUp;
        private bool _LiftIsDown;
        /// <summary>
        /// Producer side is SetRobotMovingInfo; the single consumer task in the constructor drains
        /// it for the lifetime of the process.
        /// </summary>
        private BlockingCollection<RobotAnimationData> blockingCollection = new BlockingCollection<RobotAnimationData>();
        /// <summary>
        /// Connects the socket first and then attaches the receive and error handlers, so anything
        /// raised during Connect itself reaches neither handler.
        /// </summary>
        public JetEfem()
        {
            // The second argument is the frame terminator; OnReceiveMessage splits on the same
            // carriage return, and SendBack appends it by hand.
            _socket = new AsyncSocket("", "\r");
            _socket.Connect(SC.GetStringValue("EFEM.IPAddress"));
            _socket.OnDataChanged += OnReceiveMessage;
            _socket.OnErrorHappened += OnErrorHappen;

            _status = RState.Init;
            _IsHomed = false;
            _busyTrig.RST = true;
            // Each load port gets this object as its controller, so their commands come back
            // through the methods below.
            _LPMs[0] = new Loadport(ModuleName.LoadPort1, this);
            _LPMs[1] = new Loadport(ModuleName.LoadPort2, this);
            _LPMs[2] = new Loadport(ModuleName.LoadPort3, this);

            CarrierManager.Instance.SubscribeLocation(ModuleName.LoadPort1.ToString(), 1);
            CarrierManager.Instance.SubscribeLocation(ModuleName.LoadPort2.ToString(), 1);
            CarrierManager.Instance.SubscribeLocation(ModuleName.LoadPort3.ToString(), 1);

            // Wafer slots are registered only for modules reported as installed, while the robot's
            // two slots and the buffer's one slot are always registered.
            Action<ModuleName, int> OperatingSlots = (module, waferCount) => { if (module.IsInstalled()) WaferManager.Instance.SubscribeLocation(module, waferCount); };
            WaferManager.Instance.SubscribeLocation(ModuleName.EfemRobot, 2);
            WaferManager.Instance.SubscribeLocation(ModuleName.RB1Buffer, 1);
            OperatingSlots(ModuleName.LLA, 1);
            OperatingSlots(ModuleName.LLB, 1);
            OperatingSlots(ModuleName.LLC, 1);
            // All three load ports use the same configured slot count.
            OperatingSlots(ModuleName.LoadPort1, SC.GetValue<int>("EFEM.LoadPort.SlotNumber"));
            OperatingSlots(ModuleName.LoadPort2, SC.GetValue<int>("EFEM.LoadPort.SlotNumber"));
            OperatingSlots(ModuleName.LoadPort3, SC.GetValue<int>("EFEM.LoadPort.SlotNumber"));

            // Runs forever on a pool thread: GetConsumingEnumerable blocks while the queue is
            // empty and never completes because nothing calls CompleteAdding.
            Task.Run(() => 
            {
                foreach (var item in blockingCollection.GetConsumingEnumerable())
                {
                    _robotMoveInfo.Action = item.Action;
                    // Blade1 maps to Arm1, Blade2 to Arm2, and any other hand falls through to
                    // Arm3.
                    _robotMoveInfo.ArmTarget = item.Hand == Hand.Blade1 ? RobotArm.Arm1 : item.Hand == Hand.Blade2 ? RobotArm.Arm2 : RobotArm.Arm3;
                    // Builds "<arm>.<target>", for example Hand.Blade1 with target LLA gives
                    // "Arm1.LLA".
                    _robotMoveInfo.BladeTarget = string.Format("{0}.{1}", _robotMoveInfo.ArmTarget, item.Target);
                    // Holds each animation step for one second, so several quickly queued actions
                    // are shown one per second, in order, after the real motion may have finished.
                    System.Threading.Thread.Sleep(1000);
                }
            });
        }

        /// <summary>
        /// Reading this property is what drives the busy timeout; if nobody reads Status, a stuck
        /// Run never turns into Error.
        /// </summary>
        public override RState Status
        {
            get 
            {
                // Feeds the trigger each read; Q is set only on the read where Run first appears,
                // which restarts the stopwatch for this command.
                _busyTrig.CLK = _status == RState.Run;
                if (_busyTrig.Q)
                {
                    _busyWatch.Restart();
                }
                else if (_busyTrig.M && _busyWatch.ElapsedMilliseconds > 30 *1000)
                {
                    _busyWatch.Stop();
                    _status = RState.Error;
                }
                return this._status;
            }
        }

        public override bool IsHomed
        {
            get
            {
                return _IsHomed;
            }
        }

        public override RobotMoveInfo TMRobotMoveInfo => _robotMoveInfo;

        /// <summary>
        /// The index is the enum's numeric value minus one, while the reply handlers below use mod
        /// - LoadPort1.
        /// </summary>
        public override ILoadport this[ModuleName mod]
        {
            get
            {
                // Non-load-port modules are rejected with an exception rather than an out-of-range
                // index.
                if (!mod.IsLoadPort())
                    throw new ApplicationException(string.Format("{0} is NOT Loadport", mod));

                return _LPMs[(int)mod - 1];
            }
        }
        public override bool LiftIsUp
        {
            get
            {
                return _LiftIsUp;
            }
        }
        public override bool LiftIsDown
        {
            get
            {
                return _LiftIsDown;
            }
        }
        public override void Monitor()
        {

        }

        public override void Terminate()
        {

        }

        /// <summary>
        /// Only forces Idle locally; no message is sent to the controller, so a command still
        /// running there can complete afterwards.
        /// </summary>
        public override void Reset()
        {
            _status = RState.Idle;
        }
        public override void SetOnline(bool online)
        {

        }

        public override void SetOnline(ModuleName mod, bool online)
        {

        }

        /// <summary>
        /// Marks the whole EFEM Run whatever module is passed, which also starts the busy watchdog
        /// on the next Status read.
        /// </summary>
        public override void SetBusy(ModuleName mod, bool online)
        {
            _status = RState.Run;
        }

        /// <summary>
        /// Unlike most commands this skips CheckEfemStatus, so homing can be issued while busy or
        /// faulted.
        /// </summary>
        public override bool HomeAll()
        {
            // Saving the running command lets OnCommandUpdated accept both the interrupted
            // command's completion and the homing completion.
            if (_status == RState.Run)
            {
                _backroundMsg = _currentMsg;
            }
            // Port System is what makes the HOMING completion call OnHomed on all three load
            // ports.
            _currentMsg = new EfemMessage()
            {
                Port = ModuleName.System,
                Operation = EfemOperation.HOMING,
                Head = EfemMessage.MsgHead.MOV,
                Parameters = new List<String>() { ModuleString[ModuleName.System] }
            };

            _status = RState.Run;
            string msg = _currentMsg.ToString();
            this.SetRobotMovingInfo(RobotAction.Home, Hand.Blade2, ModuleName.System);
            // Returns the socket write result only; the homing itself finishes when the INF reply
            // for HOMING arrives.
            return _socket.Write(msg);
        }

        /// <summary>
        /// Skips the readiness check like HomeAll. Port is set to the requested module, and the
        /// HOMING completion later homes only that load port when it is one.
        /// </summary>
        public override bool Home(ModuleName mod)
        {
            if (_status == RState.Run)
            {
                _backroundMsg = _currentMsg;
            }
            if (mod.IsLoadPort())
            {
                _currentMsg = new EfemMessage()
                {
                    Port = mod,
                    Operation = EfemOperation.HOMING,
                    Head = EfemMessage.MsgHead.MOV,
                    Parameters = new List<String>() { ModuleString[mod] }
                };

                _status = RState.Run;
                return _socket.Write(_currentMsg.ToString());
            }

            _currentMsg = new EfemMessage()
            {
                Port = mod,
                Operation = EfemOperation.HOMING,
                Head = EfemMessage.MsgHead.MOV,
                Parameters = new List<string>() { ModuleString[mod] }
            };
            _status = RState.Run;
            return _socket.Write(_currentMsg.ToString());
        }

        /// <summary>
        /// SONSR is sent with Port System whatever mod is, so its completion only returns the unit
        /// to Idle.
        /// </summary>
        public override bool OriginalSearch(ModuleName mod)
        {
            if (!this.CheckEfemStatus())
                return false;

            _currentMsg = new EfemMessage()
            {
                Port = ModuleName.System,
                Operation = EfemOperation.SONSR,
                Head = EfemMessage.MsgHead.MOV,
                Parameters = new List<String>() { ModuleString[mod] }
            };
            _status = RState.Run;
            return _socket.Write(_currentMsg.ToString());
        }

        /// <summary>
        /// The result is read later through GetWaferPresence once the WFCHK completion has arrived;
        /// until then it returns an empty string.
        /// </summary>
        public override bool CheckWaferPresence()
        {
            if (!this.CheckEfemStatus())
                return false;

            _currentMsg = new EfemMessage()
            {
                Port = ModuleName.System,
                Operation = EfemOperation.WFCHK,
                Head = EfemMessage.MsgHead.GET,
                Parameters = new List<String>() { "TRACK" }
            };
            _waferPresence = string.Empty;
            _status = RState.Run;
            return _socket.Write(_currentMsg.ToString());
        }

        public override string GetWaferPresence()
        {
            return _waferPresence;
        }

        /// <summary>
        /// Halt bypasses the readiness check so it can interrupt a running command; the interrupted
        /// command is kept in _backroundMsg so its own completion or the ABORT_ACTION completion
        /// are both accepted.
        /// </summary>
        public override bool Halt()
        {
            if (_status == RState.Run)
            {
                _backroundMsg = _currentMsg;
            }
            _currentMsg = new EfemMessage()
            {
                Port = ModuleName.System,
                Operation = EfemOperation.ABORT_ACTION,
                Head = EfemMessage.MsgHead.MOV
            };

            _status = RState.Run;
            return _socket.Write(_currentMsg.ToString());

        }

        /// <summary>
        /// No readiness check, since clearing errors must work while faulted; the ClearError
        /// completion sets Idle.
        /// </summary>
        public override bool ClearError()
        {
            _currentMsg = new EfemMessage()
            {
                Port = ModuleName.System,
                Operation = EfemOperation.ClearError,
                Head = EfemMessage.MsgHead.SET,
                Parameters = new List<string>() { "CLEAR" }
            };

            _status = RState.Run;
            return _socket.Write(_currentMsg.ToString());
        }

        /// <summary>
        /// Sends only a linear move to the GB extend position; no wafer is moved in tracking here,
        /// so callers record the transfer themselves.
        /// </summary>
        public override bool PickExtend(ModuleName chamber, int slot, Hand hand)
        {
            if (!this.CheckEfemStatus())
                return false;

            _currentMsg = new EfemMessage()
            {
                Operation = EfemOperation.LDMOV,
                Head = EfemMessage.MsgHead.MOV,
                Parameters = new List<string>() { chamber.ToHWString(), ExtendPos.GB.ToString(), ArmString[hand] }
            };
            // Queues the extend animation before the command is written, so the display shows
            // motion even if the write fails.
            this.SetRobotMovingInfo(RobotAction.R_Extend, hand, chamber);
            _status = RState.Run;
            return _socket.Write(_currentMsg.ToString());
        }

        /// <summary>
        /// Same LDMOV command as PickExtend but to the G4 position; PlaceExtend and PlaceRetract
        /// use PB and P4.
        /// </summary>
        public override bool PickRetract(ModuleName chamber, int slot, Hand hand)
        {
            if (!this.CheckEfemStatus())
                return false;

            _currentMsg = new EfemMessage()
            {
                Operation = EfemOperation.LDMOV,
                Head = EfemMessage.MsgHead.MOV,
                Parameters = new List<string>() { chamber.ToHWString(), ExtendPos.G4.ToString(), ArmString[hand] }
            };
            _status = RState.Run;
            this.SetRobotMovingInfo(RobotAction.R_Retract, hand, chamber);
            return _socket.Write(_currentMsg.ToString());
        }

        public override bool PlaceExtend(ModuleName chamber, int slot, Hand hand)
        {
            if (!this.CheckEfemStatus())
                return false;

            _currentMsg = new EfemMessage()
            {
                Operation = EfemOperation.LDMOV,
                Head = EfemMessage.MsgHead.MOV,
                Parameters = new List<string>() { chamber.ToHWString(), ExtendPos.PB.ToString(), ArmString[hand] }
            };
            _status = RState.Run;
            this.SetRobotMovingInfo(RobotAction.R_Extend, hand, chamber);
            return _socket.Write(_currentMsg.ToString());
        }

        public override bool PlaceRetract(ModuleName chamber, int slot, Hand hand)
        {
            if (!this.CheckEfemStatus())
                return false;

            _currentMsg = new EfemMessage()
            {
                Operation = EfemOperation.LDMOV,
                Head = EfemMessage.MsgHead.MOV,
                Parameters = new List<string>() { chamber.ToHWString(), ExtendPos.P4.ToString(), ArmString[hand] }
            };
            _status = RState.Run;
            this.SetRobotMovingInfo(RobotAction.R_Retract, hand, chamber);
            return _socket.Write(_currentMsg.ToString());
        }

        /// <summary>
        /// The station and slot are encoded by Position.ToHWString together with the arm name taken
        /// from ArmString.
        /// </summary>
        public override bool Pick(ModuleName station, int slot, Hand hand)
        {
            if (!this.CheckEfemStatus())
                return false;

            Position pos = new Position()
            {
                Module = station,
                Slot = (byte)slot
            };
            _currentMsg = new EfemMessage()
            {
                Operation = EfemOperation.PICK,
                Head = EfemMessage.MsgHead.MOV,
                Parameters = new List<string>() { pos.ToHWString(), ArmString[hand] }
            };

            _status = RState.Run;
            SetRobotMovingInfo(RobotAction.Pick, hand, station);
            return _socket.Write(_currentMsg.ToString());
        }

        public override bool Place(ModuleName station, int slot, Hand hand)
        {
            if (!this.CheckEfemStatus())
                return false;

            Position pos = new Position()
            {
                Module = station,
                Slot = (byte)slot
            };
            _currentMsg = new EfemMessage()
            {
                Operation = EfemOperation.PLACE,
                Head = EfemMessage.MsgHead.MOV,
                Parameters = new List<string>() { pos.ToHWString(), ArmString[hand] }
            };

            _status = RState.Run;
            SetRobotMovingInfo(RobotAction.Place, hand, station);
            return _socket.Write(_currentMsg.ToString());
        }

        /// <summary>
        /// Slot 0 and a 300 mm wafer size are always sent, whatever wafer is on the arm.
        /// </summary>
        public override bool Goto(ModuleName station, Hand hand)
        {
            if (!this.CheckEfemStatus())
                return false;

            Position pos = new Position()
            {
                Module = station,
                Slot = 0
            };
            _currentMsg = new EfemMessage()
            {
                Operation = EfemOperation.GO,
                Head = EfemMessage.MsgHead.MOV,
                Parameters = new List<string>() { pos.ToHWString(), ArmString[hand], WaferSize.SIZE300.ToString() }
            };

            _status = RState.Run;
            return _socket.Write(_currentMsg.ToString());
        }

        /// <summary>
        /// The ON or OFF text sent here is later copied into a grip-state property by the GAC
        /// completion, which reads it from _currentMsg, not from the reply.
        /// </summary>
        public override bool Grip(Hand blade, bool isGrip)
        {
            if (!this.CheckEfemStatus())
                return false;

            _currentMsg = new EfemMessage()
            {
                Operation = EfemOperation.GAC,
                Head = EfemMessage.MsgHead.SET,
                Parameters = new List<string>() { isGrip ? "ON" : "OFF", ArmString[blade] }
            };
            _status = RState.Run;
            return _socket.Write(_currentMsg.ToString());
        }

        /// <summary>
        /// Completion sets Idle only; mapping results are not parsed here.
        /// </summary>
        public override bool Map(ModuleName mod)
        {
            if (!this.CheckEfemStatus())
                return false;

            _currentMsg = new EfemMessage()
            {
                Operation = EfemOperation.MAPPING,
                Head = EfemMessage.MsgHead.MOV,
                Parameters = new List<string>() { ModuleString[mod] }
            };

            _status = RState.Run;
            return _socket.Write(_currentMsg.ToString());
        }

        /// <summary>
        /// The "UP" text in Parameters[1] is what the GP completion reads to set LiftIsUp, so the
        /// two values must stay as written.
        /// </summary>
        public override bool SetPinUp(ModuleName mod)
        {
            if (!this.CheckEfemStatus())
                return false;

            _currentMsg = new EfemMessage()
            {
                Operation = EfemOperation.GP,
                Head = EfemMessage.MsgHead.MOV,
                Parameters = new List<string>() { ModuleString[mod] ,"UP"}
            };

            _status = RState.Run;
            return _socket.Write(_currentMsg.ToString());
        }
        public override bool SetPinDown(ModuleName mod)
        {
            if (!this.CheckEfemStatus())
                return false;

            _currentMsg = new EfemMessage()
            {
                Operation = EfemOperation.GP,
                Head = EfemMessage.MsgHead.MOV,
                Parameters = new List<string>() { ModuleString[mod], "DOWN" }
            };

            _status = RState.Run;
            return _socket.Write(_currentMsg.ToString());
        }

        /// <summary>
        /// Only the angle is sent, padded to three integer digits and two decimals: 5.5 becomes
        /// "A005.50" and 123.456 becomes "A123.46"; mod, delayTime and size do not change the
        /// message.
        /// </summary>
        public override bool Align(ModuleName mod, double angle, float delayTime, WaferSize size)
        {
            if (!CheckEfemStatus())
            {
                return false;
            }
            _currentMsg = new EfemMessage()
            {
                Operation = EfemOperation.ORIENT,
                Head = EfemMessage.MsgHead.MOV,
                Parameters = new List<string>() { "A" + angle.ToString("000.00") }
            };
            _status = RState.Run;
            return _socket.Write(_currentMsg.ToString());
        }

        /// <summary>
        /// Uses the Status property instead of CheckEfemStatus, so reading it here also runs the
        /// 30-second busy check before deciding.
        /// </summary>
        public override bool SetLamp(LightType light, LightStatus status)
        {
            if (Status == RState.Run)
            {
                LOG.Write(eEvent.ERR_EFEM_ROBOT, ModuleName.System, "EFEM is busy, please wait a minute");
                return false;
            }

            _currentMsg = new EfemMessage()
            {
                Port = ModuleName.System,
                Operation = EfemOperation.STWR,
                Head = EfemMessage.MsgHead.SET,
                Parameters = new List<string>() { "STOWER", light.ToString(), status.ToString() }
            };
            _status = RState.Run;

            return _socket.Write(_currentMsg.ToString());
        }

        /// <summary>
        /// LOAD, UNLD, DOCK, UNDOCK, CLAMP and UNCLAMP completions are routed by the reply's Port
        /// to the matching load port callback.
        /// </summary>
        public override bool Load(ModuleName mod)
        {
            if (!this.CheckEfemStatus()) return false;

            _currentMsg = new EfemMessage()
            {
                Port = mod,
                Operation = EfemOperation.LOAD,
                Head = EfemMessage.MsgHead.MOV,
                Parameters = new List<string>() { ModuleString[mod] }
            };
            this._status = RState.Run;
            return this._socket.Write(this._currentMsg.ToString());
        }

        public override bool Unload(ModuleName mod)
        {
            if (!this.CheckEfemStatus()) return false;

            this._currentMsg = new EfemMessage()
            {
                Port = mod,
                Operation = EfemOperation.UNLD,
                Head = EfemMessage.MsgHead.MOV,
                Parameters = new List<string>() { ModuleString[mod] }
            };
            this._status = RState.Run;
            return this._socket.Write(this._currentMsg.ToString());
        }

        /// <summary>
        /// Sends the same CIDR GET as ReadTagData, so both complete through OnCarrierIDRead with
        /// the first data item of the reply.
        /// </summary>
        public override bool ReadCarrierId(ModuleName mod)
        {
            if (!this.CheckEfemStatus())
                return false;

            _currentMsg = new EfemMessage()
            {
                Port = mod,
                Operation = EfemOperation.CIDR,
                Head = EfemMessage.MsgHead.GET,
                Parameters = new List<string>() { ModuleString[mod] }
            };

            _status = RState.Run;
            return _socket.Write(_currentMsg.ToString());
        }

        /// <summary>
        /// Also CIDR, as a SET; its completion goes through the same CIDR case, which calls
        /// OnCarrierIDRead with the reply's first data item and throws if the reply carries none.
        /// </summary>
        public override bool WriteCarrierId(ModuleName mod, string id)
        {
            if (!this.CheckEfemStatus())
                return false;

            _currentMsg = new EfemMessage()
            {
                Port = mod,
                Operation = EfemOperation.CIDR,
                Head = EfemMessage.MsgHead.SET,
                Parameters = new List<string>() { ModuleString[mod], id }
            };

            _status = RState.Run;
            return _socket.Write(_currentMsg.ToString());
        }

        public override bool ReadTagData(ModuleName mod)
        {
            if (!this.CheckEfemStatus())
                return false;

            _currentMsg = new EfemMessage()
            {
                Port = mod,
                Operation = EfemOperation.CIDR,
                Head = EfemMessage.MsgHead.GET,
                Parameters = new List<string>() { ModuleString[mod] }
            };

            _status = RState.Run;
            return _socket.Write(_currentMsg.ToString());
        }

        public override bool WriteTagData(ModuleName mod, string tagData)
        {
            if (!this.CheckEfemStatus())
                return false;

            _currentMsg = new EfemMessage()
            {
                Port = mod,
                Operation = EfemOperation.CIDR,
                Head = EfemMessage.MsgHead.SET,
                Parameters = new List<string>() { ModuleString[mod], tagData }
            };

            _status = RState.Run;
            return _socket.Write(_currentMsg.ToString());
        }

        public override bool Dock(ModuleName mod)
        {
            if (!this.CheckEfemStatus()) return false;

            this._currentMsg = new EfemMessage()
            {
                Port = mod,
                Operation = EfemOperation.DOCK,
                Head = EfemMessage.MsgHead.MOV,
                Parameters = new List<string>() { ModuleString[mod] }
            };
            this._status = RState.Run;
            return this._socket.Write(this._currentMsg.ToString());
        }

        public override bool Undock(ModuleName mod)
        {
            if (!this.CheckEfemStatus()) return false;

            this._currentMsg = new EfemMessage()
            {
                Port = mod,
                Operation = EfemOperation.UNDOCK,
                Head = EfemMessage.MsgHead.MOV,
                Parameters = new List<string>() { ModuleString[mod] }
            };
            this._status = RState.Run;
            return this._socket.Write(this._currentMsg.ToString());
        }

        public override bool Clamp(ModuleName mod, bool isUnloadClamp)
        {
            if (!this.CheckEfemStatus()) return false;

            this._currentMsg = new EfemMessage()
            {
                Port = mod,
                Operation = EfemOperation.CLAMP,
                Head = EfemMessage.MsgHead.MOV,
                Parameters = new List<string>() { ModuleString[mod] }
            };
            this._status = RState.Run;
            // Stored after the status change and before the write; a second Clamp issued before
            // the first completes overwrites it.
            this._bIsUnloadClamp = isUnloadClamp;
            return this._socket.Write(this._currentMsg.ToString());
        }

        public override bool Unclamp(ModuleName mod)
        {
            if (!this.CheckEfemStatus()) return false;

            this._currentMsg = new EfemMessage()
            {
                Port = mod,
                Operation = EfemOperation.UNCLAMP,
                Head = EfemMessage.MsgHead.MOV,
                Parameters = new List<string>() { ModuleString[mod] }
            };
            this._status = RState.Run;
            return this._socket.Write(this._currentMsg.ToString());
        }

        /// <summary>
        /// The thickness text is upper-cased before sending; a null value throws here before any
        /// state changes.
        /// </summary>
        public override bool SetThickness(ModuleName mod, string thickness)
        {
            if (!this.CheckEfemStatus()) return false;
            this._currentMsg = new EfemMessage()
            {
                Port = mod,
                Operation = EfemOperation.THSET,
                Head = EfemMessage.MsgHead.SET,
                Parameters = new List<string>() { ModuleString[mod], thickness.ToUpper() }
            };
            this._status = RState.Run;
            return this._socket.Write(this._currentMsg.ToString());
        }

        /// <summary>
        /// Only enqueues; the move info visible through TMRobotMoveInfo changes later on the
        /// consumer task, at most one step per second.
        /// </summary>
        public override void SetRobotMovingInfo(RobotAction action, Hand hand, ModuleName target)
        {
            blockingCollection.Add(new RobotAnimationData(action, hand, target));
        }

        /// <summary>
        /// Called on the socket's receive path; one chunk can hold several carriage-return
        /// separated frames, so each is parsed on its own.
        /// </summary>
        private void OnReceiveMessage(string RevMsg)
        {
            string[] strArray = RevMsg.Split('\r');
            foreach (string item in strArray)
            {
                if (string.IsNullOrWhiteSpace(item))
                    continue;

                EfemMessage msg = item.ToMessage();
                // An unparseable frame returns from the method, which also drops any later frames
                // in the same chunk.
                if (msg.Operation == EfemOperation.Unknown)
                    return;

                switch (msg.Head)
                {
                    //As a controller responding to a command, an operation end to the command is communicated in this message.
                    case EfemMessage.MsgHead.INF:
                        {
                            // The acknowledgement echoes the raw completion with INF replaced by
                            // ACK, and is sent before the completion is processed so the
                            // controller is acknowledged even if handling throws.
                            string data = msg.RawString.Replace("INF", "ACK"); ;
                            SendBack(data);
                            EfemMessage revMsg = data.ToMessage();
                            revMsg.Direct = MsgDirection.To;
                            // The original INF message is stored, not the ACK copy built above.
                            _revMsg = msg;
                            OnCommandUpdated(msg);
                            // Every completion, whatever its operation, returns the animation to
                            // Idle through the queue.
                            this.SetRobotMovingInfo(RobotAction.Idle, Hand.Blade2, ModuleName.EfemRobot);
                            break;
                        }

                    //This event message is used to send information to the host.
                    case EfemMessage.MsgHead.EVT:
                        {
                            EfemEventArgs val = new EfemEventArgs
                            {
                                EvtStr = msg.ToParamString(),
                                Module = msg.Port,
                                CommandType = msg.Operation,
                                DataList = msg.Data
                            };
                            OnEventUpdated(val);

                            // A HOMING event queues the home animation again so the display
                            // follows homing started from the controller side.
                            if (msg.Operation == EfemOperation.HOMING)
                            {
                                SetRobotMovingInfo(RobotAction.Home, Hand.Blade2, ModuleName.System);
                            }
                            break;
                        }
                    case EfemMessage.MsgHead.ACK:
                        // Plain ACKs are ignored; only those whose text contains ERROR are kept in
                        // _revMsg, and no state change follows.
                        if (item.Contains("ERROR"))
                        {
                            this._revMsg = msg;
                        }
                        break;

                    //Because command has been canceled, if host needs to finish the canceled command, the command must be resent.
                    //Error was detected during output record of command message. The command cannot be processed, so it will be canceled.
                    case EfemMessage.MsgHead.CAN:
                    case EfemMessage.MsgHead.ABS:
                    case EfemMessage.MsgHead.NAK:
                        {
                            // All three heads are handled the same way: status becomes Fault and
                            // the entity is told about the error.
                            OnErrorOccurred(msg);
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// Any socket error faults the unit and posts Error to the EFEM entity; no reconnect is
        /// attempted here.
        /// </summary>
        private void OnErrorHappen(ErrorEventArgs args)
        {
            this._status = RState.Fault;
            Singleton<RouteManager>.Instance.EFEM.PostMsg(EfemEntity.MSG.Error);
        }

        /// <summary>
        /// Builds a readable error id and then faults the unit; the log line reads Data[0] for
        /// every head, so a reply with no data items throws there after the fault has already been
        /// posted.
        /// </summary>
        private void OnErrorOccurred(EfemMessage message)
        {

            string errorID = string.Empty;
            switch (message.Head)
            {
                case EfemMessage.MsgHead.NAK:
                    {
                        // NAK and CAN factors are translated through FactorString when known; an
                        // unknown factor is logged as received.
                        errorID = Constant.FactorString.ContainsKey(message.Factor) ? Constant.FactorString[message.Factor] : message.Factor;
                        break;
                    }
                case EfemMessage.MsgHead.CAN:
                    {
                        errorID = Constant.FactorString.ContainsKey(message.Factor) ? Constant.FactorString[message.Factor]: message.Factor;
                        break;
                    }
                case EfemMessage.MsgHead.ABS:
                    {
                        // ABS replies need at least two data items, which are joined with a comma.
                        errorID = message.Data[0] + ", " + message.Data[1];
                        break;
                    }
            }

            // Status and the Error post come before logging, so the entity learns of the fault
            // even if building the log text fails.
            this._status = RState.Fault;
            Singleton<RouteManager>.Instance.EFEM.PostMsg(EfemEntity.MSG.Error);
            LOG.Write(eEvent.ERR_EFEM, ModuleName.System, errorID + ", [" + message.Data[0] + "], [" + message.Factor + "]");
        }

        /// <summary>
        /// Trigger when Queue Event received
        /// </summary>
        /// <param name="eArg"></param>
        private void OnEventUpdated(EfemEventArgs eArg)
        {
            switch (eArg.CommandType)
            {
                case EfemOperation.MOTNTYP:
                    // Motion-type events are passed straight to the load port given by the event's
                    // module.
                    this._LPMs[eArg.Module - ModuleName.LoadPort1].HandleEvent(eArg);
                    break;
                case EfemOperation.SYSSTATUS:
                    {
                        // DataList holds a name, then the alarm word in hex, then the sensor word
                        // in hex; for example "1FFF" gives 8191 with bits 0 to 12 set.
                        string strStatus = eArg.DataList[0];
                        // Convert.ToInt32 with base 16 throws on text that is not hex.
                        int iAlarmStatus = Convert.ToInt32(eArg.DataList[1], 16);
                        int iSensorStatus = Convert.ToInt32(eArg.DataList[2], 16);
                        // BitArray built from an int puts the least significant bit at index 0, so
                        // ablarmStatue[0] is bit 0 of the hex word.
                        BitArray ablarmStatue = new BitArray(new int[] { iAlarmStatus });
                        BitArray aSensorStatue = new BitArray(new int[] { iSensorStatus });
                        // Only SYSTEM status is decoded here; any other name is forwarded to a
                        // load port in the else branch.
                        if (string.Compare(strStatus, "SYSTEM", true) == 0)
                        {
                            // Alarm bits are active low: a cleared bit is the fault. With "1FFE"
                            // only bit 0 is clear, so this message is logged and Error posted.
                            // Each cleared bit posts its own Error.
                            if (!ablarmStatue[0])
                            {
                                LOG.Write(eEvent.ERR_EFEM, ModuleName.System, "System Sensor Vacuum/Air Pressure for Robot1");
                                Singleton<RouteManager>.Instance.EFEM.PostMsg(EfemEntity.MSG.Error);
                            }

                            if (!ablarmStatue[1])
                            {
                                LOG.Write(eEvent.ERR_EFEM, ModuleName.System, "System Sensor Vacuum Error For LoadPort");
                                Singleton<RouteManager>.Instance.EFEM.PostMsg(EfemEntity.MSG.Error);
                            }

                            if (!ablarmStatue[2])
                            {
                                LOG.Write(eEvent.ERR_EFEM, ModuleName.System, "System Sensor Air Pressure for lonizor Abnormal");
                                Singleton<RouteManager>.Instance.EFEM.PostMsg(EfemEntity.MSG.Error);
                            }

                            if (!ablarmStatue[3])
                            {
                                LOG.Write(eEvent.ERR_EFEM, ModuleName.System, "System Sensor Air Pressure for Loadport Abnormal");
                                Singleton<RouteManager>.Instance.EFEM.PostMsg(EfemEntity.MSG.Error);
                            }
                            if (!ablarmStatue[4])
                            {
                                LOG.Write(eEvent.ERR_EFEM, ModuleName.System, "Differential pressure sensor setting 1 Abnormal");
                                Singleton<RouteManager>.Instance.EFEM.PostMsg(EfemEntity.MSG.Error);

                            }

                            if (!ablarmStatue[5])
                            {
                                LOG.Write(eEvent.ERR_EFEM, ModuleName.System, "Differential pressure sensor setting 2 Abnormal");
                                Singleton<RouteManager>.Instance.EFEM.PostMsg(EfemEntity.MSG.Error);
                            }

                            if (!ablarmStatue[6])
                            {
                                LOG.Write(eEvent.ERR_EFEM, ModuleName.System, "EFEM FFU alarm");
                                Singleton<RouteManager>.Instance.EFEM.PostMsg(EfemEntity.MSG.Error);
                            }

                            if (!ablarmStatue[7])
                            {
                                LOG.Write(eEvent.ERR_EFEM, ModuleName.System, "EFEM Ionizer alarm");
                                Singleton<RouteManager>.Instance.EFEM.PostMsg(EfemEntity.MSG.Error);
                            }

                            // Bits 8 and 9 only log and do not post Error, so maintenance mode and
                            // drive power leave the entity state unchanged.
                            if (!ablarmStatue[8])
                            {
                                LOG.Write(eEvent.ERR_EFEM, ModuleName.System, "EFEM switch to Maintain mode, HomeAll to recover");
                            }

                            if (!ablarmStatue[9])
                            {
                                LOG.Write(eEvent.ERR_EFEM, ModuleName.System, "Drive power Abnormal");
                            }

                            // Bit 10 is not checked; bit 11 posts Error only when the light
                            // curtain alarm is enabled in configuration, otherwise it is only a
                            // warning.
                            if (!ablarmStatue[11])
                            {
                                if (SC.GetValue<bool>("EFEM.LightCurtainAlarmEnable"))
                                {
                                    LOG.Write(eEvent.ERR_EFEM, ModuleName.System, "Light Curtain Abnormal");
                                    Singleton<RouteManager>.Instance.EFEM.PostMsg(EfemEntity.MSG.Error);
                                }
                                else
                                {
                                    LOG.Write(eEvent.WARN_EFEM, ModuleName.System, "Light Curtain Abnormal");
                                }
                            }

                            if (!ablarmStatue[12])
                            {
                                LOG.Write(eEvent.ERR_EFEM, ModuleName.System, "System Sensor Vacuum/Air Pressure for PreAligner Abnormal");
                                Singleton<RouteManager>.Instance.EFEM.PostMsg(EfemEntity.MSG.Error);
                            }

                            // Sensor bits 0 to 4 turn a lamp ON and bits 5 to 9 make the same lamp
                            // BLINK, with ON taking precedence; "0040" sets only bit 6, so green
                            // blinks and the rest are off.
                            _signalT.ChangeLightStatus(LightType.RED, aSensorStatue[0] ? LightStatus.ON : (aSensorStatue[5] ? LightStatus.BLINK : LightStatus.OFF));
                            _signalT.ChangeLightStatus(LightType.GREEN, aSensorStatue[1] ? LightStatus.ON : (aSensorStatue[6] ? LightStatus.BLINK : LightStatus.OFF));
                            _signalT.ChangeLightStatus(LightType.YELLOW, aSensorStatue[2] ? LightStatus.ON : (aSensorStatue[7] ? LightStatus.BLINK : LightStatus.OFF));
                            _signalT.ChangeLightStatus(LightType.BLUE, aSensorStatue[3] ? LightStatus.ON : (aSensorStatue[8] ? LightStatus.BLINK : LightStatus.OFF));
                            _signalT.ChangeLightStatus(LightType.WHITE, aSensorStatue[4] ? LightStatus.ON : (aSensorStatue[9] ? LightStatus.BLINK : LightStatus.OFF));
                            // The buzzer has only ON and OFF, from bit 10.
                            _signalT.ChangeLightStatus(LightType.BUZZER1, aSensorStatue[10] ? LightStatus.ON : LightStatus.OFF);
                        }
                        else
                            this._LPMs[eArg.Module - ModuleName.LoadPort1].HandleEvent(eArg);
                        break;
                    }
                default:
                    break;
            }
        }

        /// <summary>
        /// Entry point for every INF completion. The reply is accepted when it is INI or matches
        /// the current or saved background command; anything else is logged and leaves status
        /// unchanged, so a busy unit stays Run until the watchdog fires.
        /// </summary>
        private void OnCommandUpdated(EfemMessage message)
        {
            if (message.Operation != EfemOperation.INI && this._currentMsg.Operation != message.Operation && (this._backroundMsg == null || this._backroundMsg.Operation != message.Operation))
            {
                LOG.Write(eEvent.ERR_EFEM, ModuleName.EfemRobot, string.Format("OnCommandUpdated() unexpected return: {0}, expect: {1}", message.Operation, _currentMsg.Operation));
                return;
            }

            switch (message.Operation)
            {
                case EfemOperation.GP:
                    {
                        // Lift state is taken from the command that was sent, since the GP reply
                        // is not parsed for direction.
                        if (_currentMsg.Parameters[1] == "UP")
                        {
                            _LiftIsUp = true;
                            _LiftIsDown = false;
                        }
                        else if (_currentMsg.Parameters[1] == "DOWN")
                        {
                            _LiftIsUp = false;
                            _LiftIsDown = true;
                        }
                            
                        this._status = RState.Idle;
                        break;
                    }
                // These completions carry nothing to store; they only end the busy state.
                case EfemOperation.PICK:
                case EfemOperation.PLACE:
                case EfemOperation.GO:
                case EfemOperation.LDMOV:
                case EfemOperation.ORIENT:
                case EfemOperation.MAPPING:
                case EfemOperation.STWR:
                case EfemOperation.SONSR:
                case EfemOperation.THSET:
                case EfemOperation.ClearError:
                case EfemOperation.ABORT_ACTION:
                    {
                        this._status = RState.Idle;
                        break;
                    }
                case EfemOperation.WFCHK:
                    {
                        // An empty reply leaves the presence string empty; only the first data
                        // item is kept.
                        this._waferPresence = message.Data.Count < 1 ? string.Empty : message.Data.First();
                        this._IsHomed = true;
                        this._status = RState.Idle;
                        break;
                    }
                case EfemOperation.HOMING:
                    {
                        // Relies on _currentMsg still being the homing command: if another command
                        // replaced it before this completion, its port decides which load ports
                        // are homed.
                        if (_currentMsg.Port == ModuleName.System)
                        {
                            this._LPMs[0].OnHomed();
                            this._LPMs[1].OnHomed();
                            this._LPMs[2].OnHomed();
                        }
                        else if (_currentMsg.Port.IsLoadPort())
                        {
                            // Homes one load port; for other modules only the status changes.
                            this._LPMs[_currentMsg.Port - ModuleName.LoadPort1].OnHomed();
                        }
                        this._status = RState.Idle;
                        break;
                    }
                case EfemOperation.LOAD:
                    {
                        // Here the reply's own Port picks the load port, so a reply for a
                        // non-load-port module would index outside the array.
                        _LPMs[message.Port - ModuleName.LoadPort1].OnLoaded();
                        this._status = RState.Idle;
                        break;
                    }
                case EfemOperation.UNLD:
                    {
                        _LPMs[message.Port - ModuleName.LoadPort1].OnUnloaded();
                        this._status = RState.Idle;
                        break;
                    }
                case EfemOperation.CIDR:
                    {
                        _LPMs[message.Port - ModuleName.LoadPort1].OnCarrierIDRead(message.Data.First());
                        this._status = RState.Idle;
                        break;
                    }
                case EfemOperation.CLAMP:
                    {
                        _LPMs[message.Port - ModuleName.LoadPort1].OnClamped(_bIsUnloadClamp);
                        this._status = RState.Idle;
                        break;
                    }
                case EfemOperation.UNCLAMP:
                    {
                        _LPMs[message.Port - ModuleName.LoadPort1].OnUnclamped();
                        this._status = RState.Idle;
                        break;
                    }
                case EfemOperation.DOCK:
                    {
                        _LPMs[message.Port - ModuleName.LoadPort1].OnDocked();
                        this._status = RState.Idle;
                        break;
                    }
                case EfemOperation.UNDOCK:
                    {
                        _LPMs[message.Port - ModuleName.LoadPort1].OnUndocked();
                        this._status = RState.Idle;
                        break;
                    }
                case EfemOperation.GAC:
                    {
                        // The grip state stored is the ON or OFF text sent with the command.
                        if (_currentMsg.Parameters[1] == "ARM2")
                            GripStateBlade1 = _currentMsg.Parameters[0];
                        else
                            GripStateBlade2 = _currentMsg.Parameters[0];
                        this._status = RState.Idle;
                        break;
                    }
                // INI is accepted even with no matching command; it reports the link as ready and
                // leaves _status unchanged.
                case EfemOperation.INI:
                    {
                        Singleton<RouteManager>.Instance.EFEM.PostMsg(EfemEntity.MSG.CommReady);
                        break;
                    }
                default:
                    break;
            }
        }

        /// <summary>
        /// Adds the frame terminator that the socket does not append to these acknowledgements.
        /// </summary>
        private void SendBack(string data)
        {
            _socket.Write(data + "\r");
        }
    }
}
