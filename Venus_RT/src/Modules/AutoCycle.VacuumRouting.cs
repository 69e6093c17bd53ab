/*
 * Plans wafer moves on the vacuum side for the TM robot and drives each PM's process and clean
 * state machine. Each planner adds MoveItem entries to the shared _movingItems list and checks
 * that list to avoid conflicting moves, so the order in which planners run within a pass changes
 * what they pick. RoutingInnerPart runs one planning path per pass by priority: manual returns,
 * then robot-held wafers, then load lock and PM exchanges chosen by the LL in/out path.
 * RuningTMRobotTask posts the collected list to the robot and records each destination slot's
 * expected wafer. ProcessPMTask advances every PM's MovingStatus, and driveAtmSystem starts EFEM
 * work only when that robot is free.
 */
using Torrozo.Core.Common;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.Util;
using MECF.Framework.Common.Communications;
using MECF.Framework.Common.DataCenter;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.IOCore;
using MECF.Framework.Common.Jobs;
using MECF.Framework.Common.RecipeCenter;
using MECF.Framework.Common.Schedulers;
using MECF.Framework.Common.SubstrateTrackings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using Venus_Core;
using Venus_RT.Modules.Schedulers;
using Venus_RT.Scheduler;
using Hand = Torrozo.Sorter.Common.Hand;

namespace Venus_RT.Modules
{
    internal partial class AutoCycle : ICycle
    {
        #region Route part

        /// <summary>
        /// Plans a drop-off for each wafer held on the TM robot's two blades. It uses robot slot i
        /// as the blade index. Only the destination module is marked Moving, because the robot is
        /// not an entry in _vacModules.
        /// </summary>
        private bool PushTMRobotWafers()
        {
            // Planning is skipped entirely while the robot is unavailable or still running a
            // previous move, so a move is never queued onto a busy robot.
            if (_tmRobot.IsAvailable && _tmRobot.RobotStatus != RState.Running)
            {
                for (int i = 0; i < 2; i++)
                {
                    if (Singleton<WaferManager>.Instance.CheckHasWafer(ModuleName.Robot, i))
                    {
                        // Wafers whose control job is not running stay on the blade and are not
                        // routed.
                        if (!IsWaferCtrlJobRuning(ModuleName.Robot, i))
                        {
                            continue;
                        }

                        SlotItem targetItem;
                        if (SearchWaferDestination(new SlotItem(ModuleName.Robot, i), out targetItem))
                        {
                            _movingItems.Add(new MoveItem(ModuleName.Robot, i, targetItem.Module, targetItem.Slot, (Hand)i));
                            UpdateModuleMovingStatus(targetItem.Module, MovingStatus.Moving);
                        }
                    }
                }
            }
            // The result reflects the whole shared list, so it is also true when an earlier
            // planner in the same pass already queued moves and no robot wafer found a target.
            return _movingItems.Count > 0;
        }

        /// <summary>
        /// For each PM slot that is ready to go out, plans the PM wafer's move to its destination.
        /// It then pairs that move with at most one inbound wafer: first a wafer waiting to enter
        /// the destination, otherwise a wafer waiting to enter the emptied PM. Both ends of every
        /// planned move are marked Moving, so later iterations skip them.
        /// </summary>
        private bool PushPmWafers()
        {
            if (_tmRobot.IsAvailable && _tmRobot.RobotStatus != RState.Running)
            {
                foreach (var kv in _vacReadyOutSlots)
                {
                    // A module that is already part of a planned or running move is skipped, which
                    // keeps one module from being used by two moves in one pass.
                    if (_vacModules[kv.Key.Module].MovingStatus != MovingStatus.Idle)
                    {
                        continue;
                    }

                    if (ModuleHelper.IsPm(kv.Key.Module))
                    {
                        SlotItem target;
                        if (SearchWaferDestination(kv.Key, out target))
                        {
                            _movingItems.Add(new MoveItem(kv.Key.Module, kv.Key.Slot, target.Module, target.Slot, Torrozo.Sorter.Common.Hand.None));
                            UpdateModuleMovingStatus(kv.Key.Module, MovingStatus.Moving);
                            UpdateModuleMovingStatus(target.Module, MovingStatus.Moving);
                            int ll_process = 0;
                            // Inbound candidates whose source module is busy are skipped without
                            // counting. The cap is checked only after a candidate's source is
                            // found idle, so one busy source does not stop the scan. Example:
                            // candidates [busy, idle, idle] queue only the second.
                            foreach (var item in SearchWaitInSlots(target.Module))
                            {
                                if (_vacModules[item.SourceModule].MovingStatus != MovingStatus.Idle)
                                {
                                    continue;
                                }
                                else
                                {
                                    if (ll_process >= 1)
                                        break;
                                }

                                _movingItems.Add(item);
                                UpdateItemMovingStatus(item, MovingStatus.Moving);
                                ll_process++;
                            }

                            // The PM is refilled only when nothing was queued into the
                            // destination. A PM that needs a wafer-to-wafer clean is left empty so
                            // the clean can run before a new wafer arrives.
                            if (ll_process == 0)
                            {
                                string portPM = null;
                                if (!IsPMWaferNeedWTWClean(kv.Key.Module, out portPM))
                                {
                                    int pm_process = 0;
                                    foreach (var item in SearchWaitInSlots(kv.Key.Module))
                                    {
                                        if (_vacModules[item.SourceModule].MovingStatus != MovingStatus.Idle)
                                        {
                                            continue;
                                        }
                                        else
                                        {
                                            if (pm_process >= 1)
                                                break;
                                        }

                                        _movingItems.Add(item);
                                        UpdateItemMovingStatus(item, MovingStatus.Moving);
                                        pm_process++;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return _movingItems.Count > 0;
        }

        /// <summary>
        /// For each load lock slot that is ready to go out, plans its wafer's move out. It can add
        /// a second wafer from the same LL, or swap through a cache slot, and then queues up to two
        /// waiting wafers back into the LL. It returns on the first LL that gets a move, so only
        /// one LL is served per pass.
        /// </summary>
        private bool PushLoadlockWafers()
        {
            if (_tmRobot.IsAvailable && _tmRobot.RobotStatus != RState.Running)
            {
                foreach (var kv in _vacReadyOutSlots)
                {
                    if (_vacModules[kv.Key.Module].MovingStatus != MovingStatus.Idle)
                    {
                        continue;
                    }

                    if (ModuleHelper.IsLoadLock(kv.Key.Module))
                    {
                        // A load lock reserved by the EFEM side is left alone, so the TM robot
                        // does not plan moves against it at the same time.
                        if (IsLoadLockReservedByEFEM(kv.Key.Module))
                        {
                            continue;
                        }

                        //unload wafer process
                        var ll_process_count = GetLLProcessStatusCount(kv.Key.Module);
                        // The first wafer's move is planned before the second-wafer checks. Item2
                        // of the LL status count decides whether a second outbound wafer from the
                        // same LL is looked for.
                        SlotItem target;
                        if (SearchWaferDestination(kv.Key, out target))
                        {
                            _movingItems.Add(new MoveItem(kv.Key.Module, kv.Key.Slot, target.Module, target.Slot, Torrozo.Sorter.Common.Hand.None));
                            UpdateModuleMovingStatus(kv.Key.Module, MovingStatus.Moving);
                            UpdateModuleMovingStatus(target.Module, MovingStatus.Moving);
                            //revise ll out depth
                            if (ll_process_count.Item2 > 1)
                            {
                                // Takes the first other ready-out slot of the same LL that has a
                                // destination. Only the new destination is marked Moving, because
                                // the LL itself was already marked.
                                foreach (var next_out in _vacReadyOutSlots)
                                {
                                    if (next_out.Key.Module == kv.Key.Module
                                        && next_out.Key.Slot != kv.Key.Slot)
                                    {
                                        SlotItem next_target;
                                        if (SearchWaferDestination(next_out.Key, out next_target))
                                        {
                                            _movingItems.Add(new MoveItem(next_out.Key.Module, next_out.Key.Slot, next_target.Module, next_target.Slot, Torrozo.Sorter.Common.Hand.None));
                                            UpdateModuleMovingStatus(next_target.Module, MovingStatus.Moving);
                                            break;
                                        }
                                    }
                                }

                                // A count of one means no second destination was found and only
                                // the first move is listed. In that case the other ready-out wafer
                                // is moved into a cache slot, and the cache's wafer is moved to
                                // the returned source slot. The method then returns at once,
                                // without queuing wafers back into the LL.
                                if (_movingItems.Count == 1)
                                {
                                    foreach (var next_out in _vacReadyOutSlots)
                                    {
                                        if (next_out.Key.Module == kv.Key.Module
                                            && next_out.Key.Slot != kv.Key.Slot)
                                        {
                                            SlotItem cache, source;
                                            if (SearchCanReplaceSlot(next_out.Key, out cache, out source))
                                            {
                                                _movingItems.Add(new MoveItem(next_out.Key.Module, next_out.Key.Slot, cache.Module, cache.Slot, Torrozo.Sorter.Common.Hand.None));
                                                _movingItems.Add(new MoveItem(cache.Module, cache.Slot, source.Module, source.Slot, Torrozo.Sorter.Common.Hand.None));
                                                UpdateModuleMovingStatus(cache.Module, MovingStatus.Moving);
                                                UpdateModuleMovingStatus(target.Module, MovingStatus.Moving);
                                                return true;
                                            }
                                        }
                                    }
                                }
                            }

                            int process = 0;
                            foreach (var item in SearchWaitInSlots(kv.Key.Module))
                            {
                                if (_vacModules[item.SourceModule].MovingStatus != MovingStatus.Idle)
                                {
                                    continue;
                                }
                                else
                                {
                                    // Up to two wafers are queued back into the load lock. Here
                                    // the source module is checked for idle, as in the PM
                                    // branch.
                                    if (process >= 2)
                                    {
                                        break;
                                    }
                                }

                                _movingItems.Add(item);
                                UpdateItemMovingStatus(item, MovingStatus.Moving);
                                process++;
                            }

                            // True is returned once the first outbound move exists, whatever the
                            // number of inbound wafers queued, which ends the scan of the
                            // remaining ready-out slots.
                            return true;
                        }
                    }
                }
            }
            return _movingItems.Count > 0;
        }

        /// <summary>
        /// Finds a slot in load lock ll for the wafer in PM slot 0, but only when the wafer's next
        /// sequence step lists ll. The first acceptable slot in index order wins.
        /// </summary>
        private bool SearchOutLLSlot(ModuleName pm, ModuleName ll, out SlotItem outSlot)
        {
            // The sentinel (System, -1) is returned with false, so callers must check the result
            // before using outSlot.
            outSlot = new SlotItem(ModuleName.System, -1);

            WaferInfo wafer = Singleton<WaferManager>.Instance.GetWafer(pm, 0);
            // There is no target for an empty slot, a wafer without a job or sequence, or a wafer
            // past its last step; checking this also keeps the Steps index below in range.
            if (wafer.IsEmpty || wafer.ProcessJob == null || wafer.ProcessJob.Sequence == null || wafer.NextSequenceStep >= wafer.ProcessJob.Sequence.Steps.Count)
            {
                return false;
            }


            if (wafer.ProcessJob.Sequence.Steps[wafer.NextSequenceStep].StepModules.Contains(ll))
            {
                int max_slot = ll == ModuleName.LoadLockA ? _LLASlotNumber : _LLBSlotNumber;
                // A slot is usable in two cases. It is empty and no planned move already targets
                // it, or it holds a wafer that a planned move is already taking out. Example: slot
                // 0 is occupied with no outbound move and slot 1 is empty and untargeted, so slot
                // 1 is returned.
                for (int slot = 0; slot < max_slot; slot++)
                {
                    //current not wafer or there is a moving item which will be place after current moving
                    if (Singleton<WaferManager>.Instance.CheckNoWafer(ll, slot) && !_movingItems.Exists(item => item.DestinationModule == ll && item.DestinationSlot == slot))
                    {
                        outSlot.Module = ll;
                        outSlot.Slot = slot;
                        return true;
                    }
                    else if (Singleton<WaferManager>.Instance.CheckHasWafer(ll, slot) && _movingItems.Exists(item => item.SourceModule == ll && item.SourceSlot == slot))
                    {
                        outSlot.Module = ll;
                        outSlot.Slot = slot;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Finds a PM, always at slot 0, for the wafer in load lock slot `slot`. It accepts only
        /// PMs that are available, idle in MovingStatus and listed in the wafer's next sequence
        /// step, and returns the first match in _vacModules order.
        /// </summary>
        private bool SearchValidInPM(ModuleName ll, int slot, out SlotItem inSlot)
        {
            inSlot = new SlotItem(ModuleName.System, -1);

            WaferInfo wafer = Singleton<WaferManager>.Instance.GetWafer(ll, slot);
            if (wafer.IsEmpty || wafer.ProcessJob == null || wafer.ProcessJob.Sequence == null || wafer.NextSequenceStep >= wafer.ProcessJob.Sequence.Steps.Count)
            {
                return false;
            }

            foreach (var mod in _vacModules)
            {
                if (ModuleHelper.IsPm(mod.Key) && _vacSchedulers[mod.Key].IsAvailable && mod.Value.MovingStatus == MovingStatus.Idle)
                {
                    // The condition groups as (empty AND not targeted) OR (occupied AND its wafer
                    // already queued out AND not targeted AND no wafer-to-wafer clean needed). The
                    // second case allows a swap: the PM gets the LL wafer in the same robot task
                    // that removes its current wafer.
                    if (wafer.ProcessJob.Sequence.Steps[wafer.NextSequenceStep].StepModules.Contains(mod.Key))
                    {
                        //current not wafer or there is a moving item which will be place after current moving 
                        if (Singleton<WaferManager>.Instance.CheckNoWafer(mod.Key, 0) && !_movingItems.Exists(item => item.DestinationModule == mod.Key)
                             || Singleton<WaferManager>.Instance.CheckHasWafer(mod.Key, 0)
                             && _movingItems.Exists(item => item.SourceModule == mod.Key)
                             && !_movingItems.Exists(item => item.DestinationModule == mod.Key)
                             && !IsPMWaferNeedWTWClean(mod.Key, out _))
                        {
                            inSlot.Module = mod.Key;
                            inSlot.Slot = 0;
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Queues at most two PM-to-LL moves for PMs that are available, idle and running a control
        /// job. Unlike the Push planners it does not change any MovingStatus.
        /// </summary>
        private bool ForwardPMsWaferToLL(ModuleName ll)
        {
            int count = 0;
            foreach (var mod in _vacModules)
            {
                // The cap is checked at the top of each iteration, so the PM that would make a
                // third move is never examined.
                if (count >= 2)
                {
                    break;
                }

                if (ModuleHelper.IsPm(mod.Key) && _vacSchedulers[mod.Key].IsAvailable && mod.Value.MovingStatus == MovingStatus.Idle)
                {
                    if (IsWaferCtrlJobRuning(mod.Key, 0))
                    {
                        SlotItem target;
                        if (SearchOutLLSlot(mod.Key, ll, out target))
                        {
                            count++;
                            _movingItems.Add(new MoveItem(mod.Key, 0, target.Module, target.Slot, Torrozo.Sorter.Common.Hand.None));
                        }
                    }
                }
            }

            return _movingItems.Count > 0;
        }

        /// <summary>
        /// Queues at most two LL-to-PM moves, taking LL slots in the order the load lock scheduler
        /// gives for output. Slot indexes at or above the configured slot count for that LL are
        /// ignored.
        /// </summary>
        private bool ForwardLLWaferToPMs(ModuleName ll)
        {
            int count = 0;
            var scheduler = (_vacSchedulers[ll] as SchedulerLoadLock);
            int max_slot = ll == ModuleName.LoadLockA ? _LLASlotNumber : _LLBSlotNumber;
            foreach (var i in scheduler.GetOrderedOutSlot())
            {
                if (i >= max_slot)
                {
                    continue;
                }

                if (count >= 2)
                {
                    break;
                }

                if (IsWaferCtrlJobRuning(ll, i))
                {
                    SlotItem target;
                    if (SearchValidInPM(ll, i, out target))
                    {
                        count++;
                        _movingItems.Add(new MoveItem(ll, i, target.Module, target.Slot, Torrozo.Sorter.Common.Hand.None));
                    }
                }
            }

            return _movingItems.Count > 0;
        }

        /// <summary>
        /// PM wafers are planned out first, so their MoveItems are already listed when
        /// SearchValidInPM runs. That lets an occupied PM whose wafer is leaving be chosen as a
        /// destination, giving a swap within one robot task.
        /// </summary>
        private bool ExchangeLLWafersWithPMs(ModuleName ll)
        {
            ForwardPMsWaferToLL(ll);
            ForwardLLWaferToPMs(ll);
            return _movingItems.Count > 0;
        }

        /// <summary>
        /// Routes wafers on the manual return list back into a load lock. It collects matching
        /// wafers from robot blade 0, blade 1, then each PM whose scheduler is idle, in that order.
        /// Those wafers fill empty slots of one chosen LL until the shared list holds two moves or
        /// the queue runs out.
        /// </summary>
        private bool ProcessVacManaulReturnWafers()
        {
            if (_lstReturnWafers.Count == 0)
            {
                return false;
            }

            Queue<SlotItem> slots = new Queue<SlotItem>();

            if (Singleton<WaferManager>.Instance.CheckHasWafer(ModuleName.Robot, 0))
            {
                var waferid = Singleton<WaferManager>.Instance.GetWafer(ModuleName.Robot, 0).InnerId;
                if (_lstReturnWafers.FindIndex(item => item == waferid) != -1)
                {
                    slots.Enqueue(new SlotItem(ModuleName.Robot, 0));
                }
            }

            if (Singleton<WaferManager>.Instance.CheckHasWafer(ModuleName.Robot, 1))
            {
                var waferid = Singleton<WaferManager>.Instance.GetWafer(ModuleName.Robot, 1).InnerId;
                if (_lstReturnWafers.FindIndex(item => item == waferid) != -1)
                {
                    slots.Enqueue(new SlotItem(ModuleName.Robot, 1));
                }
            }

            foreach (var mod in _vacModules)
            {
                if (ModuleHelper.IsPm(mod.Key))
                {
                    // A PM wafer is returned only while its scheduler is idle, so a wafer still
                    // being processed is not pulled out.
                    if (Singleton<WaferManager>.Instance.CheckHasWafer(mod.Key, 0) && _vacSchedulers[mod.Key].IsIdle)
                    {
                        var waferid = Singleton<WaferManager>.Instance.GetWafer(mod.Key, 0).InnerId;
                        if (_lstReturnWafers.FindIndex(item => item == waferid) != -1)
                        {
                            slots.Enqueue(new SlotItem(mod.Key, 0));
                        }
                    }
                }
            }
            if (slots.Count == 0)
            {
                return false;
            }

            var ll1_process_count = GetLLProcessStatusCount(ModuleName.LoadLockA);
            var ll2_process_count = GetLLProcessStatusCount(ModuleName.LoadLockB);

            ModuleName target_ll = ModuleName.System;
            // LoadLockA is chosen when it is ready with a non-zero Item3 and one of these holds: B
            // is not ready, B is not at vacuum and the counts tie, or A's count is higher.
            // Example: A=2 and B=1 chooses A; A=1 and B=1 with B at vacuum falls through to B.
            if (IsLoadReadyForTM(ModuleName.LoadLockA) && ll1_process_count.Item3 > 0)
            {
                if ((!IsLoadReadyForTM(ModuleName.LoadLockB))
                    || (!_vacSchedulers[ModuleName.LoadLockB].IsVac && ll1_process_count.Item3 == ll2_process_count.Item3)
                    || (ll1_process_count.Item3 > ll2_process_count.Item3))
                {
                    target_ll = ModuleName.LoadLockA;
                }
            }
            if (target_ll == ModuleName.System && IsLoadReadyForTM(ModuleName.LoadLockB) && ll2_process_count.Item3 > 0)
            {
                target_ll = ModuleName.LoadLockB;
            }

            // No ready LL with capacity means nothing is added here, and the result reports any
            // moves already listed.
            if (target_ll == ModuleName.System)
            {
                return _movingItems.Count > 0;
            }

            int max_slot = target_ll == ModuleName.LoadLockA ? _LLASlotNumber : _LLBSlotNumber;
            for (int slot = 0; slot < max_slot; slot++)
            {
                if (Singleton<WaferManager>.Instance.CheckNoWafer(target_ll, slot))
                {
                    // The limit counts every item in the shared list, not just return moves.
                    // Example: one move already listed leaves room for one returned wafer.
                    if (_movingItems.Count >= 2 || slots.Count == 0)
                    {
                        break;
                    }

                    var next = slots.Dequeue();
                    _movingItems.Add(new MoveItem(next.Module, next.Slot, target_ll, slot, Torrozo.Sorter.Common.Hand.None));
                }
            }

            return _movingItems.Count > 0;
        }

        /// <summary>
        /// Runs once per scheduling pass and stops after the first planner that produces moves, in
        /// this priority: manual returns, robot-held wafers, then LL/PM exchange by the configured
        /// in/out path.
        /// </summary>
        private void RoutingInnerPart()
        {
            if (ProcessVacManaulReturnWafers())
            {
                return;
            }

            if (PushTMRobotWafers())
            {
                return;
            }

            var pm_count = GetPMValidSlotsStatus();
            // When both PM slot counts are zero, no PM can give or take a wafer, so no exchange is
            // planned.
            if (pm_count.Item1 + pm_count.Item2 == 0)
            {
                return;
            }

            //Whether to forward wafer from PM or LL depend on LL depth, so get verified LL depth
            var ll1_process_count = GetLLProcessStatusCount(ModuleName.LoadLockA);
            var ll2_process_count = GetLLProcessStatusCount(ModuleName.LoadLockB);

            // In the IN paths the two LLs are split by role. Wafers go from outLL to the PMs, and
            // PM wafers go into inLL. IN_LL_A makes LoadLockA outLL and LoadLockB inLL, and
            // IN_LL_B does the reverse.
            if (LLInOutPath == SequenceLLInOutPath.IN_LL_A || LLInOutPath == SequenceLLInOutPath.IN_LL_B)
            {
                ModuleName outLL = LLInOutPath == SequenceLLInOutPath.IN_LL_A ? ModuleName.LoadLockA : ModuleName.LoadLockB;
                ModuleName inLL = LLInOutPath == SequenceLLInOutPath.IN_LL_A ? ModuleName.LoadLockB : ModuleName.LoadLockA;

                // Each direction is capped by both sides. The outLL's Item2 is paired with the PM
                // Item2 count, and the inLL's Item3 with the PM Item1 count. Example: Item2 values
                // 2 and 1 give out=1; Item3=1 and Item1=3 give in=1.
                int outProcessCount = Math.Min(outLL == ModuleName.LoadLockA ? ll1_process_count.Item2 : ll2_process_count.Item2, pm_count.Item2);
                int inProcessCount = Math.Min(inLL == ModuleName.LoadLockA ? ll1_process_count.Item3 : ll2_process_count.Item3, pm_count.Item1);
                if (outProcessCount + inProcessCount == 0)
                {
                    return;
                }

                // Feeding PMs from outLL takes precedence when inLL is not ready, or inLL is not
                // at vacuum and the counts tie, or the outbound count is larger. With the example
                // counts of 1 and 1 and inLL at vacuum, the PM-to-inLL branch below runs instead.
                if (IsLoadReadyForTM(outLL))
                {
                    if (!IsLoadReadyForTM(inLL)
                        || (!_vacSchedulers[inLL].IsVac && outProcessCount == inProcessCount)
                        || outProcessCount > inProcessCount)
                    {
                        ForwardLLWaferToPMs(outLL);
                        return;
                    }
                }
                if (IsLoadReadyForTM(inLL) && inProcessCount > 0)
                {
                    ForwardPMsWaferToLL(inLL);
                    return;
                }
            }
            else if (LLInOutPath == SequenceLLInOutPath.EXCHANGE_LL_A || LLInOutPath == SequenceLLInOutPath.EXCHANGE_LL_B)
            {
                // An EXCHANGE path uses a single LL for both directions, and runs only when that
                // LL is ready for the TM.
                ModuleName bidirectionalLL = LLInOutPath == SequenceLLInOutPath.EXCHANGE_LL_A ? ModuleName.LoadLockA : ModuleName.LoadLockB;
                if (IsLoadReadyForTM(bidirectionalLL))
                {
                    ExchangeLLWafersWithPMs(bidirectionalLL);
                    return;
                }
            }
            else
            {
                //default InOutPath                
                int ll1_inProcessCount = Math.Min(Math.Min(pm_count.Item1, 2), ll1_process_count.Item3);
                int ll1_outProcessCount = Math.Min(Math.Min(ll1_process_count.Item2, 2), (pm_count.Item2 + ll1_inProcessCount));
                int ll1_totalProcessCount = ll1_inProcessCount + ll1_outProcessCount;

                int ll2_inProcessCount = Math.Min(Math.Min(pm_count.Item1, 2), ll2_process_count.Item3);
                int ll2_outProcessCount = Math.Min(Math.Min(ll2_process_count.Item2, 2), (pm_count.Item2 + ll2_inProcessCount));
                int ll2_totalProcessCount = ll2_inProcessCount + ll2_outProcessCount;

                // LoadLockA is served when B is not at vacuum and the totals tie, when A's total
                // is higher, or when B is not ready and A has any work. The first two groups do
                // not require A's total to be non-zero.
                if (IsLoadReadyForTM(ModuleName.LoadLockA))
                {
                    if (!_vacSchedulers[ModuleName.LoadLockB].IsVac && ll1_totalProcessCount == ll2_totalProcessCount
                        || ll1_totalProcessCount > ll2_totalProcessCount
                        || (!IsLoadReadyForTM(ModuleName.LoadLockB) && ll1_totalProcessCount > 0))
                    {
                        ExchangeLLWafersWithPMs(ModuleName.LoadLockA);
                        return;
                    }
                }

                // LoadLockB is served only when it is ready and has a positive total; otherwise
                // the pass ends with nothing planned.
                if (IsLoadReadyForTM(ModuleName.LoadLockB) && ll2_totalProcessCount > 0)
                {
                    ExchangeLLWafersWithPMs(ModuleName.LoadLockB);
                    return;
                }
            }
        }

        /// <summary>
        /// process all posible moving slot and command TM Robot send moving message
        /// </summary>
        private void RuningTMRobotTask()
        {
            // Destinations are recorded only after the robot accepts the whole array, so a
            // rejected post leaves _vacWaferTargets unchanged.
            if (_movingItems.Count > 0 && _tmRobot.PostMoveItems(_movingItems.ToArray()))
            {
                foreach (var item in _movingItems)
                {
                    var wafer = Singleton<WaferManager>.Instance.GetWafer(item.SourceModule, item.SourceSlot);
                    // A listed source slot without a wafer fails the whole cycle. Targets for the
                    // items after it are not recorded.
                    if (wafer.IsEmpty)
                    {
                        _cycleState = RState.Failed;
                        LOG.Write(eEvent.ERR_VACUUM, ModuleName.System, string.Format("Cannot run TM moving task as Get {0}{1} Wafer Info failed", item.SourceModule, item.SourceSlot));
                        return;
                    }

                    var key = new SlotItem(item.DestinationModule, item.DestinationSlot);
                    // The destination slot is keyed to the incoming wafer's inner id, and any
                    // earlier entry for that slot is replaced.
                    _vacWaferTargets[key] = wafer.InnerId;
                }
            }
        }

        #endregion

        #region process pm posible task

        /// <summary>
        /// Advances each PM's MovingStatus with a two-phase handshake. While the scheduler is
        /// available, a Wait* state issues a command and moves to Start*. Once the scheduler turns
        /// busy, Start* becomes the running state. When the scheduler is available again, the
        /// running state returns to Idle.
        /// </summary>
        private void ProcessPMTask()
        {
            foreach (var kv in _vacModules)
            {
                if (ModuleHelper.IsPm(kv.Key))
                {
                    if (_vacSchedulers[kv.Key].IsAvailable)
                    {
                        switch (kv.Value.MovingStatus)
                        {
                            // Processing is started by raising the scheduler's wafer-arrived
                            // event, with robot slot 0 as the source and PM slot 0 as the target.
                            case MovingStatus.WaitProcess:
                                {
                                    //Start Processing
                                    _vacSchedulers[kv.Key].EventWaferArrived?.Invoke(this, new WaferMoveArgs(ModuleName.Robot, 0, kv.Key, 0));
                                    _vacModules[kv.Key].MovingStatus = MovingStatus.StartProcess;
                                    break;
                                }
                            case MovingStatus.Processing:
                                {
                                    string portPM;
                                    // When processing ends, the PM is queued for a wafer-to-wafer
                                    // clean on the returned port, and the Idle case later runs
                                    // that clean.
                                    if (IsPMWaferNeedWTWClean(kv.Key, out portPM))
                                    {
                                        _waitWTWCleanPMs.Add(kv.Key, portPM);
                                    }
                                    _vacModules[kv.Key].MovingStatus = MovingStatus.Idle;
                                    break;
                                }
                            // Any finished clean returns the PM to Idle, where the pending-clean
                            // queues are checked again.
                            case MovingStatus.IdleClean:
                            case MovingStatus.PreJobClean:
                            case MovingStatus.PostJobClean:
                            case MovingStatus.WTWClean:
                                _vacModules[kv.Key].MovingStatus = MovingStatus.Idle;
                                break;
                            // An idle PM goes to at most one next state, in this priority:
                            // wafer-to-wafer clean, pre-job clean, post-job clean, then idle
                            // clean. Nothing is started unless IsPMKeepEmpty holds.
                            case MovingStatus.Idle:
                                {
                                    var scheduler_pm = _vacSchedulers[kv.Key] as SchedulerPM;
                                    //ensure pm is empty and PRE/POST/WTW job clean is done
                                    if (!IsPMKeepEmpty(kv.Key))
                                    {
                                        break;
                                    }
                                    if (_waitWTWCleanPMs.ContainsKey(kv.Key))
                                    {
                                        //If no wafer in pm then run WTWCleanJob
                                        _vacModules[kv.Key].MovingStatus = MovingStatus.WaitWTWClean;
                                        break;
                                    }
                                    if (_waitPreCleanPMs.Contains(kv.Key))
                                    {
                                        //If no wafer in pm then run PreCleanJob
                                        _vacModules[kv.Key].MovingStatus = MovingStatus.WaitPreJobClean;
                                        break;
                                    }

                                    if (_waitPostCleanPMs.Contains(kv.Key))
                                    {
                                        //If no wafer in pm then run PostCleanJob
                                        _vacModules[kv.Key].MovingStatus = MovingStatus.WaitPostJobClean;
                                        break;
                                    }

                                    // Idle clean is entered only when the scheduler reports that
                                    // it started one; otherwise the PM stays Idle.
                                    if (!scheduler_pm.RunIdleCleanTask())
                                    {
                                        break;
                                    }
                                    _vacModules[kv.Key].MovingStatus = MovingStatus.StartIdleClean;
                                    break;
                                }
                            case MovingStatus.WaitPreJobClean:
                                {
                                    // The status is reset to Idle first, so a PM whose clean
                                    // cannot start returns to the Idle checks on the next pass
                                    // instead of staying in the wait state.
                                    _vacModules[kv.Key].MovingStatus = MovingStatus.Idle;

                                    var scheduler_pm = _vacSchedulers[kv.Key] as SchedulerPM;
                                    //ensure pm is empty and PRE/POST/WTW job clean is done
                                    string portPM;
                                    if (IsPMKeepEmpty(kv.Key) && IsPreJobCleanPending(kv.Key, out portPM))
                                    {
                                        //clean self port
                                        if (scheduler_pm.RunJobCleanTask(portPM))
                                        {
                                            _vacModules[kv.Key].MovingStatus = MovingStatus.StartPreJobClean;
                                        }
                                        // The pending entry is removed whether or not
                                        // RunJobCleanTask succeeded, so a failed start is not
                                        // retried from this queue.
                                        _waitPreCleanPMs.Remove(kv.Key);
                                    }
                                    break;
                                }
                            case MovingStatus.WaitPostJobClean:
                                {
                                    _vacModules[kv.Key].MovingStatus = MovingStatus.Idle;

                                    var scheduler_pm = _vacSchedulers[kv.Key] as SchedulerPM;
                                    string portPM;
                                    if (IsPMKeepEmpty(kv.Key) && IsPostJobCleanPending(kv.Key, out portPM))
                                    {
                                        //clean self port
                                        if (scheduler_pm.RunJobCleanTask(portPM))
                                        {
                                            _vacModules[kv.Key].MovingStatus = MovingStatus.StartPostJobClean;
                                        }
                                        _waitPostCleanPMs.Remove(kv.Key);
                                    }
                                    break;
                                }
                            case MovingStatus.WaitWTWClean:
                                {
                                    _vacModules[kv.Key].MovingStatus = MovingStatus.Idle;

                                    var scheduler_pm = _vacSchedulers[kv.Key] as SchedulerPM;
                                    //ensure pm has been pumping/Idle 
                                    if (IsPMKeepEmpty(kv.Key) && _waitWTWCleanPMs.ContainsKey(kv.Key))
                                    {
                                        //clean self port
                                        var port = _waitWTWCleanPMs[kv.Key].Trim();
                                        // The port is trimmed before use. The entry is removed
                                        // only when the port is non-blank, and then whether or not
                                        // the clean started.
                                        if (port.Length > 0)
                                        {
                                            if (scheduler_pm.RunJobCleanTask(port))
                                            {
                                                _vacModules[kv.Key].MovingStatus = MovingStatus.StartWTWClean;
                                            }
                                            _waitWTWCleanPMs.Remove(kv.Key);
                                        }
                                    }
                                    break;
                                }
                            default:
                                break;
                        }
                    }
                    else
                    {
                        // While the scheduler is busy, only Start* states move to their running
                        // states. Other states wait until the scheduler is available again.
                        switch (kv.Value.MovingStatus)
                        {
                            case MovingStatus.StartProcess:
                                _vacModules[kv.Key].MovingStatus = MovingStatus.Processing;
                                break;
                            case MovingStatus.StartIdleClean:
                                _vacModules[kv.Key].MovingStatus = MovingStatus.IdleClean;
                                break;
                            case MovingStatus.StartPreJobClean:
                                _vacModules[kv.Key].MovingStatus = MovingStatus.PreJobClean;
                                break;
                            case MovingStatus.StartPostJobClean:
                                _vacModules[kv.Key].MovingStatus = MovingStatus.PostJobClean;
                                break;
                            case MovingStatus.StartWTWClean:
                                _vacModules[kv.Key].MovingStatus = MovingStatus.WTWClean;
                                break;
                            default:
                                break;
                        }
                    }
                }
            }
        }
        #endregion

        #region schedule ATM moving

        /// <summary>
        /// Reports which TM blade can take a wafer. Slot 0 is treated as the upper blade and slot 1
        /// as the lower. Example: only slot 0 loaded gives Blade2 free, and only slot 1 loaded
        /// gives Blade1.
        /// </summary>
        private Hand GetTMRobotFreeHand()
        {
            bool upper = Singleton<WaferManager>.Instance.CheckHasWafer(ModuleName.Robot, 0);
            bool lower = Singleton<WaferManager>.Instance.CheckHasWafer(ModuleName.Robot, 1);
            if (upper && lower)
            {
                return Hand.None;
            }
            else if (!upper && !lower)
            {
                return Hand.Both;
            }
            else if (upper)
            {
                return Hand.Blade2;
            }
            else
            {
                return Hand.Blade1;
            }
        }

        /// <summary>
        /// True when the wafer in mod/slot must leave for a load lock or PM. It needs a live job
        /// and sequence with a remaining step, a next step that does not list the current module,
        /// and a next step that lists at least one LL or PM.
        /// </summary>
        private bool IsVacWaferReadyOut(ModuleName mod, int slot)
        {
            WaferInfo wafer = Singleton<WaferManager>.Instance.GetWafer(mod, slot);
            if (wafer.IsEmpty)
            {
                return false;
            }
            if (wafer.ProcessJob == null || wafer.ProcessJob.Sequence == null)
            {
                return false;
            }
            if (wafer.NextSequenceStep >= wafer.ProcessJob.Sequence.Steps.Count)
            {
                return false;
            }
            // A wafer whose next step lists its current module still has work there, so it is not
            // ready to leave.
            if (wafer.ProcessJob.Sequence.Steps[wafer.NextSequenceStep].StepModules.Contains(mod))
            {
                return false;
            }

            foreach (var module in wafer.ProcessJob.Sequence.Steps[wafer.NextSequenceStep].StepModules)
            {
                if (ModuleHelper.IsLoadLock(module) || ModuleHelper.IsPm(module))
                {
                    return true;
                }
            }


            return false;
        }

        /// <summary>
        /// EFEM robot tasks are started only when no EFEM moves are pending and the EFEM robot is
        /// available and not running. PumpingEFEMRobotTask always runs before RuningEFEMRobotTask.
        /// </summary>
        private void driveAtmSystem()
        {
            if (_efemMovingItems.Count == 0 && _efemRobot.IsAvailable && _efemRobot.RobotStatus != RState.Running)
            {
                PumpingEFEMRobotTask();
                RuningEFEMRobotTask();
            }
        }

        #endregion
    }
}
