/*
 * Moves a wafer from a TM robot hand into a PM slot and keeps wafer tracking in step with the
 * hardware. Start checks the robot, the first queued move, the PM and both slots. It then loads
 * timeouts and limits from system config and starts the runner. Monitor picks one of two step
 * chains by the PM's chamber type. Heater and non-heater chambers use separate extend, lift-pin
 * and retract steps, while JetPM2 and JetPM3 use a single robot place command with optional AWC
 * steps. The private methods are start/check pairs driven by the runner, and they share the
 * target, slot and hand fields that Start sets.
 */
using System;
using System.Collections.Generic;
using Torrozo.Core.Common;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Fsm;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.RecipeCenter;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using Torrozo.Sorter.Common;
using MECF.Framework.Common;
using MECF.Framework.Common.DBCore;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.Schedulers;
using MECF.Framework.Common.SubstrateTrackings;
using Venus_Core;
using Venus_RT.Devices;
using Venus_RT.Modules.PMs;

namespace Venus_RT.Modules.TM
{
    class MFPMPlaceRoutine : ModuleRoutineBase, IRoutine
    {
        /// <summary>
        /// Steps for With_Heater and Without_Heater chambers, where the TM robot extends, waits for
        /// the PM lift-pin handoff, then retracts as separate steps.
        /// </summary>
        enum PlaceStep
        {
            WaitPMReady,
            PreRotation,
            OpenPMSlitDoor,
            PMPrepare,
            ArmExtend,
            QueryAWC,
            LiftUpWafer,
            PlaceDelay,
            ArmRetract,
            SavePlaceData,
            WaitPLCReady,
            ClosePMSlitDoor,
            NotifyDone
        }

        /// <summary>
        /// Steps for JetPM2 and JetPM3 chambers, where one place command moves the wafer and the
        /// door closes only after the TM reports its arm out of the module.
        /// </summary>
        enum PlaceWithHeaterStep
        {
            WaitPMReady,
            PreRotation,
            PMPrepare,
            WaitPressreStable,
            OpenPMSlitDoor,
            Placing,
            QueryAWC,
            SavePlaceData,
            WaitPLCReady,
            ClosePMSlitDoor,
            CheckAwc,
            NotifyDone
        }

        private readonly JetTM _JetTM;
        private JetPMBase _jetPM;
        private readonly ITransferRobot _robot;

        private int _placeDelayTime;
        private ModuleName _targetModule;
        private PMEntity _pmModule;
        private int _targetSlot;
        private Hand _hand;

        /// <summary>
        /// Default only; Start replaces it with TM.PlaceTimeout times 1000, so a setting of 20
        /// becomes 20000 ms.
        /// </summary>
        private int _placingTimeout = 20000;
        /// <summary>
        /// Fixed limit checked inside WaitPMWaferLiftUp; it is not read from config.
        /// </summary>
        private int _liftPinTimeout = 10000;

        private DateTime _starttime;
        private bool _queryAwc;
        private int _robotTransferAWCOffset;
        /// <summary>
        /// Loaded in Start from System.PMTMMaxPressureDifference and used only by TMPMPressureIsOK
        /// when not in ATM mode.
        /// </summary>
        double maxPressureDifference;

        public MFPMPlaceRoutine(JetTM tm, ITransferRobot robot)
            : base(ModuleName.TM)
        {
            _JetTM = tm;
            _robot = robot;

            Name = "Place to PM";
            // AWC queries are enabled only when TM.QueryAWCOption is 2 or 3; any other value turns
            // them off.
            if (SC.GetValue<int>("TM.QueryAWCOption") == 2 || SC.GetValue<int>("TM.QueryAWCOption") == 3)
            {
                _queryAwc = true;
            }
            else
            {
                _queryAwc = false;
            }
           
        }

        public RState Start(params object[] objs)
        {
            if (!_robot.IsHomed)
            {
                LOG.Write(eEvent.ERR_TRANSFER, Module, "TM Robot is not homed, please home it first");
                return RState.Failed;
            }

            // Only the head of the queue is used; Peek leaves it in place, so further items are
            // neither read nor removed here.
            Queue<MoveItem> itemList = (Queue<MoveItem>)objs[0];
            if (!WaferManager.Instance.CheckDuplicatedWafersBeforeMove(itemList))
            {
                return RState.Failed;
            }

            _targetModule = itemList.Peek().DestinationModule;
            _targetSlot = itemList.Peek().DestinationSlot;
            _hand = itemList.Peek().RobotHand;

            // The target must be both a PM and installed; _jetPM is needed later by Placing for
            // its transfer-position checks.
            if (ModuleHelper.IsPm(_targetModule) && ModuleHelper.IsInstalled(_targetModule))
            {
                _pmModule = Singleton<RouteManager>.Instance.GetPM(_targetModule);
                _jetPM = DEVICE.GetDevice<JetPMBase>(_targetModule.ToString());
            }
            else
            {
                LOG.Write(eEvent.ERR_TRANSFER, Module, $"Invalid target module : {_targetModule} for placing action");

                return RState.Failed;
            }

            if (WaferManager.Instance.CheckNoWafer(ModuleName.TM, (int)_hand))
            {
                LOG.Write(eEvent.ERR_TRANSFER, Module, $"Cannot Place as TM Robot Arm: {_hand} has no wafer");
                return RState.Failed;
            }

            if (WaferManager.Instance.CheckHasWafer(_targetModule, _targetSlot))
            {
                // Slots are zero-based internally, so slot 0 is logged as Slot 1.
                LOG.Write(eEvent.ERR_TRANSFER, Module, $"Cannot Place as {_targetModule} Slot {_targetSlot + 1} already has a wafer");
                return RState.Failed;
            }

            WaferInfo wafer = WaferManager.Instance.GetWafer(ModuleName.TM, (int)_hand);
            LOG.Write(eEvent.TM_WAFER_MOVE_INFO, ModuleName.TM, $"{wafer.WaferOrigin} will be move from TM Robot {_hand}  to {_targetModule} {_targetSlot + 1}");

            Reset();
            _placingTimeout = SC.GetValue<int>("TM.PlaceTimeout")*1000;
            _placeDelayTime = SC.GetValue<int>($"{_targetModule}.PlaceDelayTime");
            _robotTransferAWCOffset = SC.GetValue<int>("TM.EnterPMAWCAlarmLimit");
            maxPressureDifference = SC.GetValue<double>("System.PMTMMaxPressureDifference");
            // The option is read again here and overwrites the constructor's value, so a setting
            // changed after construction applies to this placement.
            if (SC.GetValue<int>("TM.QueryAWCOption") == 2 || SC.GetValue<int>("TM.QueryAWCOption") == 3)
            {
                _queryAwc = true;
            }
            else
            {
                _queryAwc = false;
            }
            return Runner.Start(Module, $"Place to {_targetModule}");
        }

        public RState Monitor()
        {
            // A chamber type not listed in this switch runs no step, and Monitor only returns the
            // current Runner.Status.
            switch (_pmModule.ChamberType)
            {
                case JetChamber.With_Heater:
                case JetChamber.Without_Heater:
                    // The wafer is booked into the PM in WaitPMWaferLiftUp once the PM reports
                    // Exchange_Ready. That is why RecordAWCData, which reads the wafer from the
                    // target slot, runs after it. The retract starts only after the configured
                    // PlaceDelayTime.
                    Runner.Wait(PlaceStep.WaitPMReady, () => { return _pmModule.IsIdle; }, _delay_60s)  //等待PM的状态可以传片
                          .RunIf(PlaceStep.PreRotation, _JetTM.PreRotateModules.ContainsKey(_targetModule), RotateArm, WaitRotateDone, 600*1000) //PM1 PM2前特殊位置预旋转
                          .Run(PlaceStep.OpenPMSlitDoor, OpenPMSlitDoor, OpenPMSlitDoorIsOK, 600*1000) //先打开TM MF与PM之间的门
                          .Run(PlaceStep.PMPrepare, ModulePrepare, IsModulePrepareReady, _delay_60s)
                          .Run(PlaceStep.ArmExtend, ArmExtend, WaitRobotExtendDone, _placingTimeout)      //机械手Extend
                          .Run(PlaceStep.QueryAWC, QueryAWC, WaitRobotQueryDone, _delay_1s)  //机械手運行AWC
                          .Run(PlaceStep.LiftUpWafer, NotifyPMPlaceWafer, WaitPMWaferLiftUp, _delay_30s, () => { _pmModule.RecipeCtrl.SetTouchDownParam(_pmModule.ChamberType != JetChamber.With_Heater); }) //PM顶针伸出，接住Place的Wafer
                          .Delay(PlaceStep.PlaceDelay, _placeDelayTime) //机械手继续运动
                          .Run(PlaceStep.ArmRetract, ArmRetract, WaitRobotRetractDone, _delay_30s)      //机械手Retract
                          .Run(PlaceStep.SavePlaceData, RecordAWCData, NullFun, 600*1000)       //记录PLACE时的AWC数值
                          .Run(PlaceStep.ClosePMSlitDoor, ClosePMSlitDoor, ClosePMSlitDoorIsOK, 600*1000) //关闭TM MF与PM之间的门
                          .End(PlaceStep.NotifyDone, NotifyPMDone, _delay_50ms);
                    break;
                case JetChamber.JetPM2: case JetChamber.JetPM3:
                    // Pressure is checked after PMPrepare and before the door opens. The wafer is
                    // booked in WaitPlaceDone, and the door close waits for PLCIsReadyOK. The AWC
                    // query, record and limit check run only when _queryAwc is set.
                    Runner.Wait(PlaceWithHeaterStep.WaitPMReady, () => { return _pmModule.IsIdle; }, _delay_60s)  //等待PM的状态可以传片
                          .RunIf(PlaceWithHeaterStep.PreRotation, _JetTM.PreRotateModules.ContainsKey(_targetModule), RotateArm, WaitRotateDone, 600*1000) //PM1 PM2前特殊位置预旋转
                          .Run(PlaceWithHeaterStep.PMPrepare, ModulePrepare, IsModulePrepareReady, _delay_60s)
                          .Wait(PlaceWithHeaterStep.WaitPressreStable, TMPMPressureIsOK, _delay_60s) //等待PM 和TM 压力一致
                          .Run(PlaceWithHeaterStep.OpenPMSlitDoor, OpenPMSlitDoor, OpenPMSlitDoorIsOK, 600 * 1000)//先打开TM MF与PM之间的门
                          .Run(PlaceWithHeaterStep.Placing, Placing, WaitPlaceDone, 600*1000) //将Place命令发送至TM MF
                          .RunIf(PlaceWithHeaterStep.QueryAWC, _queryAwc, QueryAWC, WaitRobotQueryDone, _delay_1s)   //将AWC命令发送至TM MF
                          .RunIf(PlaceWithHeaterStep.SavePlaceData, _queryAwc, RecordAWCData, NullFun, 600*1000)    //记录PLACE时的AWC数值
                          .Wait(PlaceWithHeaterStep.WaitPLCReady, PLCIsReadyOK, 600*1000)                     //TM MF缩回以后，就可以关闭门了
                          .Run(PlaceWithHeaterStep.ClosePMSlitDoor, ClosePMSlitDoor, ClosePMSlitDoorIsOK,600*1000) //关闭TM MF与PM之间的门
                          .RunIf(PlaceWithHeaterStep.CheckAwc, _queryAwc, CheckAwc, 200) //检查AWC是否高于Alarm的最大值
                          .End(PlaceWithHeaterStep.NotifyDone, NotifyPMDone, _delay_50ms);
                    break;
            }

            return Runner.Status;
        }

        private bool TMPMPressureIsOK()
        {
            // In ATM mode both the TM and the target module must report atmosphere. Otherwise the
            // pressure difference must stay one unit below the configured maximum: with a maximum
            // of 10, PM 5.0 and TM 13.5 give 8.5 < 9 and pass, while a difference of exactly 9
            // fails.
            if (RouteManager.IsATMMode)
            {
                return _JetTM.IsTMATM && _JetTM.IsModuleATM(_targetModule);
            }
            else
            {
                if (Math.Abs(_pmModule.ChamberPressure - _JetTM.ChamberPressure) < maxPressureDifference - 1)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        private bool OpenPMSlitDoor()
        {
            // The command result is not used; the following OpenPMSlitDoorIsOK wait decides when
            // the door counts as open.
            _JetTM.TurnMFSlitDoor(_targetModule, true, out var errorMsg);
            return true;
        }

        private bool OpenPMSlitDoorIsOK()
        {
            return _JetTM.IsPMSlitdoorOpened(_targetModule);
        }

        private bool ClosePMSlitDoor()
        {
            return _JetTM.TurnMFSlitDoor(_targetModule, false, out var errorMsg);
        }

        private bool ClosePMSlitDoorIsOK()
        {
            return _JetTM.IsPMSlitdoorClosed(_targetModule);
        }

        private bool ModulePrepare()
        {
            _pmModule.PostMsg(PMEntity.MSG.PreparePlace);
            return true;
        }

        private bool IsModulePrepareReady()
        {
            return _pmModule.Status == PMEntity.PMStatus.Ready_For_Place;
        }

        private bool RotateArm()
        {
            // The PM is sent PreparePlace here as well as in the later PMPrepare step. The arm
            // then goes to the pre-rotate position mapped for this PM, at slot 0.
            _pmModule.PostMsg(PMEntity.MSG.PreparePlace);
            return _robot.Goto(_JetTM.PreRotateModules[_targetModule], 0, _hand);
        }

        private bool WaitRotateDone()
        {
            RState state = _robot.Status;

            // Running keeps the step waiting and Idle ends it; any other status stops the runner
            // with that status in the message.
            if (state == RState.Running)
            {
                return false;
            }
            else if (state == RState.Idle)
            {
                return true;
            }
            else //Abort or Failed
            {
                Runner.Stop($"TM Robot Rotate Arm failed, {state}");
                return true;
            }
        }

        private bool Placing()
        {
            // Both PM transfer checks must hold before the robot is commanded; if either fails,
            // the runner is stopped instead of sending Place.
            if (!_jetPM.IsAllowRobotTransfer)
            {
                Runner.Stop($"不允许Place,传片位置信号不满足");
                return false;
            }

            if (!_jetPM.PreparePlaceIsOK())
            {
                Runner.Stop($"不允许Place,传片位置信号满足,但不在Position1");
                return false;
            }

            // Start time for the offset record written later by RecordAWCData.
            _starttime = DateTime.Now;
            return _robot.Place(_targetModule, _targetSlot, _hand);
        }

        private bool WaitPlaceDone()
        {
            RState state = _robot.Status;
            if (state == RState.Running)
            {
                // The step's own limit is 600 s, so this PlaceTimeout check is what bounds a
                // running place. On expiry it creates a duplicated wafer for the hand and target
                // slot and stops the runner.
                if (Runner.StepElapsedMS > _placingTimeout)
                {
                    WaferManager.Instance.CreateDuplicatedWafer(ModuleName.TM, (int)_hand, _targetModule, _targetSlot);
                    Runner.Stop($"TM Robot place wafer to {_targetModule} timeout, {_placingTimeout}ms");
                    return true;
                }
                return false;
            }
            else if (state == RState.Idle)
            {
              
                // Idle alone is not enough: the wafer is booked into the PM only if the TM also
                // reports its arm is not extended into the module. Otherwise a duplicated wafer is
                // created and the runner stops.
                if (_JetTM.TMRobotNotExtendModule(_targetModule))
                {
                    WaferManager.Instance.WaferMoved(ModuleName.TM, (int)_hand, _targetModule, _targetSlot);
                    return true;
                }

                WaferManager.Instance.CreateDuplicatedWafer(ModuleName.TM, (int)_hand, _targetModule, _targetSlot);
                Runner.Stop($"TM Robot Place failed, {state}");
                return true;
            }
            else //Abort or Failed
            {
                WaferManager.Instance.CreateDuplicatedWafer(ModuleName.TM, (int)_hand, _targetModule, _targetSlot);
                Runner.Stop($"TM Robot Place failed, {state}");
                return true;
            }
        }

        private bool ArmExtend()
        {
            return _robot.PlaceExtend(_targetModule, _targetSlot, _hand);
        }

        private bool ArmRetract()
        {
            return _robot.PlaceRetract(_targetModule, _targetSlot, _hand);
        }

        private bool QueryAWC()
        {
            // When AWC is off, both the query and its wait return true at once, so the QueryAWC
            // step in the heater chain passes without a robot command.
            if (!_queryAwc)
            {
                return true;
            }
            return _robot.QueryAwc();
        }

        private bool WaitRobotExtendDone()
        {
            RState state = _robot.Status;
            if (state == RState.Running)
            {
                return false;
            }
            else if (state == RState.Idle)
            {
                return true;
            }
            else //Abort or Failed
            {
                Runner.Stop($"TM Robot Place Extend failed, {state}");
                return true;
            }
        }

        private bool RecordAWCData()
        {
            if (!_queryAwc)
            {
                return true;
            }
            // Reads the wafer from the PM slot, so this must follow the step that books the wafer
            // there. The origin is recorded as LP plus the origin station.
            string origin = "LP" + WaferManager.Instance.GetWafer(_targetModule, _targetSlot).OriginStation;       //需求更改：记录LP，不记录LP+CH
            int orginSlot = WaferManager.Instance.GetWafer(_targetModule, _targetSlot).OriginSlot;
            // Stores the robot's X, Y and D offsets under a fresh GUID, with the place start time
            // and the current time.
            OffsetDataRecorder.RecordOffsetData(Guid.NewGuid().ToString(), ModuleName.TM, 0, _targetModule, _targetSlot, origin, orginSlot, _hand, MECF.Framework.Common.CommonData.RobotAction.Place, _robot.Offset_X, _robot.Offset_Y, _robot.Offset_D, _starttime, DateTime.Now);
            return true;
        }

        private bool WaitRobotQueryDone()
        {
            if (!_queryAwc)
            {
                return true;
            }
            RState state = _robot.Status;
            if (state == RState.Running)
            {
                return false;
            }
            else if (state == RState.Idle)
            {
                return true;
            }
            else //Abort or Failed
            {
                Runner.Stop($"TM Robot Query Awc failed, {state}");
                return true;
            }
        }

        private bool NotifyPMPlaceWafer()
        {
            _pmModule.PostMsg(PMEntity.MSG.LiftUpWafer);
            return true;
        }

        private bool WaitPMWaferLiftUp()
        {
            // Once the PM reports Exchange_Ready, tracking moves the wafer from the hand to the PM
            // slot before the arm retracts.
            if (_pmModule.Status == PMEntity.PMStatus.Exchange_Ready)
            {
                WaferManager.Instance.WaferMoved(ModuleName.TM, (int)_hand, _targetModule, _targetSlot);
                return true;
            }

            // After 10000 ms without Exchange_Ready, a duplicated wafer is created and the runner
            // is stopped.
            if (Runner.StepElapsedMS > _liftPinTimeout)
            {
                WaferManager.Instance.CreateDuplicatedWafer(ModuleName.TM, (int)_hand, _targetModule, _targetSlot);
                Runner.Stop($"Wait {_targetModule} Lift Pin Up timeout, {Runner.StepElapsedMS}");
            }
            return false;
        }

        private bool WaitRobotRetractDone()
        {
            RState state = _robot.Status;

            if (state == RState.Running)
            {
                return false;
            }
            else if (state == RState.Idle)
            {
                return true;
            }
            else //Abort or Failed
            {
                Runner.Stop($"TM Robot Place Retract failed, {state}");
                return true;
            }
        }

        private bool NotifyPMDone()
        {
            // Last step of both chains; posts PlaceReady to the PM.
            _pmModule.PostMsg(PMEntity.MSG.PlaceReady);
            return true;
        }

        private bool PLCIsReadyOK()
        {
            // True once the TM reports its arm is not extended into the target module; the
            // JetPM2/JetPM3 chain waits on this before closing the door.
            return _JetTM.TMRobotNotExtendModule(_targetModule);
        }

        public void Abort()
        {

        }

        bool CheckAwc()
        {
            // Only X and Y are compared, by absolute value, against TM.EnterPMAWCAlarmLimit; the D
            // offset is not checked. With a limit of 500, an X of -620 gives 620 > 500 and stops
            // the routine. This runs after the door has closed and the wafer is already booked
            // into the PM.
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
    }
}
