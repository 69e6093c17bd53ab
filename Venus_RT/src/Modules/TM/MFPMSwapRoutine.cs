/*
 * Drives the TM robot through a wafer swap with one process module: the wafer in the module's slot
 * is taken with one arm, and the wafer held on the other arm is put in its place. Start checks the
 * robot, both arms and the slot, resolves the target module and its device, and loads timeouts,
 * delays, the pressure limit and the AWC options from configuration. Start must run first, because
 * Monitor relies on the fields it fills. Monitor is then polled and picks one of two step chains
 * by chamber type: a lift-pin sequence of separate extend and retract moves, or whole pick and
 * place commands with a pressure check and optional AWC query, recording and limit check. Wafer
 * tracking changes only when a transfer is confirmed; a failed pick or place, or a lift-pin
 * timeout, records a duplicated wafer before the runner is stopped.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Remoting.Messaging;
using System.Threading;
using Torrozo.Core.Common;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.RecipeCenter;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using Torrozo.Sorter.Common;
using MECF.Framework.Common.CommonData;
using MECF.Framework.Common.DBCore;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.Schedulers;
using MECF.Framework.Common.SubstrateTrackings;
using Venus_Core;
using Venus_RT.Devices;
using Venus_RT.Modules.PMs;

namespace Venus_RT.Modules.TM
{
    class MFPMSwapRoutine : ModuleRoutineBase, IRoutine
    {
        /// <summary>
        /// Step timeout in milliseconds. Start replaces the 120000 default with TM.SwapTimeout,
        /// which is read in seconds and multiplied by 1000.
        /// </summary>
        private int _swapingTimeout = 120000;
        /// <summary>
        /// Fixed 20 s limit on the PM lift pins. The lift-pin waits compare it with the runner's
        /// step elapsed time instead of relying on a step timeout.
        /// </summary>
        private int _liftPinTimeout = 20000;
        private readonly JetTM _JetTM;
        private readonly ITransferRobot _robot;
        /// <summary>
        /// Read per target module in Start and used only by the two Delay steps of the lift-pin
        /// chain.
        /// </summary>
        private int _placeDelayTime;
        private int _pickDelayTime;
        private int _robotPickDelayTime = 1; //s

        /// <summary>
        /// Module, slot and both hands are filled in Start from the first queued move and are then
        /// shared by every step callback.
        /// </summary>
        private ModuleName _targetModule;
        private PMEntity _pmModule;
        private JetPMBase _jetPM;
        private int _targetSlot;
        private Hand _pickHand;
        private Hand _placeHand;
        
        /// <summary>
        /// 最大压力差.
        /// </summary>
        private double maxPressureDifference;

        /// <summary>
        /// Gate the AWC steps of the heater chain only; TM.QueryAWCOption sets them in Start.
        /// </summary>
        private bool _pickQueryAWC = false;
        private bool _placeQueryAWC = false;
        /// <summary>
        /// Keeps the TM and robot for every later step; the routine runs under the TM module name.
        /// </summary>
        public MFPMSwapRoutine(JetTM tm, ITransferRobot robot)
            : base(ModuleName.TM)
        {
            _JetTM = tm;
            _robot = robot;
            Name = "Swap with PM";
        }

        /// <summary>
        /// Returns Failed without starting the runner if any check fails; Reset and the
        /// configuration reads are reached only after every check has passed.
        /// </summary>
        public RState Start(params object[] objs)
        {
            if (!_robot.IsHomed)
            {
                LOG.Write(eEvent.ERR_ROBOT, Module, "TM Robot is not homed, please home it first");
                return RState.Failed;
            }

            // Only the head of the queue is read, through Peek, and it is not dequeued. Its source
            // is the PM slot to empty, and its hand is the arm that picks.
            var item = (Queue<MoveItem>)objs[0];
            if (!WaferManager.Instance.CheckDuplicatedWafersBeforeMove(item))
            {
                return RState.Failed;
            }

            _targetModule = item.Peek().SourceModule;
            _targetSlot = item.Peek().SourceSlot;
            _pickHand = item.Peek().RobotHand;
            // The place arm is always the other arm, e.g. picking with UPPER means the wafer going
            // into the PM rides on LOWER.
            _placeHand = _pickHand == Hand.UPPER ? Hand.LOWER : Hand.UPPER;

            if (ModuleHelper.IsPm(_targetModule) && (ModuleHelper.IsInstalled(_targetModule)))
            {
                _pmModule = RouteManager.Instance.GetPM(_targetModule);
                _jetPM = DEVICE.GetDevice<JetPMBase>(_targetModule.ToString());
            }
            else
            {
                LOG.Write(eEvent.ERR_ROBOT, Module, $"Invalid target module : {_targetModule} for swap action");
                return RState.Failed;
            }

            // The place arm must already carry the incoming wafer; the hand enum is cast to the TM
            // slot index.
            if (WaferManager.Instance.CheckNoWafer(ModuleName.TM, (int)_placeHand))
            {
                LOG.Write(eEvent.ERR_ROBOT, Module, $"Cannot Swap Wafer as TM Robot Arm: {_placeHand} has no wafer");
                return RState.Failed;
            }

            //place模块还没有取走晶圆，则判定swap失败
            if (WaferManager.Instance.CheckHasWafer(ModuleName.TM, (int)_pickHand))
            {
                LOG.Write(eEvent.ERR_ROBOT, Module, $"Cannot Swap Wafer as TM Robot Arm: {_pickHand} has a wafer");
                return RState.Failed;
            }

            //pick模块中没有晶圆， 则判定swap失败
            if (WaferManager.Instance.CheckNoWafer(_targetModule, _targetSlot))
            {
                // Slots are logged one-based, e.g. index 0 appears as Slot 1.
                LOG.Write(eEvent.ERR_ROBOT, Module, $"Cannot Swap Wafer as {_targetModule} Slot {_targetSlot + 1} has no wafer");
                return RState.Failed;
            }

            // A wafer marked Chucked in tracking is refused for pick.
            if (WaferManager.Instance.GetWafer(_targetModule, _targetSlot).ChuckState == EnumWaferChuckStatus.Chucked)
            {
                LOG.Write(eEvent.ERR_ROBOT, Module, $"Cannot pick the wafer in {_targetModule} as the wafer is chucked");
                return RState.Failed;
            }

            Reset();
            _swapingTimeout = SC.GetValue<int>("TM.SwapTimeout") * 1000;
            _pickDelayTime = SC.GetValue<int>($"{_targetModule}.PickDelayTime");
            _placeDelayTime = SC.GetValue<int>($"{_targetModule}.PlaceDelayTime");
            maxPressureDifference = SC.GetValue<double>("System.PMTMMaxPressureDifference");
            var queryAWCOption = SC.GetValue<int>("TM.QueryAWCOption");
            // Option 0 clears both flags, 1 sets the pick flag, 2 sets the place flag and 3 sets
            // both. Any other value leaves the flags as they were.
            switch (queryAWCOption)
            {
                case 0:
                    _pickQueryAWC = false;
                    _placeQueryAWC = false;
                    break;
                case 1:
                    _pickQueryAWC = true;
                    break;
                case 2:
                    _placeQueryAWC = true;
                    break;
                case 3:
                    _pickQueryAWC = true;
                    _placeQueryAWC = true;
                    break;
                default:
                    break;
            }
            // Limit in micrometres, as CheckAwc's messages state, compared against the absolute X
            // and Y offsets.
            _robotTransferAWCOffset = SC.GetValue<int>("TM.EnterPMAWCAlarmLimit");

            // The robot pick delay is read from configuration only on CPM configurations.
            // Otherwise it stays at 1. It is in seconds, multiplied by 1000 in the final heater/cooler step.
            if (RtInstance.ConfigType == ConfigType.CPM)
            {
                _robotPickDelayTime = SC.GetValue<int>("TM.RobotPickDelayTime");
            }

            // Returns the runner's start state; the steps are driven by later Monitor calls.
            return Runner.Start(Module, $"Swap with {_targetModule}");
        }

        /// <summary>
        /// Builds the step chain for the target's chamber type on each call and returns the runner
        /// status, so _pmModule must already be set by Start.
        /// </summary>
        public RState Monitor()
        {
            switch (_pmModule.ChamberType)
            {
                case JetChamber.JET_PM:
                    // Lift-pin swap: the pick arm extends, the PM is told to drop the wafer, and
                    // the arm retracts. The other arm then extends, the PM lifts that wafer, and
                    // the arm retracts. Pre-rotation runs only when the target has an entry in
                    // PreRotateModules.
                    Runner.Wait(SwapStep.WaitPMReady, () => _pmModule.IsIdle, _delay_60s)
                        .RunIf(SwapStep.PreRotation, _JetTM.PreRotateModules.ContainsKey(_targetModule), RotateArm, WaitRotateDone, _swapingTimeout)
                        .Run(SwapStep.OpenSlitDoor, OpenPMSlitDoor, OpenPMSlitDoorIsOK, _swapingTimeout)
                        .Run(SwapStep.PickPrepare, PickPrepare, IsModuleReadyForPick, _swapingTimeout)
                        .Run(SwapStep.PickExtend, PickExtend, WaitRobotExtendDone, _swapingTimeout)
                        .Run(SwapStep.DropDownWafer, NotifyPMPickWafer, WaitPMWaferDropDown, _swapingTimeout)
                        .Delay(SwapStep.PickDelay, _pickDelayTime)
                        .Run(SwapStep.PickRetract, PickRetract, WaitRobotRetractDone, _swapingTimeout)
                        .Run(SwapStep.PlacePrepare, PlacePrepare, IsModuleReadyForPlace, _swapingTimeout)
                        .Run(SwapStep.PlaceExtend, PlaceExtend, WaitRobotExtendDone, _swapingTimeout)
                        .Run(SwapStep.LiftUpWafer, NotifyLiftUpWafer, WaitPMWaferLiftUp, _swapingTimeout)
                        .Delay(SwapStep.PlaceDelay, _placeDelayTime)
                        .Run(SwapStep.PlaceRetract, PlaceRetract, WaitRobotRetractDone, _swapingTimeout)
                        .Run(SwapStep.CloseSlitDoor, ClosePMSlitDoor, ClosePMSlitDoorIsOK, _swapingTimeout)
                        .End(SwapStep.NotifyDone, NotifyPMDone, _delay_50ms);
                    break;
                case JetChamber.JetPM2:
                case JetChamber.JetPM3:
                    // Heater swap: PickPrepare is posted before the 60 s pressure wait and before
                    // the door opens, and the robot then runs full Pick and Place commands. Each
                    // AWC query, record and check runs only when its flag is set. The final step
                    // waits _robotPickDelayTime seconds, e.g. the default 1 becomes 1000 ms.
                    Runner.Wait(SwapWithHeaterStep.WaitPMReady, () => _pmModule.IsIdle, _delay_60s)
                        .RunIf(SwapWithHeaterStep.PreRotation, _JetTM.PreRotateModules.ContainsKey(_targetModule), RotateArm, WaitRotateDone, _swapingTimeout)
                        .Run(SwapWithHeaterStep.PickPrepare, PickPrepare, IsModuleReadyForPick, _swapingTimeout)
                        .Wait(SwapWithHeaterStep.WaitPressreStable, TMPMPressureIsOK, _delay_60s)
                        .Run(SwapWithHeaterStep.OpenSlitDoor, OpenPMSlitDoor, OpenPMSlitDoorIsOK, _swapingTimeout)
                        .Run(SwapWithHeaterStep.Picking, Picking, WaitPickDone, _swapingTimeout)
                        .RunIf(SwapWithHeaterStep.QueryPickAWCData, _pickQueryAWC, QueryAWC, WaitRobotQueryDone, _swapingTimeout)
                        .RunIf(SwapWithHeaterStep.SavePickAWCData, _pickQueryAWC, PickRecordAWCData, NullFun, _swapingTimeout)
                        .RunIf(SwapWithHeaterStep.CheckPickAWCData, _pickQueryAWC, CheckAwc, 200)
                        .Run(SwapWithHeaterStep.PlacePrepare, PlacePrepare, IsModuleReadyForPlace, _swapingTimeout)
                        .Run(SwapWithHeaterStep.Placing, Placing, WaitPlaceDone, _swapingTimeout)
                        .RunIf(SwapWithHeaterStep.QueryPlaceAWCData, _placeQueryAWC, QueryAWC, WaitRobotQueryDone, _swapingTimeout)
                        .RunIf(SwapWithHeaterStep.SavePlaceAWCData, _placeQueryAWC, PlaceRecordAWCData, NullFun, _swapingTimeout)
                        .RunIf(SwapWithHeaterStep.CheckPlaceAWCData, _placeQueryAWC, CheckAwc, 200)
                        .Run(SwapWithHeaterStep.CloseSlitDoor, ClosePMSlitDoor, ClosePMSlitDoorIsOK, _swapingTimeout)
                        .End(SwapWithHeaterStep.NotifyDone, NotifyPMDone, _robotPickDelayTime * 1000);
                    break;
                default:
                    // Other chamber types build no step, so the status returned is whatever the
                    // runner already holds.
                    break;
            }


            return Runner.Status;
        }
        /// <summary>
        /// Only posts the message; IsModuleReadyForPick then polls the PM status for the result.
        /// </summary>
        private bool PickPrepare()
        {
            _pmModule.PostMsg(PMEntity.MSG.PreparePick);
            return true;
        }
        /// <summary>
        /// In ATM mode, both the TM and the target must report atmosphere. Otherwise the pressure
        /// gap must be below the limit minus 1, e.g. limit 5 with TM 100 and PM 103 gives 3 &lt; 4
        /// and passes, while a gap of 4 fails. A pass is logged with both pressures.
        /// </summary>
        private bool TMPMPressureIsOK()
        {
            if (RouteManager.IsATMMode)
            {
                return _JetTM.IsTMATM && _JetTM.IsModuleATM(_targetModule);
            }

            if (Math.Abs(_pmModule.ChamberPressure - _JetTM.ChamberPressure) < (maxPressureDifference - 1))
            {
                LOG.Write(eEvent.WAIT_PRESSURE_PRESS_STABLE, Module, $"TM Pressure {_JetTM.ChamberPressure},PM Pressure {_pmModule.ChamberPressure}");
                return true;
            }
            return false;
        }
        /// <summary>
        /// The reason text is not used; only the boolean result reaches the runner.
        /// </summary>
        private bool OpenPMSlitDoor()
        {
            string reason;
            return _JetTM.TurnMFSlitDoor(_targetModule, true, out reason);
        }
        /// <summary>
        /// Polled until the TM reports this module's slit door open, bounded by the swap timeout.
        /// </summary>
        private bool OpenPMSlitDoorIsOK()
        {
            return _JetTM.IsPMSlitdoorOpened(_targetModule);
    
        }
        /// <summary>
        /// Same command as opening, with the flag set to false.
        /// </summary>
        private bool ClosePMSlitDoor()
        {
            string reason;
            return _JetTM.TurnMFSlitDoor(_targetModule, false, out reason);
        }
        private bool ClosePMSlitDoorIsOK()
        {

            return _JetTM.IsPMSlitdoorClosed(_targetModule);
        }
        
        /// <summary>
        /// True only once the PM has reached Ready_For_Pick after PreparePick.
        /// </summary>
        private bool IsModuleReadyForPick()
        {  
            return _pmModule.Status == PMEntity.PMStatus.Ready_For_Pick;
        }

        /// <summary>
        /// Lift-pin chain only: extends the pick arm into the slot without a full pick.
        /// </summary>
        private bool PickExtend()
        {
            return _robot.PickExtend(_targetModule, _targetSlot, _pickHand);
        }

        private bool PickRetract()
        {
            return _robot.PickRetract(_targetModule, _targetSlot, _pickHand);
        }

        /// <summary>
        /// Posts PreparePlace; IsModuleReadyForPlace waits for Ready_For_Place.
        /// </summary>
        private bool PlacePrepare()
        {
            _pmModule.PostMsg(PMEntity.MSG.PreparePlace);

            return true;

        }

        private bool IsModuleReadyForPlace()
        {
            return _pmModule.Status == PMEntity.PMStatus.Ready_For_Place;

        }

        /// <summary>
        /// Extends the arm carrying the incoming wafer into the same slot.
        /// </summary>
        private bool PlaceExtend()
        {
            return _robot.PlaceExtend(_targetModule, _targetSlot, _placeHand);
        }

        private bool PlaceRetract()
        {
            return _robot.PlaceRetract(_targetModule, _targetSlot, _placeHand);
        }

        /// <summary>
        /// Running keeps waiting and End completes the step. Any other status stops the runner but
        /// still returns true, so the wait ends. Used by both extend steps of the lift-pin chain.
        /// </summary>
        private bool WaitRobotExtendDone()
        {
            if (_robot.Status == RState.Running)
            {
                return false;
            }

            if (_robot.Status == RState.End)
            {
                return true;
            }

            Runner.Stop($"TM Robot Place Extend failed, {_robot.Status}");
            return true;
        }
        /// <summary>
        /// Arm and start time of the latest Picking or Placing call, read by the AWC record steps.
        /// Placing overwrites them before the place record is written.
        /// </summary>
        private Hand _hand;
        private DateTime _starttime;
        /// <summary>
        /// Transfer Awc偏移量
        /// </summary>
        private int _robotTransferAWCOffset;
        /// <summary>
        /// Stops the runner and refuses the pick unless the PM allows robot transfer and its
        /// PreparePlaceIsOK check passes. Only then are the hand and start time stored and the pick
        /// command sent.
        /// </summary>
        private bool Picking()
        {
            //transferAwc:判断是否允许Pick
            if (!_jetPM.IsAllowRobotTransfer)
            {
                Runner.Stop("不允许Pick,传片位置信号不满足");
                return false;
            }
            //transferAwc:判断是否允许Pick（不在指定位置）
            if (!_jetPM.PreparePlaceIsOK())
            {
                Runner.Stop("不允许Pick,传片位置信号满足,但不在Position1");
                return false;
            }
            _hand = _pickHand;
            _starttime = DateTime.Now;
            return _robot.Pick(_targetModule, _targetSlot, _pickHand);
        }

        /// <summary>
        /// Asks the robot for its AWC offsets; WaitRobotQueryDone waits until the robot status
        /// leaves Running.
        /// </summary>
        private bool QueryAWC()
        {
            return _robot.QueryAwc();
        }

        /// <summary>
        /// Runs after WaitPickDone has moved the wafer onto the pick arm, so its origin is read
        /// from that TM slot. Each record gets a new GUID, and the offsets come from the robot
        /// while the times come from Picking.
        /// </summary>
        private bool PickRecordAWCData()
        {
            string preStation = $"LP{WaferManager.Instance.GetWafer(ModuleName.TM, (int)_pickHand).OriginStation}";
            int preSlot = WaferManager.Instance.GetWafer(ModuleName.TM, (int)_pickHand).OriginSlot;
            OffsetDataRecorder.RecordOffsetData(Guid.NewGuid().ToString(), ModuleName.TM, 0, _targetModule, _targetSlot, preStation, preSlot, _hand, RobotAction.Pick, _robot.Offset_X, _robot.Offset_Y, _robot.Offset_D, _starttime, DateTime.Now);
            return true;
        }
        /// <summary>
        /// Runs after WaitPlaceDone has moved the placed wafer into the PM slot, so its origin is
        /// read there.
        /// </summary>
        private bool PlaceRecordAWCData()
        {
            string preStation = $"LP{WaferManager.Instance.GetWafer(_targetModule, _targetSlot).OriginStation}";
            int preSlot = WaferManager.Instance.GetWafer(_targetModule, _targetSlot).OriginSlot;
            OffsetDataRecorder.RecordOffsetData(Guid.NewGuid().ToString(), ModuleName.TM, 0, _targetModule, _targetSlot, preStation, preSlot, _hand, RobotAction.Place, _robot.Offset_X, _robot.Offset_Y, _robot.Offset_D, _starttime, DateTime.Now);
            return true;
        }
        /// <summary>
        /// Only X and Y are checked, each by absolute value, e.g. limit 500 with X of -620 fails
        /// because 620 &gt; 500. The D offset is recorded but not checked here.
        /// </summary>
        private bool CheckAwc()
        {
            if (Math.Abs(_robot.Offset_X) > _robotTransferAWCOffset)
            {
                Stop($"Check AWC 失败， 当前 X AWC [{_robot.Offset_X}um], 高于Alarm最大值: [{_robotTransferAWCOffset}]um");
                return false;
            }
            if (Math.Abs(_robot.Offset_Y) > _robotTransferAWCOffset)
            {
                Stop($"Check AWC 失败， 当前 Y AWC [{_robot.Offset_Y}um], 高于Alarm最大值: [{_robotTransferAWCOffset}]um");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same status handling as the other robot waits, applied to the AWC query.
        /// </summary>
        private bool WaitRobotQueryDone()
        {
            if (_robot.Status == RState.Running)
            {
                return false;
            }

            if (_robot.Status == RState.End)
            {
                return true;
            }

            Runner.Stop($"TM Robot Query Awc failed, {_robot.Status}");
            return true;
        }

        /// <summary>
        /// On End, tracking moves the wafer from the PM slot to the pick arm. Any other non-running
        /// status records a duplicated wafer across both places and stops the runner.
        /// </summary>
        private bool WaitPickDone()
        {
            if (_robot.Status == RState.Running)
            {
                return false;
            }

            if (_robot.Status == RState.End)
            {
                WaferManager.Instance.WaferMoved(_targetModule, _targetSlot, ModuleName.TM, (int)_pickHand);
                return true;
            }
            WaferManager.Instance.CreateDuplicatedWafer(_targetModule, _targetSlot, ModuleName.TM, (int)_pickHand);
            Runner.Stop($"TM Robot Picking failed, {_robot.Status}");
            return true;
        }

        /// <summary>
        /// Same interlocks as Picking, then stores the place arm and a fresh start time for the
        /// place AWC record.
        /// </summary>
        private bool Placing()
        {
            //transferAwc：判断是否允许place
            if (!_jetPM.IsAllowRobotTransfer)
            {
                Runner.Stop("不允许Place,传片位置信号不满足");
                return false;
            }
            //transferAwc：判断是否允许place（不在指定位置）
            if (!_jetPM.PreparePlaceIsOK())
            {
                Runner.Stop("不允许Place,传片位置信号满足,但不在Position1");
                return false;
            }
            _hand = _placeHand;
            _starttime = DateTime.Now;
            return _robot.Place(_targetModule, _targetSlot, _placeHand);
        }

        /// <summary>
        /// Mirror of WaitPickDone, moving the wafer from the place arm into the PM slot on End.
        /// </summary>
        private bool WaitPlaceDone()
        {
            if (_robot.Status == RState.Running)
            {
                return false;
            }

            if (_robot.Status == RState.End)
            {
                WaferManager.Instance.WaferMoved(ModuleName.TM, (int)_placeHand, _targetModule, _targetSlot);
                return true;
            }
            WaferManager.Instance.CreateDuplicatedWafer(ModuleName.TM, (int)_placeHand, _targetModule, _targetSlot);
            Runner.Stop($"TM Robot Place failed, {_robot.Status}");
            return true;
        }
        /// <summary>
        /// Posts PreparePick ahead of the move, then sends the place arm, slot 0, to the station
        /// that PreRotateModules maps this PM to.
        /// </summary>
        private bool RotateArm()
        {
            _pmModule.PostMsg(PMEntity.MSG.PreparePick);
            return _robot.Goto(_JetTM.PreRotateModules[_targetModule], 0, _placeHand);
        }

        private bool WaitRotateDone()
        {
            if (_robot.Status == RState.Running)
            {
                return false;
            }

            if (_robot.Status == RState.End)
            {
                return true;
            }

            Runner.Stop($"TM Robot Rotate Arm failed, {_robot.Status}");
            return true;
        }
        /// <summary>
        /// Posts DropDownWafer; WaitPMWaferDropDown polls for the outcome.
        /// </summary>
        private bool NotifyPMPickWafer()
        {
            _pmModule.PostMsg(PMEntity.MSG.DropDownWafer);
            return true;
        }
        /// <summary>
        /// Exchange_Ready is taken as the wafer having left the PM, so tracking moves it to the
        /// pick arm. After 20 s of step time, a duplicated wafer is recorded and the runner
        /// stopped. Every path except success returns false.
        /// </summary>
        private bool WaitPMWaferDropDown()
        {
            if (_pmModule.Status == PMEntity.PMStatus.Exchange_Ready)
            {
                WaferManager.Instance.WaferMoved(_targetModule, _targetSlot, ModuleName.TM, (int)_pickHand);
                return true;
            }
            else if (Runner.StepElapsedMS > _liftPinTimeout)
            {
                WaferManager.Instance.CreateDuplicatedWafer(_targetModule, _targetSlot, ModuleName.TM, (int)_pickHand);
                Runner.Stop($"Wait {_targetModule} Lift Pin down timeout, {Runner.StepElapsedMS}");
            }
            return false;
        }

        /// <summary>
        /// Used after both retracts of the lift-pin chain, with the same status handling as the
        /// extend wait.
        /// </summary>
        private bool WaitRobotRetractDone()
        {
            if (_robot.Status == RState.Running)
            {
                return false;
            }

            if (_robot.Status == RState.End)
            {
                return true;
            }

            Runner.Stop($"TM Robot Swap Retract failed, {_robot.Status}");
            return true;
        }

        private bool NotifyLiftUpWafer()
        {
            _pmModule.PostMsg(PMEntity.MSG.LiftUpWafer);
            return true;
        }
        /// <summary>
        /// Exchange_Ready here counts as the incoming wafer being in the PM, so tracking moves it
        /// off the place arm. The timeout path mirrors the drop-down wait.
        /// </summary>
        private bool WaitPMWaferLiftUp()
        {
            if (_pmModule.Status == PMEntity.PMStatus.Exchange_Ready)
            {
                WaferManager.Instance.WaferMoved(ModuleName.TM, (int)_placeHand, _targetModule, _targetSlot);
                return true;
            }
            else if (Runner.StepElapsedMS > _liftPinTimeout)
            {
                WaferManager.Instance.CreateDuplicatedWafer(ModuleName.TM, (int)_placeHand, _targetModule, _targetSlot);
                Runner.Stop($"Wait {_targetModule} Lift Pin Up timeout, {Runner.StepElapsedMS}");
            }
            return false;
        }
        /// <summary>
        /// Posts PlaceReady to the PM as the last step of either chain.
        /// </summary>
        private bool NotifyPMDone()
        {
            _pmModule.PostMsg(PMEntity.MSG.PlaceReady);
            return true;
        }
        public void Abort()
        {

        }
        /// <summary>
        /// Step identifiers for the lift-pin chain; the order of execution comes from the chain in
        /// Monitor.
        /// </summary>
        private enum SwapStep
        {
            WaitPMReady,
            PreRotation,
            OpenSlitDoor,
            PickPrepare,
            PickExtend,
            DropDownWafer,
            PickDelay,
            PickRetract,
            PlacePrepare,
            PlaceExtend,
            LiftUpWafer,
            PlaceDelay,
            PlaceRetract,
            CloseSlitDoor,
            NotifyDone
        }

        /// <summary>
        /// Step identifiers for the heater chain. The chain runs PickPrepare before
        /// WaitPressreStable and OpenSlitDoor, not in the order declared here.
        /// </summary>
        private enum SwapWithHeaterStep
        {
            WaitPMReady,
            PreRotation,
            WaitPressreStable,
            OpenSlitDoor,
            PickPrepare,
            Picking,
            QueryPickAWCData,
            SavePickAWCData,
            CheckPickAWCData,
            PlacePrepare,
            Placing,
            QueryPlaceAWCData,
            SavePlaceAWCData,
            CheckPlaceAWCData,
            CloseSlitDoor,
            NotifyDone
        }

        
    }
}
