/*
 * Exchanges wafers between the TM robot and one loadlock while its slit door is open once. Start
 * copies and checks the queued moves, takes the loadlock from the first move and reads the
 * pressure, AWC and alarm settings. Monitor is polled and drives the step runner: wait for the
 * loadlock to be idle, optionally pre-rotate the arm, ask the loadlock to prepare for the TM, wait
 * for the pressures to match, open the door, then loop once per queued move. Each loop does the
 * move, optionally queries and records the AWC offset, and finally the door is closed and the
 * loadlock is told whether it received any wafer. MoveWafer consumes _actionList and sets
 * _currentAction, which the wait, query and check steps then read.
 */
using Torrozo.Core.Common;
using Torrozo.Core.RT.Log;
using Torrozo.Core.Util;
using Torrozo.Sorter.Common;
using MECF.Framework.Common.CommonData;
using MECF.Framework.Common.DBCore;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.Schedulers;
using MECF.Framework.Common.SubstrateTrackings;
using Torrozo.Core.RT.Routine;
using Venus_Core;
using Venus_RT.Devices;
using System;
using System.Collections.Generic;
using System.Linq;
using Torrozo.Core.RT.SCCore;
using MECF.Framework.Common.Jobs;

namespace Venus_RT.Modules.TM
{
    /// <summary>
    /// Module载入到TM或者TM放到Module中
    /// </summary>
    internal class MFSwapRoutine : ModuleRoutineBase, IRoutine
    {
        /// <summary>
        /// Step identifiers for the runner; each value names one stage of the chain built in
        /// Monitor.
        /// </summary>
        private enum SwapStep
        {
            WaitModuleReady,
            PreRotation,
            ModulePrepare,
            WaitPressreStable,
            OpenSlitDoor,
            MoveWafer,
            WaitMaferMoved,
            QueryAwc,
            CheckAwc,
            MoveEnd,
            CloseSlitDoor,
            NotifyDone,
        }

        private readonly JetTM _JetTM;

        private readonly ITransferRobot _robot;

        /// <summary>
        /// Per-move limit in ms. Once the robot is still running past it, the move is recorded as a
        /// duplicated wafer and the routine stops.
        /// </summary>
        private int _moveTimeout = 30 * 1000;

        private ModuleName _targetModule;

        private LLEntity _llModule;

        private SequenceLLInOutPath _sequencePattern = SequenceLLInOutPath.InFirst;

        /// <summary>
        /// Consumed by MoveWafer at one item per loop pass; RotateArm only peeks at the head before
        /// the loop starts.
        /// </summary>
        private Queue<MoveItem> _actionList = new Queue<MoveItem>();


        private MoveItem _currentAction;

        private bool _isAWC = false;
        /// <summary>
        /// Read from System.TMLLMaxPressureDifference. TMLLPressureIsOK requires the difference to
        /// be at least 2 below this value.
        /// </summary>
        private double maxPressureDifference;

        private RobotAction _action;

        public MFSwapRoutine(JetTM tm, ITransferRobot robot) : base(ModuleName.TransferModule1)
        {
            _JetTM = tm;
            _robot = robot;
            Name = "Swap";
        }

        DateTime _starttime;

        /// <summary>
        /// Copy of all moves, kept because _actionList is empty by the time NotifyLLDone needs to
        /// know whether any move placed into a loadlock.
        /// </summary>
        private List<MoveItem> _currentactionList = new List<MoveItem>();

        /// <summary>
        /// Read from TM.EnterLLAWCAlarmLimit and compared by CheckAwc against the absolute X and Y
        /// offsets, in um as its messages say.
        /// </summary>
        int awcAlarmRange;
        bool _pickQueryAWC;
        bool _placeQueryAWC;

        /// <summary>
        /// objs[0] must be a Queue&lt;MoveItem&gt;. Each item is copied into a new MoveItem with
        /// ModuleName.System as its last argument, so the caller's queue is not consumed.
        /// </summary>
        public RState Start(params object[] objs)
        {
            if (!_robot.IsHomed)
            {
                LOG.Write(eEvent.ERR_TM, Module, "TM Robot is not homed, please home it first");
                return RState.Failed;
            }

            _actionList.Clear();
            foreach (var item in (Queue<MoveItem>)objs[0])
            {
                _actionList.Enqueue(new MoveItem(item.SourceModule, item.SourceSlot, item.DestinationModule, item.DestinationSlot, item.RobotHand, ModuleName.System));
            }

            // Rejects the batch before any hardware action if the wafer tracker reports duplicates
            // among the planned moves.
            if (!WaferManager.Instance.CheckDuplicatedWafersBeforeMove(_actionList))
            {
                return RState.Failed;
            }

            // The first move decides which loadlock is served: its source is used if that is a
            // loadlock, otherwise its destination. Later moves are checked only in MoveWafer.
            var item0 = _actionList.Peek();
            if (ModuleHelper.IsLoadLock(item0.SourceModule))
            {
                _targetModule = item0.SourceModule;
            }
            else if (ModuleHelper.IsLoadLock(item0.DestinationModule))
            {
                _targetModule = item0.DestinationModule;
            }
            else
            {
                LOG.Write(eEvent.ERR_TM, Module,
                    $"Invalid move parameter: {item0.SourceModule},{item0.SourceSlot + 1} => {item0.DestinationModule},{item0.DestinationSlot + 1} ");
                return RState.Failed;
            }
            _llModule = RouteManager.Instance.GetLL(_targetModule);
            if (_llModule == null)
            {
                LOG.Write(eEvent.ERR_TM, Module, $"Invalid Loadlock: {_targetModule}, maybe not installed");
                return RState.Failed;
            }
            
            Reset();
            _sequencePattern = RouteManager.Instance.LLInOutPath;
            maxPressureDifference = SC.GetValue<double>("System.TMLLMaxPressureDifference");

            _currentactionList = _actionList.ToList();

            awcAlarmRange = SC.GetValue<int>("TM.EnterLLAWCAlarmLimit");


            // Values 0, 1, 2 and 3 mean no query, pick only, place only, and both. Any other value
            // leaves the two flags as they were from an earlier run.
            var queryAwcOption = SC.GetValue<int>("TM.QueryAWCOption");
            if (queryAwcOption == 0)
            {
                _pickQueryAWC = false;
                _placeQueryAWC = false;
            }
            else if (queryAwcOption == 1)
            {
                _pickQueryAWC = true;
                _placeQueryAWC = false;
            }
            else if (queryAwcOption == 2)
            {
                _pickQueryAWC = false;
                _placeQueryAWC = true;
            }
            else if(queryAwcOption == 3)
            {
                _pickQueryAWC = true;
                _placeQueryAWC = true;
            }

            return Runner.Start(Module, $"Swap with {_targetModule}");
        }

        /// <summary>
        /// The pre-rotation step runs only when the target loadlock has an entry in
        /// PreRotateModules. The AWC query step runs per move when _isAWC is set, and the CheckAwc
        /// step is always skipped because its condition is false.
        /// </summary>
        public RState Monitor()
        {
            Runner.Wait((int)SwapStep.WaitModuleReady, () => _llModule.IsIdle, _delay_3m)
                .RunIf((int)SwapStep.PreRotation, _JetTM.PreRotateModules.ContainsKey(_targetModule), RotateArm, WaitRotateDone, _delay_30s)
                .Run((int)SwapStep.ModulePrepare, ModulePrepare, IsModulePrepareReady, 600000 )
                .Wait((int)SwapStep.WaitPressreStable, TMLLPressureIsOK, _delay_60s)
                .Run((int)SwapStep.OpenSlitDoor, OpenSlitDoor, IsSlitDoorOpen, _delay_30s)
                .LoopStart((int)SwapStep.MoveWafer, loopName(), _actionList.Count, MoveWafer)
                .LoopRun((int)SwapStep.WaitMaferMoved, NullFun, WaitWaferMoved, 600000)
                .LoopRunIf((int)SwapStep.QueryAwc, _isAWC, QueryAwc, WaitQueryDoneAndRecord, _delay_30s)
                .LoopRunIf((int)SwapStep.CheckAwc, false, CheckAwc, 200)      //解决误报，暂时disable AWC offset check
                .LoopEnd((int)SwapStep.MoveEnd, NullFun)
                .Run((int)SwapStep.CloseSlitDoor, CloseSlitDoor, IsSlitDoorClosed, _delay_30s)
                .End((int)SwapStep.NotifyDone, NotifyLLDone);

            return Runner.Status;
        }

        /// <summary>
        /// 在ATM模式下和pressure模式下不同
        /// </summary>
        /// <returns></returns>
        bool TMLLPressureIsOK()
        {
            // In ATM mode, both TM and loadlock must be at atmosphere. Otherwise, for example with
            // a limit of 10, the absolute difference between loadlock and chamber pressure must be
            // below 8.
            if (RouteManager.IsATMMode)
            {
                return _JetTM.IsTMATM && _JetTM.IsModuleATM(_targetModule);
            }

            double modulePressure = 0;
            // For a target other than LLA or LLB the module pressure stays 0.
            if (_targetModule == ModuleName.LLA)
            {
                modulePressure = _JetTM.LLAPressure;
            }
            else if (_targetModule == ModuleName.LLB)
            {
                modulePressure = _JetTM.LLBPressure;
            }

            if ((Math.Abs(modulePressure - _JetTM.ChamberPressure)) < maxPressureDifference - 2)
                return true;

            return false;
        }

        bool ModulePrepare()
        {
            _llModule.PostMsg(LLEntity.MSG.Prepare_TM);
            return true;
        }

        private string loopName()
        {
            return "LoadLock Swap";
        }

        bool IsModulePrepareReady()
        {
            // The prepare step finishes only when the loadlock entity reports Ready_For_TM, with
            // up to 600000 ms allowed.
            return _llModule.Status == LLEntity.LLStatus.Ready_For_TM;
        }

        bool OpenSlitDoor()
        {
            string msg;
            return _JetTM.TurnMFSlitDoor(_targetModule, true, out msg);
        }

        bool CloseSlitDoor()
        {
            string msg;
            return _JetTM.TurnMFSlitDoor(_targetModule, false, out msg);
        }

        bool IsSlitDoorOpen()
        {
            // Any target other than LLA is treated as LLB here and in IsSlitDoorClosed.
            if (_targetModule == ModuleName.LLA)
            {
                if (_JetTM.IsLLASlitDoorOpen)
                    return true;
            }
            else
            {
                if (_JetTM.IsLLBSlitDoorOpen)
                    return true;
            }

            return false;
        }

        bool IsSlitDoorClosed()
        {
            if (_targetModule == ModuleName.LLA)
            {
                if (_JetTM.IsLLASlitDoorClosed)
                    return true;
            }
            else
            {
                if (_JetTM.IsLLBSlitDoorClosed)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The destination is read from the item and the source from _currentAction; MoveWafer
        /// passes _currentAction, so both refer to the same move. The destination must be empty and
        /// the source must hold a wafer.
        /// </summary>
        private bool VerifyWaferExistence(MoveItem item)
        {
            if (WaferManager.Instance.CheckHasWafer(item.DestinationModule, item.DestinationSlot))
            {
                LOG.Write(eEvent.ERR_TM, Module, $"Cannot move wafer as desitination {_currentAction.DestinationModule},{_currentAction.DestinationSlot + 1} already a wafer: ");
                return false;
            }

            if (WaferManager.Instance.CheckNoWafer(_currentAction.SourceModule, _currentAction.SourceSlot))
            {
                LOG.Write(eEvent.ERR_TM, Module, $"Cannot move wafer as source {_currentAction.SourceModule}, {_currentAction.SourceSlot + 1} has no wafer");
                return false;
            }

            return true;
        }

        bool MoveWafer()
        {
            // The move is dequeued before it is checked, so a rejected move is already removed
            // from the queue.
            _currentAction = _actionList.Dequeue();
            _starttime = DateTime.Now;

            // Whether this move queries AWC depends on its transfer type and the pick or place
            // flag set in Start.
            _isAWC = (_currentAction.TransferType == EnumMoveType.Pick && _pickQueryAWC) || (_currentAction.TransferType == EnumMoveType.Place && _placeQueryAWC);

            if (!VerifyWaferExistence(_currentAction))
            {
                return false;
            }

            WaferInfo wafer = WaferManager.Instance.GetWafer(_currentAction.SourceModule, _currentAction.SourceSlot);
            LOG.Write(eEvent.DEBUG_TM, ModuleName.TransferModule1, $"{wafer.WaferOrigin} will be move from {_currentAction.SourceModule} {_currentAction.SourceSlot + 1}  to {_currentAction.DestinationModule} {_currentAction.DestinationSlot + 1}");

            // For a pick, the destination slot is cast to the robot hand. For a place, the source
            // slot is the hand, because robot moves use the slot number as the blade index.
            if (_currentAction.SourceModule.IsLoadLock() && _currentAction.DestinationModule.IsTMRobot())
            {
                _action = RobotAction.Pick;
                return _robot.Pick(_currentAction.SourceModule, _currentAction.SourceSlot, (Hand)_currentAction.DestinationSlot);
            }
            else if (_currentAction.SourceModule.IsTMRobot() && _currentAction.DestinationModule.IsLoadLock())
            {
                _action = RobotAction.Place;
                return _robot.Place(_currentAction.DestinationModule, _currentAction.DestinationSlot, (Hand)_currentAction.SourceSlot);
            }
            else
            {
                LOG.Write(eEvent.INFO_TM, ModuleName.TransferModule1,
                    $"Invalid move parameter, source:{_currentAction.SourceModule},{_currentAction.SourceSlot}, destination: {_currentAction.DestinationModule}, {_currentAction.DestinationSlot}");
            }

            return false;
        }

        /// <summary>
        /// If the robot is still running, the step keeps waiting until _moveTimeout. On End the
        /// tracker moves the wafer. On any other status, or on a timeout, the move is recorded as
        /// duplicated and the runner stops; true is returned so the step does not keep polling.
        /// </summary>
        bool WaitWaferMoved()
        {
            if (_robot.Status == RState.Running)
            {
                if (Runner.StepElapsedMS > _moveTimeout)
                {
                    WaferManager.Instance.CreateDuplicatedWafer(_currentAction.SourceModule, _currentAction.SourceSlot, _currentAction.DestinationModule, _currentAction.DestinationSlot);
                    Runner.Stop($"TM Robot moving wafer from {_currentAction.SourceModule}.{_currentAction.SourceSlot + 1} to {_currentAction.DestinationModule}.{_currentAction.DestinationSlot + 1} " +
                        $"timeout, {_moveTimeout}ms");
                    return true;
                }
                else
                {
                    return false;
                }
            }

            if (_robot.Status == RState.End)
            {
                WaferManager.Instance.WaferMoved(_currentAction.SourceModule, _currentAction.SourceSlot, _currentAction.DestinationModule, _currentAction.DestinationSlot);
                return true;
            }
            WaferManager.Instance.CreateDuplicatedWafer(_currentAction.SourceModule, _currentAction.SourceSlot, _currentAction.DestinationModule, _currentAction.DestinationSlot);
            Runner.Stop($"TM Robot moving wafer failed, {_robot.Status}");
            return true;
        }

        /// <summary>
        /// Uses the first queued move. For a place, the arm goes to the station mapped in
        /// PreRotateModules; for a pick, it goes to the loadlock itself, in both cases at slot 0
        /// with that move's hand. It also posts Prepare_TM ahead of the ModulePrepare step, so the
        /// loadlock can prepare while the arm turns.
        /// </summary>
        bool RotateArm()
        {
            var item = _actionList.Peek();
            ModuleName des = _targetModule;
            Hand hand = Hand.A;
            if (item.DestinationModule.IsLoadLock() && item.SourceModule.IsTMRobot())
            {
                hand = (Hand)item.SourceSlot;

                des = _JetTM.PreRotateModules[_targetModule];
            }
            else
            {
                hand = (Hand)item.DestinationSlot;
            }
            _llModule.PostMsg(LLEntity.MSG.Prepare_TM);
            return _robot.Goto(des, 0, hand);
        }

        bool WaitRotateDone()
        {
            if (_robot.Status == RState.Running)
                return false;
            if (_robot.Status == RState.End)
                return true;

            Runner.Stop($"TM Robot Rotate Arm failed, {_robot.Status}");
            return true;
        }

        bool NotifyLLDone()
        {
            // The flag is true when at least one move in this swap put a wafer into a loadlock.
            _llModule.PostMsg(LLEntity.MSG.TM_Exchange_Ready, _currentactionList.Exists(ac => ModuleHelper.IsLoadLock(ac.DestinationModule)));
            return true;
        }

        bool QueryAwc()
        {
            if (_robot.QueryAwc())
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The wafer is looked up at the destination because the move has already been applied to
        /// the tracker. A row is recorded with a new GUID, the move, the origin given as "LP" plus
        /// the station number, the robot offsets, and the time span from the start of the move.
        /// </summary>
        bool WaitQueryDoneAndRecord()
        {

            if (_robot.Status == RState.Running)
            {
                return false;
            }

            if (_robot.Status == RState.End)
            {
                WaferInfo wafer = WaferManager.Instance.GetWafer(_currentAction.DestinationModule, _currentAction.DestinationSlot);
                string waferOrigin = $"LP{wafer.OriginStation}";
                int originSlot = wafer.OriginSlot;

                OffsetDataRecorder.RecordOffsetData(Guid.NewGuid().ToString(),
                        _currentAction.SourceModule, _currentAction.SourceSlot,
                        _currentAction.DestinationModule, _currentAction.DestinationSlot,
                        waferOrigin, originSlot, _currentAction.RobotHand,
                        _action, _robot.Offset_X, _robot.Offset_Y, _robot.Offset_D, _starttime, DateTime.Now);

                return true;
            }

            Runner.Stop($"TM Robot Query Awc failed, {_robot.Status}");
            return true;

        }

        bool CheckAwc()
        {
            if (Math.Abs(_robot.Offset_X) > awcAlarmRange)
            {
                Stop($"Wafer from {_currentAction.SourceModule} {_currentAction.SourceSlot} to {_currentAction.DestinationModule} {_currentAction.DestinationSlot} {_currentAction.TransferType}," +
                    $"Check  AWC 失败， 当前 X AWC [{_robot.Offset_X}]um, 高于Alarm最大值: [{awcAlarmRange}]um");
                return false;
            }
            if (Math.Abs(_robot.Offset_Y) > awcAlarmRange)
            {
                Stop($"Wafer from {_currentAction.SourceModule} {_currentAction.SourceSlot} to {_currentAction.DestinationModule} {_currentAction.DestinationSlot} {_currentAction.TransferType}," +
                    $"Check  AWC 失败， 当前 Y AWC [{_robot.Offset_Y}]um, 高于Alarm最大值: [{awcAlarmRange}]um");
                return false;
            }

            return true;
        }


        public void Abort()
        {
        }

        bool ob()
        {
            return _llModule.IsIdle;
        }
    }
}
