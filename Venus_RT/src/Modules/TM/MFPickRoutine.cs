/*
 * Moves a wafer from a load lock slot onto a TM robot hand. Start reads the first entry of a queue
 * of moves. It checks that the robot is homed, that no wafers are duplicated, that the source is
 * an installed load lock, that the hand is empty and that the slot holds a wafer, then loads
 * timeouts and limits from settings. Monitor waits for the load lock to go idle and asks it to
 * prepare for the TM. It then waits for matching pressures, opens the slit door and picks.
 * Optionally it queries and checks AWC offsets around closing the door. Finally it turns the arm
 * toward the next module and tells the load lock the exchange is ready. Wafer tracking follows the
 * pick result: the wafer is moved on success, or recorded as duplicated on a timeout or failure.
 */
using System;
using System.Collections.Generic;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using Venus_Core;
using Venus_RT.Devices;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.DBCore;
using MECF.Framework.Common.CommonData;
using MECF.Framework.Common.SubstrateTrackings;
using MECF.Framework.Common.Schedulers;
using Torrozo.Sorter.Common;
using MECF.Framework.Common.Jobs;

namespace Venus_RT.Modules.TM
{
    internal class MFPickRoutine : ModuleRoutineBase, IRoutine
    {
        private enum PickStep
        {
            WaitModuleReady,
            ModulePrepare,
            WaitPressreStable,
            OpenSlitDoor,
            Picking,            
            QueryAwc,
            CloseSlitDoor,
            CheckAwc,
            PreRotationToPM,
            NotifyDone,
        }
        private readonly JetTM _JetTM;
        private readonly ITransferRobot _robot;

        private ModuleName _targetModule;
        private LLEntity _llModule;
        private int _targetSlot;
        private Hand _hand;

        private int _pickingTimeout = 20000;

        private SequenceLLInOutPath _sequencePattern = SequenceLLInOutPath.FIFO;
        private bool _bAutoMode = true;

        private DateTime _starttime;
        /// <summary>
        /// True only for the PickQueryAWC or ALL options. It is read in the constructor and again
        /// in Start, so a changed setting applies from the next pick.
        /// </summary>
        private bool _queryAwc = false;
        private double maxPressureDifference;
        /// <summary>
        /// Limit in um applied separately to the absolute X and Y offsets in CheckAwc.
        /// </summary>
        private int awcAlarmRange;
        /// <summary>
        /// Taken from the move item; on Cantor PreRotationToPM replaces it with the next module in
        /// its chain.
        /// </summary>
        private ModuleName _preRotationPM;

        public MFPickRoutine(JetTM tm, ITransferRobot robot) : base(ModuleName.TM)
        {
            _JetTM = tm;
            _robot = robot;
            Name = "Pick";
            if (SC.GetValue<int>("TM.QueryAWCOption") == (int)QueryAWCOption.PickQueryAWC || SC.GetValue<int>("TM.QueryAWCOption") == (int)QueryAWCOption.ALL)
            {
                _queryAwc = true;
            }else
            {
                _queryAwc = false;
            }
        }

        public RState Start(params object[] objs)
        {
            if (_robot.IsHomed == false)
            {
                LOG.Write(eEvent.ERR_TM_ROUTE, Module, $"TM Robot is not homed, please home it first");
                return RState.Failed;
            }

            // objs[0] must be a Queue<MoveItem>. Only its head is read, with Peek, so the queue is
            // left unchanged.
            Queue<MoveItem> q = (Queue<MoveItem>)objs[0];

            if (!WaferManager.Instance.CheckDuplicatedWafersBeforeMove(q))
            {
                return RState.Failed;
            }

            _targetModule = q.Peek().SourceModule;
            _targetSlot = q.Peek().SourceSlot;
            _hand = q.Peek().RobotHand;
            _preRotationPM = q.Peek().PreRotationModule;

            if (ModuleHelper.IsLoadLock(_targetModule) && ModuleHelper.IsInstalled(_targetModule))
            {
                _llModule = RouteManager.Instance.GetLL(_targetModule);
            }
            else
            {
                LOG.Write(eEvent.ERR_TM_ROUTE, Module, $"Invalid target module : {_targetModule} for picking action");
                return RState.Failed;
            }

            // The hand value doubles as the TM slot index in wafer tracking.
            if (WaferManager.Instance.CheckHasWafer(ModuleName.TM, (int)_hand))
            {
                LOG.Write(eEvent.ERR_TM_ROUTE, Module, $"Cannot pick as TM Robot Arm: {_hand} already has a wafer");
                return RState.Failed;
            }

            if (WaferManager.Instance.CheckNoWafer(_targetModule, _targetSlot))
            {
                // Slots are zero-based; messages show them plus one.
                LOG.Write(eEvent.ERR_TM_ROUTE, Module, $"Cannot pick as {_targetModule} Slot {_targetSlot + 1} has no wafer");
                return RState.Failed;
            }

            Reset();

            // Seconds to milliseconds. WaitPickDone enforces this limit itself, inside the step's
            // own 60 s bound.
            _pickingTimeout = SC.GetValue<int>($"TM.PickTimeout") * 1000;

            _sequencePattern = RouteManager.Instance.LLInOutPath;
            _bAutoMode = RouteManager.Instance.IsAutoMode;
            awcAlarmRange = SC.GetValue<int>("TM.EnterLLAWCAlarmLimit");
            maxPressureDifference = SC.GetValue<double>("System.TMLLMaxPressureDifference");
            if (SC.GetValue<int>("TM.QueryAWCOption") == (int)QueryAWCOption.PickQueryAWC || SC.GetValue<int>("TM.QueryAWCOption") == (int)QueryAWCOption.ALL)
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
            // The QueryAwc step runs with the door still open and CheckAwc after it closes, so a
            // bad offset is reported only once the door is shut. Both steps are skipped when
            // _queryAwc is false.
            Runner.Wait(PickStep.WaitModuleReady, () => _llModule.IsIdle, _delay_3m)
                .Run(PickStep.ModulePrepare, ModulePrepare, IsModulePrepareReady, _defaultDuration)
                .Wait(PickStep.WaitPressreStable, TMLLPressureIsOK, _delay_3m)
                .Run(PickStep.OpenSlitDoor, OpenSlitDoor, IsSlitDoorOpen, _delay_30s)
                .Run(PickStep.Picking, Picking, WaitPickDone, _delay_60s)
                .RunIf(PickStep.QueryAwc, _queryAwc, QueryAwc, WaitQueryDoneAndRecord,_delay_30s)
                .Run(PickStep.CloseSlitDoor, CloseSlitDoor, IsSlitDoorClosed, _delay_30s)
                .RunIf(PickStep.CheckAwc, _queryAwc, CheckAwc)
                .Run(PickStep.PreRotationToPM, PreRotationToPM, WaitRotateDone, _delay_60s)
                .End(PickStep.NotifyDone, NotifyLLDone, _delay_50ms);

            return Runner.Status;
        }

        private bool ModulePrepare()
        {
            _llModule.PostMsg(LLEntity.MSG.Prepare_TM);

            return true;
        }

        private bool TMLLPressureIsOK()
        {
            if (RouteManager.IsATMMode)
            {
                // In ATM mode both the TM and the load lock must be at atmosphere, and the
                // pressure difference is not checked.
                return _JetTM.IsTMATM && _JetTM.IsModuleATM(_targetModule);
            }

            double llPressure = 0;
            if(_targetModule == ModuleName.LLA)
            {
                llPressure = _JetTM.LLAPressure;
            }else if(_targetModule == ModuleName.LLB)
            {
                llPressure = _JetTM.LLBPressure;
            }
            // The gap must be strictly under the limit minus 2: with a limit of 10, an LL at 105
            // and a TM at 100 pass, while 108 and 100 do not.
            if (Math.Abs(llPressure - _JetTM.ChamberPressure) < maxPressureDifference -2)
            {
                return true;
            }

            return false;
        }

        private bool IsModulePrepareReady()
        {
            return _llModule.Status == LLEntity.LLStatus.Ready_For_TM;
        }

        private bool OpenSlitDoor()
        {
            string msg;

            return _JetTM.TurnMFSlitDoor(_targetModule, true, out msg);
        }


        private bool CloseSlitDoor()
        {
            string msg;
            return _JetTM.TurnMFSlitDoor(_targetModule, false, out msg);
        }


        private bool IsSlitDoorOpen()
        {
            // Any target other than LLA is treated as LLB.
            if (_targetModule == ModuleName.LLA)
            {
                if (_JetTM.IsLLASlitDoorOpen)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            } else
            {
                if (_JetTM.IsLLBSlitDoorOpen)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        private bool IsSlitDoorClosed()
        {
            if (_targetModule == ModuleName.LLA)
            {
                return _JetTM.IsLLASlitDoorClosed;
            }
            else
            {
                return _JetTM.IsLLBSlitDoorClosed;
            }
        }

        private bool Picking()
        {
            // Start time kept for the offset record written in WaitQueryDoneAndRecord.
            _starttime = DateTime.Now;
            return _robot.Pick(_targetModule, _targetSlot, _hand);
        }

        private bool WaitPickDone()
        {
            if (_robot.Status == RState.Running)
            {
                // When the pick overruns, the wafer is recorded in both the source slot and the
                // hand, and the routine stops. Returning true only ends the poll.
                if (Runner.StepElapsedMS > _pickingTimeout)
                {
                    WaferManager.Instance.CreateDuplicatedWafer(_targetModule, _targetSlot, ModuleName.TM, (int)_hand);
                    Runner.Stop($"TM Robot Picking {_targetModule}.{_targetSlot + 1} wafer timeout, {_pickingTimeout}");
                    return true;
                }

                return false;
            }

            if (_robot.Status == RState.End)
            {
                // Only a clean End moves the tracked wafer from the slot to the hand.
                WaferManager.Instance.WaferMoved(_targetModule, _targetSlot, ModuleName.TM, (int)_hand);
                return true;
            }

            // Any other robot status is handled like a timeout: the wafer is duplicated and the
            // routine stops.
            WaferManager.Instance.CreateDuplicatedWafer(_targetModule, _targetSlot, ModuleName.TM, (int)_hand);
            Runner.Stop($"TM Robot Picking failed, {_robot.Status}");
            return true;
        }

        private bool QueryAwc()
        {
            if (!_queryAwc)
            {
                return true;
            }
            if (_robot.QueryAwc())
            {
                return true;
            }

            return false;
        }

        private bool WaitQueryDoneAndRecord()
        {
            if (!_queryAwc)
            {
                return true;
            }

            if (_robot.Status == RState.Running)
            {
                return false;
            }

            if (_robot.Status == RState.End)
            {
                // Reads the wafer now on the hand, which WaitPickDone has already moved. The
                // origin port is written as "LP" plus its station. The record uses a new GUID and
                // the robot's X, Y and D offsets, timed from the start of the pick to now.
                string originPortID = string.Format("LP{0}", WaferManager.Instance.GetWafer(ModuleName.TM, (int)_hand).OriginStation);
                int originSlot = WaferManager.Instance.GetWafer(ModuleName.TM, (int)_hand).OriginSlot;
                OffsetDataRecorder.RecordOffsetData(System.Guid.NewGuid().ToString(), _targetModule, _targetSlot, ModuleName.TM, 0, originPortID, originSlot, _hand, RobotAction.QueryAwc, _robot.Offset_X, _robot.Offset_Y, _robot.Offset_D, _starttime, DateTime.Now);
                return true;
            }

            Runner.Stop($"TM Robot Query Awc failed, {_robot.Status}");
            return true;
        }

        private bool CheckAwc()
        {
            // X is checked first, then Y, against the same limit: with a limit of 500, an X of
            // -600 fails and Y is not checked.
            if (Math.Abs(_robot.Offset_X) > awcAlarmRange)
            {
                Stop($"Check  AWC 失败， 当前 X AWC [{_robot.Offset_X}]um, 高于Alarm最大值: [{awcAlarmRange}]um");
                return false;
            }
            if (Math.Abs(_robot.Offset_Y) > awcAlarmRange)
            {
                Stop($"Check  AWC 失败， 当前 Y AWC [{_robot.Offset_Y}]um, 高于Alarm最大值: [{awcAlarmRange}]um");
                return false;
            }

            return true;
        }

        private bool PreRotationToPM()
        {
            // On Cantor the target shifts one step along PM5→PM6→PM7→PM8→LLB. Any other module
            // skips the rotation by returning true without a Goto. In other configurations the
            // robot goes to the stored module at slot 0.
            if (RtInstance.ConfigType == ConfigType.Cantor)
            {
                if(_preRotationPM == ModuleName.PM5)
                {
                    _preRotationPM = ModuleName.PM6;
                }
                else if(_preRotationPM == ModuleName.PM6)
                {
                    _preRotationPM = ModuleName.PM7;
                }
                else if(_preRotationPM == ModuleName.PM7)
                {
                    _preRotationPM = ModuleName.PM8;
                }
                else if (_preRotationPM == ModuleName.PM8)
                {
                    _preRotationPM = ModuleName.LLB;
                }
                else
                {
                    return true;
                }
            }
            return _robot.Goto(_preRotationPM, 0, _hand);
        }

        private bool WaitRotateDone()
        {
            if(_robot.Status == RState.Running)
            {
                return false;
            }
            else if(_robot.Status == RState.End)
            {
                return true;
            }
            Runner.Stop($"TM Robot Pre Rotate Arm failed, {_robot.Status}");
            return true;
        }

        private bool NotifyLLDone()
        {
            // Posted last, after the door is closed and the arm has rotated.
            _llModule.PostMsg(LLEntity.MSG.TM_Exchange_Ready, false);
            return true;
        }
        
        public void Abort()
        {
        }

    }
}
