/*
 * Moves a wafer from a process module slot onto a TM robot hand as a step-by-step routine. Start
 * checks the robot, the head item of the move queue, the source PM and the wafer's state, then
 * loads timeouts and limits from system config and starts the Runner. Monitor is polled after that
 * and drives the Runner through one of two step chains, chosen by the PM's chamber type. Wafer
 * tracking changes inside the wait methods: the wafer is moved to the hand on success, or
 * duplicated between the PM slot and the hand on timeout or failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Venus_RT.Devices;
using Venus_RT.Modules.PMs;
using MECF.Framework.Common.CommonData;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.SubstrateTrackings;
using Torrozo.Core.Common;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.Util;
using Torrozo.Sorter.Common;
using MECF.Framework.Common.Schedulers;
using Venus_Core;
using MECF.Framework.Common.DBCore;

namespace Venus_RT.Modules.TM
{
    /// <summary>
    /// Start stores the target module, slot, hand and PM references, and Monitor and every step
    /// method read them, so Start must succeed before Monitor is polled.
    /// </summary>
    class MFPMPickRoutine : ModuleRoutineBase, IRoutine
    {

        #region [ Enums ]
        /// <summary>
        /// Step identifiers for the Normal chamber chain, where the arm extends and retracts in
        /// separate steps and the PM lowers the wafer in between.
        /// </summary>
        enum PickStep
        {
            WaitPMReady,
            OpenPMSlitDoor,
            PMPrepare,
            ArmExtend,
            QueryAWC,
            DropDownWafer,
            PickDelay,
            ArmRetract,
            SavePickeData,
            ClosePMSlitDoor,
            CheckAWC,
            NotifyDone,
        }
        /// <summary>
        /// Step identifiers for the JetPM2/JetPM3 chain, where the pressure check comes before the
        /// slit door opens and a single robot pick command does the transfer.
        /// </summary>
        enum PickStepWithHeater
        {
            WaitPMReady,
            PMPrepare,
            WaitPressreStable,
            OpenPMSlitDoor,
            Picking,
            QueryAWC,
            SavePickeData,
            ClosePMSlitDoor,
            WaitPLCReady,
            CheckAWC,
            NotifyDone,
        }
        #endregion

        #region [ Member Variables ]

        private readonly JetTM _JetTM;
        private JetPMBase _jetPM;
        private readonly ITransferRobot _robot;
        /// <summary>
        /// Start reads this for each pick from the target module's PickDelayTime config; it is the
        /// Delay step between the drop-down and the arm retract in the Normal chain.
        /// </summary>
        private int _pickDelayTime;
        /// <summary>
        /// Start overwrites this with TM.PickTimeout in seconds times 1000, so the 20 s default
        /// applies only until the first Start.
        /// </summary>
        private int _pickingTimeout = 20 * 1000; // 20s
        /// <summary>
        /// Fixed limit for the PM to report Exchange_Ready after DropDownWafer; no config key is
        /// read for it.
        /// </summary>
        private int _liftPinTimeout = 10 * 1000; // 10s

        /// <summary>
        /// Seconds, multiplied by 1000 for the final NotifyDone step of the heater chain; it is
        /// reloaded from config only under the Sim config type, so otherwise it keeps its value of
        /// 1 (1000 ms).
        /// </summary>
        private int _robotPickDelayTime = 1; //s

        private ModuleName _targetModule;
        private PMEntity _pmModule;
        private int _targetSlot;
        private Hand _hand;
        private DateTime _starttime;
        /// <summary>
        /// True when TM.QueryAWCOption is 1 or 3; the constructor sets it and each Start reads it
        /// again, so a config change applies from the next pick.
        /// </summary>
        private bool _queryAwc;
        /// <summary>
        /// Limit for the absolute TM/PM pressure difference; TMPMPressureIsOK compares against this
        /// value minus 1.
        /// </summary>
        double maxPressureDifference;
        /// <summary>
        /// AWC alarm limit read from TM.EnterPMAWCAlarmLimit; CheckAwc compares the absolute X and
        /// Y offsets against it, and its messages give the unit as um.
        /// </summary>
        private int _robotTransferAWCOffset;

        #endregion

        #region [ Methods/Functions : Constructor/Destructor, Private ]
        public MFPMPickRoutine(JetTM tm, ITransferRobot robot) : base(ModuleName.TM)
        {
            _JetTM = tm;
            _robot = robot;
            Name = "Pick from PM";
            // Same option test as in Start, so _queryAwc has a value even before the first Start.
            if (SC.GetValue<int>("TM.QueryAWCOption") == 1 || SC.GetValue<int>("TM.QueryAWCOption") == 3 )
            {
                _queryAwc = true;
            }
            else
            {
                _queryAwc= false;
            }
        }

        #endregion

        #region [ Methods/Functions : Public ]

        public RState Start(params object[] objs)
        {
            // Every other check is skipped when the robot is not homed.
            if (!_robot.IsHomed)
            {
                LOG.Write(eEvent.ERR_TM, Module, "TM Robot is not homed, please home it first");
                return RState.Failed;
            }

            // objs[0] must be a Queue<MoveItem>; Peek reads only the head item and leaves it in
            // the queue.
            Queue<MoveItem> movementItems = (Queue<MoveItem>)objs[0];
            if (!Singleton<WaferManager>.Instance.CheckDuplicatedWafersBeforeMove(movementItems))
            {
                return RState.Failed;
            }

            MoveItem item = movementItems.Peek();
            _targetModule = item.SourceModule;
            _targetSlot = item.SourceSlot;
            _hand = item.RobotHand;

            // The source must be a PM that is installed; the PM entity and the JetPMBase device
            // are looked up again on every Start.
            if (ModuleHelper.IsPm(_targetModule) && ModuleHelper.IsInstalled(_targetModule))
            {
                _pmModule = Singleton<RouteManager>.Instance.GetPM(_targetModule);
                _jetPM = DEVICE.GetDevice<JetPMBase>(_targetModule.ToString());
            }
            else
            {
                LOG.Write(eEvent.ERR_TM, Module, $"Invalid target module : {_targetModule} for picking action");
                return RState.Failed;
            }

            // The hand enum is cast to int and used as the TM slot index in every WaferManager
            // call.
            if (Singleton<WaferManager>.Instance.CheckHasWafer(ModuleName.TM, (int)_hand))
            {
                LOG.Write(eEvent.ERR_TM, Module, $"Cannot pick as TM Robot Arm: {_hand} already has a wafer");
                return RState.Failed;
            }

            if (Singleton<WaferManager>.Instance.CheckNoWafer(_targetModule, _targetSlot))
            {
                // Slots are zero-based inside the code and shown one-based in messages.
                LOG.Write(eEvent.ERR_TM, Module, $"Cannot pick as {_targetModule} Slot {_targetSlot + 1} has no wafer");
                return RState.Failed;
            }

            var wafer = Singleton<WaferManager>.Instance.GetWafer(_targetModule, _targetSlot);
            // A chucked wafer is refused before any motion is posted.
            if (wafer.ChuckState== EnumWaferChuckStatus.Chucked)
            {
                LOG.Write(eEvent.ERR_TM, Module, $"Cannot pick the wafer in {_targetModule}as the wafer is chucked");
                return RState.Failed;
            }

            LOG.Write(eEvent.EVENT_WAFER_BEGIN_MOVE, ModuleName.TM, $"{wafer.WaferOrigin} will be move from {_targetModule} {_targetSlot + 1} to TM Robot {_hand}");

            Reset();
            // For example, TM.PickTimeout = 20 gives 20000 ms, which WaitPickDone compares with
            // the step's elapsed time.
            this._pickingTimeout = SC.GetValue<int>("TM.PickTimeout") * 1000;
            _pickDelayTime = SC.GetValue<int>($"{_targetModule}.PickDelayTime");
            _robotTransferAWCOffset = SC.GetValue<int>("TM.EnterPMAWCAlarmLimit");
            maxPressureDifference = SC.GetValue<double>("System.PMTMMaxPressureDifference");
            // Outside Sim, _robotPickDelayTime keeps whatever value it already had.
            if (RtInstance.ConfigType == ConfigType.Sim)
            {
                _robotPickDelayTime = SC.GetValue<int>("TM.RobotPickDelayTime");
            }

            if (SC.GetValue<int>("TM.QueryAWCOption") == 1 || SC.GetValue<int>("TM.QueryAWCOption") == 3)
            {
                _queryAwc = true;
            }
            else
            {
                _queryAwc = false;
            }

            return Runner.Start(Module, $"Pick from {_targetModule}");
        }

        public RState Monitor()
        {
            
            // The chamber type is read on every poll; a type matched by neither case adds no
            // steps, and Runner.Status is returned as it is.
            var chamberType = _pmModule.ChamberType;
            switch (chamberType)
            {
                case JetChamber.Normal:
                    // QueryAWC runs in this chain whether the option is set or not, but when
                    // _queryAwc is false, QueryAWC and WaitRobotQueryDone return true at once; the
                    // wafer is recorded as moved when the PM reaches Exchange_Ready, before the
                    // arm retracts.
                    Runner.Wait(PickStep.WaitPMReady, () => _pmModule.IsIdle, _delay_60s)
                    .Run(PickStep.OpenPMSlitDoor, OpenPMSlitDoor, OpenPMSlitDoorIsOK, 10 * 60 * 1000)
                    .Run(PickStep.PMPrepare, PMPrepare, IsPMPrepareReady, 10 * 60 * 1000)
                    .Run(PickStep.ArmExtend, ArmExtend, WaitRobotExtendDone, 10 * 60 * 1000)
                    .Run(PickStep.QueryAWC, QueryAWC, WaitRobotQueryDone, _delay_1s)
                    .Run(PickStep.DropDownWafer, NotifyPMPickWafer, WaitPMWaferDropDown, 10 * 60 * 1000)
                    .Delay(PickStep.PickDelay, this._pickDelayTime)
                    .Run(PickStep.ArmRetract, ArmRetract, WaitRobotRetractDone, 10 * 60 * 1000)
                    .Run(PickStep.ClosePMSlitDoor, ClosePMSlitDoor, ClosePMSlitDoorIsOK, 10 * 60 * 1000)
                    .End(PickStep.NotifyDone, NotifyPMDone, _delay_50ms);
                    break;
                case JetChamber.JetPM2:
                case JetChamber.JetPM3:
                    // The RunIf steps are skipped when _queryAwc is false; WaitPLCReady holds the
                    // door close until the TM reports the robot is no longer extended into the
                    // module, and CheckAwc runs after the door closes with a 200 ms limit.
                    Runner.Wait(PickStepWithHeater.WaitPMReady, () => _pmModule.IsIdle, _delay_60s)
                    .Run(PickStepWithHeater.PMPrepare, PMPrepare, IsPMPrepareReady, 10 * 60 * 1000)
                    .Wait(PickStepWithHeater.WaitPressreStable, TMPMPressureIsOK, _delay_60s)
                    .Run(PickStepWithHeater.OpenPMSlitDoor, OpenPMSlitDoor, OpenPMSlitDoorIsOK, 10 * 60 * 1000)
                    .Run(PickStepWithHeater.Picking, Picking, WaitPickDone, 10 * 60 * 1000)
                    .RunIf(PickStepWithHeater.QueryAWC, _queryAwc, QueryAWC, WaitRobotQueryDone, 10 * 60 * 1000)
                    .RunIf(PickStepWithHeater.SavePickeData, _queryAwc, RecordAWCData, NullFun, 10 * 60 * 1000)
                    .Wait(PickStepWithHeater.WaitPLCReady, PLCIsReadyOK, 10 * 60 * 1000)
                    .Run(PickStepWithHeater.ClosePMSlitDoor, ClosePMSlitDoor, ClosePMSlitDoorIsOK, 10 * 60 * 1000)
                    .RunIf(PickStepWithHeater.CheckAWC, _queryAwc, CheckAwc, 200)
                    .End(PickStepWithHeater.NotifyDone, NotifyPMDone, _robotPickDelayTime * 1000);
                    break;
            }
            
            return Runner.Status;
        }

        /// <summary>
        /// In ATM mode, both the TM and the target must be at atmosphere. Otherwise, with a limit
        /// of 5 and a PM at 10: a TM at 7 gives a difference of 3, which is under 4, so true; a TM
        /// at 6 gives 4, which is not under 4, so false.
        /// </summary>
        private bool TMPMPressureIsOK()
        {

            if (RouteManager.IsATMMode)
            {
                return _JetTM.IsTMATM && _JetTM.IsModuleATM(_targetModule);
            }
            else if (Math.Abs(_pmModule.ChamberPressure - _JetTM.ChamberPressure) < (maxPressureDifference - 1))
            {
                return true;
            }
            {
                return false;
            }
        }

        bool PMPrepare()
        {
            // The message is asynchronous; IsPMPrepareReady polls until the PM status becomes
            // Ready_For_Pick.
            _pmModule.PostMsg(PMEntity.MSG.PreparePick);
            return true;
        }

        bool OpenPMSlitDoor()
        {
            // The out value is discarded; the step goes by the return value and by
            // OpenPMSlitDoorIsOK polling the door sensor.
            return _JetTM.TurnMFSlitDoor(_targetModule,true,out _);
        }

        bool OpenPMSlitDoorIsOK()
        {
            return _JetTM.IsPMSlitdoorOpened(_targetModule);
        }

        bool ClosePMSlitDoor()
        {
            return _JetTM.TurnMFSlitDoor(_targetModule, false, out _);
        }

        bool ClosePMSlitDoorIsOK()
        {
            return _JetTM.IsPMSlitdoorClosed(_targetModule);
        }

        bool IsPMPrepareReady()
        {
            return _pmModule.Status == PMEntity.PMStatus.Ready_For_Pick;
        }

        bool Picking()
        {
            // Both PM transfer interlocks are checked before the robot moves; on failure the
            // Runner is stopped with a message and false is returned.
            if (_jetPM.IsAllowRobotTransfer == false)
            {
                Runner.Stop($"不允许Pick,传片位置信号不满足");
                return false;
            }
            if (_jetPM.PreparePlaceIsOK()==false)
            {
                Runner.Stop($"不允许Pick,传片位置信号满足,但不在Position1");
                return false;
            }
            // Taken just before the pick command; RecordAWCData uses it as the start time of the
            // offset record.
            _starttime=DateTime.Now;
            return _robot.Pick(_targetModule, _targetSlot, _hand);
            
        }

        /// <summary>
        /// The pick timeout counts from the start of the step; on timeout or on any status other
        /// than Running or End, the wafer is duplicated in both places, the Runner is stopped, and
        /// true is returned so that polling ends.
        /// </summary>
        bool WaitPickDone()
        {
            if (_robot.Status == RState.Running)
            {
                if (Runner.StepElapsedMS > _pickingTimeout)
                {
                    Singleton<WaferManager>.Instance.CreateDuplicatedWafer(_targetModule, _targetSlot, ModuleName.TM, (int)_hand);
                    Runner.Stop($"TM Robot Picking {_targetModule} wafer timeout, {_pickingTimeout}");
                    return true;
                }
                return false;
            }
            else if (_robot.Status == RState.End)
            {
                Singleton<WaferManager>.Instance.WaferMoved(_targetModule, _targetSlot, ModuleName.TM, (int)_hand);
                return true;
            }
            else
            {
                Singleton<WaferManager>.Instance.CreateDuplicatedWafer(_targetModule, _targetSlot, ModuleName.TM, (int)_hand);
                Runner.Stop($"TM Robot Picking failed, {_robot.Status}");
                return true;
            }
        }

        bool ArmExtend()
        {
            return _robot.PickExtend(_targetModule, _targetSlot, _hand);
        }

        bool ArmRetract()
        {
            return _robot.PickRetract(_targetModule, _targetSlot, _hand);
        }

        /// <summary>
        /// End completes the step; any status other than Running or End stops the Runner and
        /// returns true.
        /// </summary>
        bool WaitRobotExtendDone()
        {
            if (_robot.Status == RState.Running)
            {
                return false;
            }
            else if (_robot.Status == RState.End)
            {
                return true;
            }
            else
            {
                Runner.Stop($"TM Robot Pick Extend failed, {_robot.Status}");
                return true;
            }
        }

        bool PLCIsReadyOK()
        {
            return _JetTM.TMRobotNotExtendModule(_targetModule);
        }

        bool QueryAWC()
        {
            if (!_queryAwc)
            {
                return true;
            }
            return _robot.QueryAwc();
        }

        /// <summary>
        /// A status other than Running or End after the AWC query stops the Runner.
        /// </summary>
        bool WaitRobotQueryDone()
        {
            if (!_queryAwc)
            {
                return true;
            }
            if (_robot.Status == RState.Running)
            {
                return false;
            }
            else if (_robot.Status == RState.End)
            {
                return true;
            }
            else
            {
                Runner.Stop($"TM Robot Query Awc failed, {_robot.Status}");
                return true;
            }
        }

        /// <summary>
        /// Reads the wafer that is now on the hand, so it depends on WaitPickDone having moved it.
        /// The carrier string is "LP" plus the wafer's origin station. The record gets a new Guid
        /// and holds the X, Y and D offsets, the time from Picking and the current time.
        /// </summary>
        bool RecordAWCData()
        {
            if (!_queryAwc)
            {
                return true;
            }
            string Carrier = $"LP{Singleton<WaferManager>.Instance.GetWafer(ModuleName.TM, (int)_hand).OriginStation}";
            int CarrierIndex = Singleton<WaferManager>.Instance.GetWafer(ModuleName.TM, (int)_hand).OriginSlot;

            OffsetDataRecorder.RecordOffsetData(Guid.NewGuid().ToString(), ModuleName.TM, 0, _targetModule, _targetSlot, Carrier, CarrierIndex, _hand, RobotAction.fromPMToTM, _robot.Offset_X, _robot.Offset_Y, _robot.Offset_D, _starttime, DateTime.Now);
            return true;
        }

        /// <summary>
        /// For example, a limit of 1000 and an Offset_X of -1200 gives |−1200| = 1200 &gt; 1000, so
        /// the routine stops with the X message; Y is checked only when X passes.
        /// </summary>
        bool CheckAwc()
        {

            if (Math.Abs(_robot.Offset_X) > _robotTransferAWCOffset)
            {
                this.Stop($"Check AWC 失败， 当前 X AWC [{_robot.Offset_X}um], 高于Alarm最大值: [{_robotTransferAWCOffset}]um");
                return false;
            }
            if (Math.Abs(_robot.Offset_Y) > _robotTransferAWCOffset)
            {
                this.Stop($"Check AWC 失败， 当前 Y AWC [{_robot.Offset_Y}um], 高于Alarm最大值: [{_robotTransferAWCOffset}]um");
                return false;
            }
            return true;
        }
        /// <summary>
        /// Asks the PM to lower the wafer onto the extended blade; WaitPMWaferDropDown watches for
        /// the result.
        /// </summary>
        bool NotifyPMPickWafer()
        {
            _pmModule.PostMsg(PMEntity.MSG.DropDownWafer);
            return true;
        }

        /// <summary>
        /// Returns false both while waiting and on timeout; the timeout path duplicates the wafer
        /// and stops the Runner instead of returning true.
        /// </summary>
        bool WaitPMWaferDropDown()
        {
            if (_pmModule.Status == PMEntity.PMStatus.Exchange_Ready)
            {
                Singleton<WaferManager>.Instance.WaferMoved(_targetModule, _targetSlot, ModuleName.TM, (int)_hand);
                return true;
            }
            //pick wafer timeout
            else if (Runner.StepElapsedMS > _liftPinTimeout)
            {
                Singleton<WaferManager>.Instance.CreateDuplicatedWafer(_targetModule, _targetSlot, ModuleName.TM, (int)_hand);
                Runner.Stop($"Wait {_targetModule} Lift Pin down timeout, {Runner.StepElapsedMS}");
            }
            return false;
        }

        /// <summary>
        /// Same status handling as the extend wait, with a message that names the retract.
        /// </summary>
        bool WaitRobotRetractDone()
        {
            if (_robot.Status == RState.Running)
            {
                return false;
            }
            else if (_robot.Status == RState.End)
            {
                return true;
            }
            else
            {
                Runner.Stop($"TM Robot Pick Retract failed, {_robot.Status}");
                return true;
            }
        }

        /// <summary>
        /// Tells the PM that the pick has finished; the End step uses the method's true return to
        /// complete.
        /// </summary>
        bool NotifyPMDone()
        {
            // notify PM pick end
            _pmModule.PostMsg(PMEntity.MSG.PickReady);
            return true;
        }

        public void Abort()
        {
        }
        #endregion
    }

}
