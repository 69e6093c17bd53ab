/*
 * Plans and runs wafer transfers between the atmospheric EFEM side and the TM side through load
 * locks LLA and LLB, whose inbound and outbound roles follow LLInOutPath.
 * RoutingSameLLInOutATMSystem looks at where wafers sit and how much TM-side capacity remains,
 * then hands a chosen load lock to ExchangeWaferWithLL or ForwardATMWafers. Groups of MoveItem
 * wait in _efemSchdActions and _tmSchdActions. RunSchdEFEMActions and RunSchdTMActions release the
 * next group only when their robot is idle and the running group (_curEfemAction or _curTmAction)
 * passes IsMovingActionsDone. IsLLReservedByTM and IsLLReservedByEFEM read those same collections,
 * so routing skips a load lock that a robot already has work for.
 */
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.Util;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.Jobs;
using MECF.Framework.Common.Schedulers;
using MECF.Framework.Common.SubstrateTrackings;
using System;
using System.Collections.Generic;
using System.Linq;
using Venus_Core;
using Venus_RT.Modules.Schedulers;
using Venus_RT.Scheduler;

namespace Venus_RT.Modules
{
    internal partial class Kepler2200SystemDispatcher : ICycle
    {
        /// <summary>
        /// Chooses load-lock work by comparing TM-side capacity (tmActiveCount) with the wafers
        /// already on the TM side (tmTaskCount); each candidate loop ends the call at the first
        /// load lock for which ExchangeWaferWithLL or ForwardATMWafers succeeds.
        /// </summary>
        private void RoutingSameLLInOutATMSystem()
        {

            // Wafers already picked up on the atmospheric path (EFEM robot or aligner), not those
            // still in a load port.
            int robotTaskCount = _lstWaferTasks.Count(wafer => ModuleHelper.IsEFEMRobot(wafer.currentMod) || ModuleHelper.IsAligner(wafer.currentMod));
            int tmTaskCount = _lstWaferTasks.Count(task => ModuleHelper.IsPm(task.currentMod) || ModuleHelper.IsTMRobot(task.currentMod) || ModuleHelper.IsLoadLock(task.currentMod));
            // Option 0 means a dual-arm TM robot, so each service moves two wafers instead of one.
            int perServiceWaferCount = _tmRobotSingleArmOption == 0 ? 2 : 1;

            // Example: 3 online PMs, dual arm, LLA_IN_LLB_OUT and _LLASlotNumber 4 gives 3 + 2 *
            // (4 / 2) = 7; integer division turns 5 slots into 2, and any other path uses the full
            // LLA slot count.
            int tmActiveCount = _dictModuleTask
                .Where(mod => ModuleHelper.IsPm(mod.Key) && mod.Value.Scheduler.IsOnline).Count()
                + perServiceWaferCount * (LLInOutPath == SequenceLLInOutPath.LLA_IN_LLB_OUT ? _LLASlotNumber / 2 :
                                          LLInOutPath == SequenceLLInOutPath.LLB_IN_LLA_OUT ? _LLBSlotNumber / 2 : _LLASlotNumber);
            // Unlike tmActiveCount, this counts only online PMs listed in _usingPMs.
            int pmCountInDispatcher = _usingPMs.Count(x => _dictModuleTask[x].Scheduler.IsOnline);

            // Minimum number of wafers to hand into a load lock at once; it gates both the
            // robotTaskCount check and the slot count a candidate load lock must offer.
            int innerWaferCount = 1;

            if (_tmRobotSingleArmOption == 0)
            {
                // Dual-arm TM: load two at once only when at least two wafers are still on the
                // atmospheric side (load port, aligner or EFEM robot) and more than two PMs are
                // online.
                if (_lstWaferTasks.Count(x => ModuleHelper.IsLoadPort(x.currentMod)
                    || ModuleHelper.IsAligner(x.currentMod) || ModuleHelper.IsEFEMRobot(x.currentMod)) >= 2 && pmCountInDispatcher > 2)
                {
                    innerWaferCount = 2;
                }
                else
                {
                    innerWaferCount = 1;
                }
            }
            else
            {
                // Single-arm TM: load two only with more than two PMs, no more wafer tasks than
                // PMs, and every wafer bound for a PM.
                if (pmCountInDispatcher > 2 && _lstWaferTasks.Count <= pmCountInDispatcher && _lstWaferTasks.All(x => ModuleHelper.IsPm(x.destMod)))
                {
                    innerWaferCount = 2;
                }
                else
                {
                    innerWaferCount = 1;
                }
            }

            // A single-arm EFEM robot can carry only one, so this overrides both branches above.
            if (_efemRobotSingleArmOption != 0) innerWaferCount = 1;

            // TM side has room, e.g. capacity 7 against 5 wafers already there, so wafers are fed
            // in.
            if (tmActiveCount > tmTaskCount)
            {
                // LLA qualifies unless the path is LLB_IN_LLA_OUT and LLB unless it is
                // LLA_IN_LLB_OUT, so on other paths both do; each also needs readiness within 25,
                // no TM reservation, and at least innerWaferCount entries in the third list of
                // GetLLReadyInOutSlots. The soonest-ready load lock comes first.
                var tmOutllList = _dictModuleTask.Where(mod => ModuleHelper.IsLoadLock(mod.Key)
                                                            && ((mod.Key == ModuleName.LLA && LLInOutPath != SequenceLLInOutPath.LLB_IN_LLA_OUT)
                                                                    || (mod.Key == ModuleName.LLB && LLInOutPath != SequenceLLInOutPath.LLA_IN_LLB_OUT))
                                                            && ((LoadlockTask)mod.Value).ReayForEfemInTime(25)
                                                            && !IsLLReservedByTM(mod.Key)
                                                            && GetLLReadyInOutSlots(mod.Key).Item3.Count >= innerWaferCount)
                                                                .OrderBy(mod => mod.Value.TimeToReady).ToList();
                // Exchange only when enough wafers are staged on the robot and aligner to fill
                // innerWaferCount.
                if (robotTaskCount >= innerWaferCount)
                {
                    foreach (var entry in tmOutllList)
                    {
                        if (ExchangeWaferWithLL(entry.Key))
                            return;
                    }
                }

                // With fewer than two wafers staged, more are brought toward the first candidate;
                // the result is ignored and the method goes on to the outbound pass.
                if (robotTaskCount < 2 && tmOutllList.Count > 0)
                {
                    ModuleName nMod = tmOutllList.Count > 0 ? tmOutllList.First().Key : (LLInOutPath == SequenceLLInOutPath.LLB_IN_LLA_OUT ? ModuleName.LLB : ModuleName.LLA);
                    ForwardATMWafers(nMod);
                }

                // Only when nothing is queued for the EFEM robot are outbound wafers collected, from
                // the outbound side (on a one-way path the other load lock than the inbound one).
                // Load locks holding the most ready wafers come first.
                if (_efemSchdActions.Count == 0)
                {

                    // Besides the side rule, a load lock must be ready within 5 and have at least
                    // one entry in the second list of GetLLReadyInOutSlots.
                    var efemInllList = _dictModuleTask.Where(mod => ModuleHelper.IsLoadLock(mod.Key)
                                                                && ((mod.Key == ModuleName.LLA && LLInOutPath != SequenceLLInOutPath.LLA_IN_LLB_OUT)
                                                                        || (mod.Key == ModuleName.LLB && LLInOutPath != SequenceLLInOutPath.LLB_IN_LLA_OUT))
                                                                && mod.Value.TimeToReady <= 5
                                                                && !IsLLReservedByTM(mod.Key)
                                                                && GetLLReadyInOutSlots(mod.Key).Item2.Count >= 1)
                                                                .OrderByDescending(mod => GetLLReadyInOutSlots(mod.Key).Item2.Count).ToList();
                    foreach (var entry in efemInllList)
                    {
                        if (ExchangeWaferWithLL(entry.Key))
                            return;
                    }
                }

            }
            else
            {
                // TM side is full, so nothing new is fed. Load locks ready within 10 with more
                // than one entry in the second list are tried first, soonest first.
                foreach (var entry in _dictModuleTask.Where(mod => ModuleHelper.IsLoadLock(mod.Key) && mod.Value.TimeToReady < 10
                                                            && !IsLLReservedByTM(mod.Key) && GetLLReadyInOutSlots(mod.Key).Item2.Count > 1).OrderBy(mod => mod.Value.TimeToReady).ToList())
                {
                    if (ExchangeWaferWithLL(entry.Key))
                        return;
                }

                // A load lock with exactly one entry in the second list needs the tighter limit of
                // readiness within 2.
                foreach (var entry in _dictModuleTask.Where(mod => ModuleHelper.IsLoadLock(mod.Key) && mod.Value.TimeToReady < 2
                                                            && !IsLLReservedByTM(mod.Key) && GetLLReadyInOutSlots(mod.Key).Item2.Count == 1).OrderBy(mod => mod.Value.TimeToReady).ToList())
                {
                    if (ExchangeWaferWithLL(entry.Key))
                        return;
                }

                // Staging ahead is done only while the EFEM robot and aligner hold no wafers.
                if (robotTaskCount == 0)
                {
                    // The conditions match only the inbound load lock of a one-way path (LLB for
                    // LLB_IN_LLA_OUT, LLA for LLA_IN_LLB_OUT); under any other path no load lock
                    // qualifies.
                    foreach (var entry in _dictModuleTask.Where(mod => ModuleHelper.IsLoadLock(mod.Key)
                                                            && ((mod.Key != ModuleName.LLA && LLInOutPath == SequenceLLInOutPath.LLB_IN_LLA_OUT)
                                                                    || (mod.Key != ModuleName.LLB && LLInOutPath == SequenceLLInOutPath.LLA_IN_LLB_OUT))
                                                            && mod.Value.TimeToReady <= 10
                                                            && !IsLLReservedByTM(mod.Key)
                                                            && GetLLReadyInOutSlots(mod.Key).Item3.Count > 1).OrderBy(mod => mod.Value.TimeToReady).ToList())
                    {
                        if (ForwardATMWafers(entry.Key))
                            return;
                    }
                }
            }
        }

        /// <summary>
        /// 判断之前EFEM的Moveitem是否执行完毕
        /// </summary>
        private bool isReturnActionsDone(List<MoveItem> items)
        {
            // Gives false as soon as a source slot still holds a wafer or a destination slot is
            // empty, according to WaferManager; an empty list gives true.
            foreach (var item in items)
            {
                if (Singleton<WaferManager>.Instance.CheckHasWafer(item.SourceModule, item.SourceSlot)
                    || Singleton<WaferManager>.Instance.CheckNoWafer(item.DestinationModule, item.DestinationSlot))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Decides whether a group of moves has finished by comparing the slot occupancy the moves
        /// should leave with the occupancy tracked now.
        /// </summary>
        private bool IsMovingActionsDone(List<MoveItem> actions)
        {
            // Slots outside load ports are checked against the dispatcher's own wafer tasks, and
            // load-port slots against WaferManager.
            bool CheckWaferExistence(ModuleName mod, int slot)
            {
                if (!ModuleHelper.IsLoadPort(mod))
                    return _lstWaferTasks.Exists((wt => wt.currentMod == mod && wt.currentSlot == slot));
                else
                    return Singleton<WaferManager>.Instance.CheckHasWafer(mod, slot);
            }

            // One move is finished when its source is empty and its destination is occupied.
            if (actions.Count == 1)
            {
                // Only 1 wafer move to target slot, check source slot is emptry and destination slot is not emptry
                if (CheckWaferExistence(actions.First().SourceModule, actions.First().SourceSlot) ||
                    !CheckWaferExistence(actions.First().DestinationModule, actions.First().DestinationSlot))
                    return false;
            }
            else
            {
                // For several moves the expected end state is built by replaying them. Example:
                // [PM1:0→LLA:1, LLA:0→PM1:0] starts with PM1:0 occupied, LLA:1 empty and LLA:0
                // occupied, and ends with PM1:0 occupied, LLA:1 occupied and LLA:0 empty.
                Dictionary<KeyValuePair<ModuleName, int>, bool> slotState = new Dictionary<KeyValuePair<ModuleName, int>, bool>();

                // The first mention of a slot fixes its start state: occupied if it first appears
                // as a source, empty if it first appears as a destination.
                foreach (var action in actions)
                {
                    KeyValuePair<ModuleName, int> keySrc = new KeyValuePair<ModuleName, int>(action.SourceModule, action.SourceSlot);
                    KeyValuePair<ModuleName, int> keyDst = new KeyValuePair<ModuleName, int>(action.DestinationModule, action.DestinationSlot);
                    if (!slotState.ContainsKey(keySrc))
                    {
                        slotState[keySrc] = true;
                    }
                    if (!slotState.ContainsKey(keyDst))
                    {
                        slotState[keyDst] = false;
                    }
                }

                // Moves are replayed in list order. A move that conflicts with the replayed state
                // is logged and leaves that slot unchanged instead of stopping the replay.
                foreach (var action in actions)
                {
                    KeyValuePair<ModuleName, int> keySrc = new KeyValuePair<ModuleName, int>(action.SourceModule, action.SourceSlot);
                    KeyValuePair<ModuleName, int> keyDst = new KeyValuePair<ModuleName, int>(action.DestinationModule, action.DestinationSlot);

                    if (slotState[keySrc] == false)
                        LOG.Write(eEvent.ERR_DIONBUFFER_MATCH_FIELD, ModuleName.System, $"{keySrc} do not has a wafer");
                    else
                        slotState[keySrc] = false;

                    if (slotState[keyDst] == true)
                        LOG.Write(eEvent.ERR_DIONBUFFER_MATCH_FIELD, ModuleName.System, $"{keyDst}  has a wafer");
                    else
                        slotState[keyDst] = true;
                }

                // Any slot whose tracked occupancy differs from the expected end state means the
                // group is not finished.
                foreach (var item in slotState)
                {
                    if (item.Value != CheckWaferExistence(item.Key.Key, item.Key.Value))
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// True when the module is the source or destination of the running TM group or of any
        /// queued TM group.
        /// </summary>
        private bool IsLLReservedByTM(ModuleName ll)
        {
            foreach (var act in _curTmAction)
            {
                if (act.DestinationModule == ll || act.SourceModule == ll)
                    return true;
            }

            foreach (var actions in _tmSchdActions)
            {
                foreach (var act in actions)
                {
                    if (act.DestinationModule == ll || act.SourceModule == ll)
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True when the module is the source or destination of the running EFEM group or of any
        /// queued EFEM group.
        /// </summary>
        private bool IsLLReservedByEFEM(ModuleName ll)
        {
            foreach (var act in _curEfemAction)
            {
                if (act.DestinationModule == ll || act.SourceModule == ll)
                    return true;
            }

            foreach (var actions in _efemSchdActions)
            {
                foreach (var act in actions)
                {
                    if (act.DestinationModule == ll || act.SourceModule == ll)
                        return true;
                }
            }
            return false;
        }

        private void RunSchdEFEMActions()
        {
            // Nothing proceeds while the EFEM robot scheduler is missing or unavailable.
            var robot = Singleton<TransferModule>.Instance.GetScheduler(ModuleName.EfemRobot) as SchedulerEfemRobot;
            if (robot == null || !robot.IsAvailable)
                return;

            if (_dictModuleTask[ModuleName.EfemRobot].IsIdle)
            {
                if (_efemSchdActions.Count > 0)
                {
                    // The next group starts only after the previous one has finished, so two EFEM
                    // groups never overlap.
                    if (_curEfemAction.Count == 0 || IsMovingActionsDone(_curEfemAction))
                    {
                        var checkActions = _efemSchdActions.First();
                        // Every source slot must hold a wafer task that is not moving (End or
                        // Init); otherwise the group stays queued until a later call.
                        if (checkActions.Exists(action => !_lstWaferTasks.Exists(wafer =>
                                (wafer.movingStatus == RState.End || wafer.movingStatus == RState.Init) && wafer.currentMod == action.SourceModule && wafer.currentSlot == action.SourceSlot)))
                            return;

                        // If the Module of the first move is a load lock whose scheduler is
                        // unavailable, the group waits.
                        var llName = checkActions.First().Module;
                        if (ModuleHelper.IsLoadLock(llName) && !_dictModuleTask[llName].Scheduler.IsAvailable) 
                            return;

                        // The group is dequeued only after every check passes, so a blocked group
                        // keeps its place at the head of the queue.
                        _curEfemAction = _efemSchdActions.Dequeue();

                        foreach (var action in _curEfemAction)
                        {
                            // The check above ensures each search finds a wafer task, and MoveTo
                            // retargets it to the destination before the robot is posted the
                            // moves.
                            _lstWaferTasks.Find(wafer =>
                                (wafer.movingStatus == RState.End || wafer.movingStatus == RState.Init)
                                && wafer.currentMod == action.SourceModule && wafer.currentSlot == action.SourceSlot)
                            .MoveTo(action.DestinationModule, action.DestinationSlot);

                            // A wafer leaving a load port reports job wafer start to the FA
                            // callback, if that port has a current control job.
                            if (ModuleHelper.IsLoadPort(action.SourceModule))
                            {
                                var cj = GetLoadPortCurrentControlJob(action.SourceModule);
                                if (cj != null)
                                    _faCallback.JobWaferStart(cj, action.SourceSlot);
                            }

                            // A wafer arriving at a load port reports job wafer end the same way.
                            if (ModuleHelper.IsLoadPort(action.DestinationModule))
                            {
                                var cj = GetLoadPortCurrentControlJob(action.DestinationModule);
                                if (cj != null)
                                    _faCallback.JobWaferEnd(cj, action.DestinationSlot);
                            }
                        }

                        (_dictModuleTask[ModuleName.EfemRobot].Scheduler as SchedulerEfemRobot).PostMoveItems(_curEfemAction.ToArray());
                    }
                }
                else if (_curEfemAction.Count >= 0 && IsMovingActionsDone(_curEfemAction))
                {
                    // With nothing queued, the finished group is cleared so it no longer counts as
                    // an EFEM reservation.
                    _curEfemAction.Clear();
                }
            }
        }

        /// <summary>
        /// Works like RunSchdEFEMActions for the TM robot, without the robot-availability check and
        /// with a PM gate in place of the load-lock gate.
        /// </summary>
        private void RunSchdTMActions()
        {
            if (_dictModuleTask[ModuleName.TMRobot].IsIdle)
            {
                if (_tmSchdActions.Count > 0)
                {
                    if (_curTmAction.Count == 0 || IsMovingActionsDone(_curTmAction))
                    {
                        var checkActions = _tmSchdActions.First();
                        if (checkActions.Exists(action => !_lstWaferTasks.Exists(wafer =>
                            (wafer.movingStatus == RState.End || wafer.movingStatus == RState.Init) && wafer.currentMod == action.SourceModule && wafer.currentSlot == action.SourceSlot)))
                            return;

                        // If the first move's Module is a PM whose task is not idle, the group
                        // waits.
                        if (ModuleHelper.IsPm(checkActions.First().Module) && !_dictModuleTask[checkActions.First().Module].IsIdle)
                            return;

                        _curTmAction = _tmSchdActions.Dequeue();
                        foreach (var action in _curTmAction)
                        {
                            // The null-conditional call skips a move whose wafer task is not
                            // found.
                            _lstWaferTasks.Find(wafer =>
                                (wafer.movingStatus == RState.End || wafer.movingStatus == RState.Init) && wafer.currentMod == action.SourceModule && wafer.currentSlot == action.SourceSlot)
                            ?.MoveTo(action.DestinationModule, action.DestinationSlot);
                        }

                        (_dictModuleTask[ModuleName.TMRobot].Scheduler as SchedulerTMRobot).SendMoveItems(_curTmAction.ToArray());
                    }
                }
                else if (_curTmAction.Count >= 0 && IsMovingActionsDone(_curTmAction))
                {
                    // With nothing queued, the finished group is cleared so IsLLReservedByTM no
                    // longer reports its load locks.
                    _curTmAction.Clear();
                }
            }
        }
    }
}
