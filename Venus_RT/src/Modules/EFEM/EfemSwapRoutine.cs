/*
 * Runs one EFEM robot exchange with a single loadlock: Start copies the caller's queue of moves,
 * checks the plan, resolves the loadlock and TM entities and reads configuration, and Monitor then
 * drives a Runner step chain. The chain waits for the loadlock to go idle, asks it to prepare for
 * the EFEM, opens the slit door, and performs one pick or place per queued move. Each move waits
 * for the robot to go idle, and the wafer tracker is updated from the robot's final status. After
 * the loop the chain waits until the robot is no longer extended into the loadlock, closes the
 * door and tells the loadlock the exchange is ready.
 */
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.Jobs;
using MECF.Framework.Common.Schedulers;
using MECF.Framework.Common.SubstrateTrackings;
using Venus_Core;
using Venus_RT.Devices.EFEM;
using System.Collections.Generic;
using System;
using Torrozo.Sorter.Common;
using Torrozo.Core.Common;

namespace Venus_RT.Modules.EFEM
{
  
    /// <summary>
    /// move wafer between EFEM and LoadLock
    ///
    /// </summary>
    class EfemSwapRoutine : ModuleRoutineBase, IRoutine
    {
        /// <summary>
        /// top-level step-id for routine
        /// </summary>
        enum SwapStep
        {
            /// <summary>
            /// These values are the Runner step ids used in Monitor; the steps from WaitEFEMIdle to
            /// WaferMoved form a loop that repeats once for each queued move.
            /// </summary>
            WaitModuleReady,
            ModulePrepare,
            OpenSlitDoor,
            WaitEFEMIdle,
            MoveWafer,  // including queue, wait status
            WaferMoved,
            WaitPLCReady,
            CloseSlitDoor,
            NotifyDone
        }
           
        /// <summary>
        /// The default is replaced in Start by EFEM.MotionTimeout times 1000, so a setting of 20
        /// gives 20000 ms.
        /// </summary>
        private int _moveTimeout = 20000; // time-out for transferring a wafer
        private readonly EfemBase _efem; // robot 
        private ModuleName _targetModule;
        /// <summary>
        /// Start fills this with copies of the caller's items, and MoveWafer removes one item on
        /// each loop pass.
        /// </summary>
        Queue<MoveItem> _actionList = new Queue<MoveItem>();  // job transfer plan
        private LLEntity _llModule;   // loadlock
        private TMEntity _tmModule;   //   to figure out slit door status

        private MoveItem _currentAction;   // current move item, which could contain multiple wafers
        /// <summary>
        /// This is taken before the loop starts, so the loop count stays fixed even though
        /// MoveWafer drains _actionList.
        /// </summary>
        private int _actionCount;  // number of wafer of the robot task

        private int _autoPumpOptInWafer = 4; // auto pump option for In Wafer. 1 - pumping when  swapping wafer, 2 - pump even no wafer swap, 3 - no pump,
        private int _autoPumpOptOutWafer = 1;
        private SequenceLLInOutPath _sequencePattern = SequenceLLInOutPath.AInAOut;
        private bool _bAutoMode = true;

        public EfemSwapRoutine(EfemBase efem) : base(ModuleName.System)
        {
            _efem = efem;
            Name = "Swap";
        }

        public RState Start(params object[] objs)
        {
                    
            // No move is attempted on a robot that is not homed; the routine fails at once and the
            // runner is not started.
            if (_efem.IsHomed == false)
            {                
                LOG.Write(eEvent.ERR_ROUTINE_START, Module, "EFEM is not homed, please home it first");
                return RState.Failed;
            }
           _actionList.Clear();
          // objs[0] must be a Queue<MoveItem>; any other type makes the cast throw
          // InvalidCastException.
          foreach (MoveItem item in (Queue<MoveItem>)objs[0])
            {
                // clone the item avoiding caller change the content mid-way.
                _actionList.Enqueue(new MoveItem(item.SourceModule, item.SourceSlot, item.DestinationModule, item.DestinationSlot, item.RobotHand));
            }

            // The whole plan is checked for duplicated wafers before any hardware is touched.
            if (Singleton<WaferManager>.Instance.CheckDuplicatedWafersBeforeMove(_actionList) == false) return RState.Failed;

            // get and check target, which must be a loadlock
            var action = _actionList.Peek();

            // Only the first move decides the target. For example, a first move from a loadlock to
            // the robot makes that loadlock the target, while a first move from the robot to a
            // loadlock makes the destination the target.
            if (ModuleHelper.IsLoadLock(action.SourceModule))
            {
                _targetModule = action.SourceModule;
            }
            else if (ModuleHelper.IsLoadLock(action.DestinationModule))
            {
                _targetModule = action.DestinationModule;
            }
            else
            {
                LOG.Write(eEvent.ERR_EFEM, Module, $"Invalid move parameter: {action.SourceModule},{action.SourceSlot + 1} => {action.DestinationModule},{action.DestinationSlot + 1} ");
                return RState.Failed;
            }

            // check target loadlock
            _llModule = Singleton<RouteManager>.Instance.GetLL(_targetModule);
            if (_llModule == null)
            {
                LOG.Write(eEvent.ERR_EFEM, Module, $"Invalid Loadlock: {_targetModule}, maybe not installed");
                return RState.Failed;
            }

            _tmModule = Singleton<RouteManager>.Instance.GetTM();
            if (_tmModule == null)
            {
                LOG.Write(eEvent.ERR_EFEM, Module, "Get TM Entity failed.");
                return RState.Failed;
            }

            // The setting is in seconds; for example, 30 gives a 30000 ms limit per wafer move.
            _moveTimeout = SC.GetValue<int>("EFEM.MotionTimeout") * 1000;

            _autoPumpOptInWafer = SC.GetValue<int>("EFEM.LLAutoPumpInWaferOpt");
            _autoPumpOptOutWafer = SC.GetValue<int>("EFEM.LLAutoPumpOutWaferOpt");
            _sequencePattern = Singleton<RouteManager>.Instance.LLInOutPath;
            _bAutoMode = Singleton<RouteManager>.Instance.IsAutoMode;


            // The loop count is fixed here.
            _actionCount = _actionList.Count;
            return Runner.Start(Module, $"EFEM Swap with {_targetModule}");
        }

        public RState Monitor()
        {

            // Step timeouts are in milliseconds. The move step gets _moveTimeout plus one second,
            // so the elapsed-time check inside WaitWaferMoved (for example 20000 ms) fires before
            // the step's own limit (21000 ms).
            Runner.Wait((int)SwapStep.WaitModuleReady, () => _llModule.IsIdle, _delay_3m)
                .Run((int)SwapStep.ModulePrepare, ModulePrepare, IsModulePrepareReady, 600000)
                .Run((int)SwapStep.OpenSlitDoor, OpenSlitDoor, IsSlitDoorOpen, _delay_30s)
                .LoopStart((int)SwapStep.WaitEFEMIdle, loopName(), _actionCount, NullFun, WaitRobotReady, _delay_60s)
                    .LoopRun((int)SwapStep.MoveWafer, MoveWafer, WaitWaferMoved, _moveTimeout + _delay_1s)  // plus couple seconds to give _efem to tell me moveout done.
                    .LoopEnd((int)SwapStep.WaferMoved, NullFun, _delay_5ms)
                .Wait((int)SwapStep.WaitPLCReady, PLCIsReadyOK, 600000)
                .Run((int)SwapStep.CloseSlitDoor, CloseSlitDoor, IsSlitDoorClosed, _delay_30s)
                .End((int)SwapStep.NotifyDone, NotifyLLDone, _delay_50ms); // notify ll
            return Runner.Status;
        }

        private bool ModulePrepare()
        {
            // The prepare message is only posted here; completion is detected separately by
            // IsModulePrepareReady.
            _llModule.PostMsg(LLEntity.MSG.Prepare_EFEM);
            return true;
        }

        private bool of()
        {
            return _llModule.IsIdle;
        }

        private string loopName()
        {
            return "EFEM Swap";
        }

        /// <summary>
        /// IO has ready then eq can query ready
        /// </summary>
        /// <returns></returns>
        private bool IsModulePrepareReady()
        {
            // The loadlock must report both the EFEM-ready status and atmospheric pressure before
            // the slit door is opened.
            return _llModule.Status == LLEntity.LLStatus.Ready_For_EFEM && _llModule.IsATM;
        }

        /// <summary>
        /// The TM entity operates the door on the loadlock's EFEM side; the result of the command
        /// becomes the step's start result.
        /// </summary>
        private bool OpenSlitDoor()
        {
            // open the door...
            return _tmModule.TurnEFEMSlitDoor(_targetModule, true, out var msg);
        }

        private bool CloseSlitDoor()
        {
            return _tmModule.TurnEFEMSlitDoor(_targetModule, false, out var msg);
        }

        private bool IsSlitDoorOpen()
        {
            return _tmModule.IsLLSlitDoorOpen(_targetModule);
        }

        private bool IsSlitDoorClosed()
        {
            return _tmModule.IsLLSlitDoorClosed(_targetModule);
        }

        private bool WaitRobotReady()
        {          
            // Between moves the loop waits until the robot reports Idle, so the previous pick or
            // place has finished.
            return _efem.Status == RState.Idle;
        }

        private bool VerifyWaferExistence(MoveItem item)
        {
            // The destination must be empty and the source occupied; otherwise the move is refused
            // before any robot command is sent.
            if (Singleton<WaferManager>.Instance.CheckHasWafer(item.DestinationModule, item.DestinationSlot))
            {
                LOG.Write(eEvent.ERR_EFEM, Module, $"Cannot move wafer as desitination {item.DestinationModule},{item.DestinationSlot} already a wafer: ");
                return false;
            }

            if (Singleton<WaferManager>.Instance.CheckNoWafer(item.SourceModule, item.SourceSlot))
            {
                LOG.Write(eEvent.ERR_EFEM, Module, $"Cannot move wafer as source {item.SourceModule}, {item.SourceSlot} has no wafer");
                return false;
            }

            return true;
        }
        /// <summary>
        /// begin to transfer one or more wafers
        ///  LL->EFM or EFEM->LL
        ///  or LL->LL (can be treated at muxhand)
        /// </summary>
        /// <returns></returns>
        private bool MoveWafer()
        {
            // With the queue already empty, the runner is stopped and true is returned so the step
            // does not report a failure.
            if (_actionList.Count <= 0) { Runner.Stop("no action"); return true; }



            // The item is dequeued before it is checked, so a move that fails verification is
            // still removed from the plan.
            _currentAction = _actionList.Dequeue();
            if (!VerifyWaferExistence(_currentAction)) return false;

            WaferInfo wafer = Singleton<WaferManager>.Instance.GetWafer(_currentAction.SourceModule, _currentAction.SourceSlot);

            LOG.Write(eEvent.SWAP, ModuleName.System, $"{wafer.WaferOrigin} will be move from {_currentAction.SourceModule} {_currentAction.SourceSlot + 1}  to {_currentAction.DestinationModule} {_currentAction.DestinationSlot + 1}");
            
            // For a pick, the robot is the destination, and its slot number is cast to the Hand
            // that receives the wafer.
            if (ModuleHelper.IsLoadLock(_currentAction.SourceModule) && ModuleHelper.IsEFEMRobot(_currentAction.DestinationModule))
            {
                return _efem.Pick(_currentAction.SourceModule, _currentAction.SourceSlot, (Hand)_currentAction.DestinationSlot);
            }
            else if (ModuleHelper.IsEFEMRobot(_currentAction.SourceModule) && ModuleHelper.IsLoadLock(_currentAction.DestinationModule))
            {
                // For a place, the robot is the source, and its slot number selects the Hand
                // holding the wafer.
                return _efem.Place(_currentAction.DestinationModule, _currentAction.DestinationSlot, (Hand)_currentAction.SourceSlot);
            }
            else
            {
                LOG.Write(eEvent.ERR_EFEM, ModuleName.System, $"Invalid move parameter, source:{_currentAction.SourceModule},{_currentAction.SourceSlot}, destination: {_currentAction.DestinationModule}, {_currentAction.DestinationSlot}");
                return false;
            }
        }

        private bool WaitWaferMoved()
        {
            // While the robot is still running, false keeps the step waiting unless the per-move
            // limit has passed.
            if (_efem.Status == RState.Running)
            {
                // A true return after Runner.Stop ends the step so that the stop takes effect. The
                // wafer is then recorded as duplicated at both source and destination because its
                // real position is unknown.
                if (Runner.StepElapsedMS > _moveTimeout)  
                {
                    // timeout, set duplicated wafer
                    Singleton<WaferManager>.Instance.CreateDuplicatedWafer(_currentAction.SourceModule, _currentAction.SourceSlot, _currentAction.DestinationModule, _currentAction.DestinationSlot);
                    Runner.Stop($"EFEM Robot moving wafer from {_currentAction.SourceModule}.{_currentAction.SourceSlot + 1} to {_currentAction.DestinationModule}.{_currentAction.DestinationSlot + 1}, {_moveTimeout}ms");
                    return true; 
                }
               
                return false;
            }
            else if (_efem.Status == RState.Idle)
            {
                // The tracker records the move only after the robot returns to Idle.
                Singleton<WaferManager>.Instance.WaferMoved(_currentAction.SourceModule, _currentAction.SourceSlot, _currentAction.DestinationModule, _currentAction.DestinationSlot);
            
                return true;
            }
            else
            {
                // failed, set duplicated wafer
                Singleton<WaferManager>.Instance.CreateDuplicatedWafer(_currentAction.SourceModule, _currentAction.SourceSlot, _currentAction.DestinationModule, _currentAction.DestinationSlot);
                // Any status other than Running or Idle is handled as a failed move: the wafer is
                // recorded as duplicated and the routine stops.
                Runner.Stop($"EFEM Robot moving wafer failed, {_efem.Status}");
                return true;
            }
        }

        private bool PLCIsReadyOK()
        {
            if (!ModuleHelper.IsLoadLock(_targetModule))
               return true;
           
            // The slit door is closed only after the TM reports that the EFEM robot is not
            // extended into the loadlock.
            return _tmModule.EFEMRobotNotExtendModule(_targetModule);
        }

        private bool NotifyLLDone()
        {
            // The loadlock is notified only after the door has closed, as the last step of the
            // chain.
            _llModule.PostMsg(LLEntity.MSG.EFEM_Exchange_Ready);  // notify do job info 
            return true; 
        }

        /// <summary>
        ///  called when user stop the routine
        /// </summary>
        public void Abort()
        {
        }






    }
}
