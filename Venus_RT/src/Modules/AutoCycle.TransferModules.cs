/*
 * Starts control jobs, resets scheduling state, registers manual wafer returns, and plans
 * vacuum-side transfers for the TM robot. InitModules fills the ATM and vacuum scheduler and flag
 * dictionaries, and places each load lock in both. PumpingTMRobotTask gathers vacuum slots that
 * can give a wafer into _vacReadyOutSlots and slots that can take one into _vacReadyInSlots.
 * ProcessTMRobotTask reads those to queue MoveItems in _movingItems and mark the modules involved
 * as Moving. SearchWaferDestination, SearchWaitInSlots and GetModuleValidSlots match a wafer's
 * next sequence step against free or emptying slots. Clear empties all of this state and returns
 * the cycle to Idle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torrozo.Core.Common;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using Venus_Core;
using Venus_RT.Modules.Schedulers;
using RState = Venus_Core.RState;

namespace Venus_RT.Modules
{
    using MECF.Framework.Common.Equipment;
    using MECF.Framework.Common.Jobs;
    using MECF.Framework.Common.SubstrateTrackings;
    using Torrozo.Sorter.Common;
    using MECF.Framework.Common.Schedulers;
    using SchedulerModule = Venus_RT.Scheduler.SchedulerModule;

    internal partial class AutoCycle : ICycle
    {
        #region TransferModules
        #region Methods

        /// <summary>
        /// A name with no match sets reason, logs and returns false. Otherwise the method returns
        /// true, whatever state the job is in.
        /// </summary>
        public bool StartJob(string jobName, out string reason)
        {
            reason = "";

            var ctrlJob = _lstControlJobs.Find(x => x.Name == jobName);
            if (ctrlJob == null)
            {
                reason = $"start job rejected, not found job with id {jobName}";
                LOG.Write(eEvent.ERR_ROUTER, ModuleName.System, reason);
                return false;
            }

            // Only a job still Posted is promoted, timestamped and reported to the database and FA
            // callbacks. Calling StartJob again for a job already Selected skips this block but
            // still marks the cycle Running.
            if (ctrlJob.State == EnumControlJobState.Posted)
            {
                ctrlJob.SetState(EnumControlJobState.Selected);
                ctrlJob.JetState = EnumJetCtrlJobState.Executing;
                (_atmSchedulers[ctrlJob.Module.Converter()] as SchedulerLoadPort).NoteJobStart();

                ctrlJob.StartTime = DateTime.Now;
                _dbCallback.LotCreated(ctrlJob);
                _faCallback.JobStarted(ctrlJob, GetFirstProcessJob(ctrlJob));
            }

            // The stopwatch restarts only when it is stopped, so starting a second job does not
            // reset the timing of a cycle already under way.
            if (_cycleWatch.IsRunning == false)
            {
                _cycleWatch.Restart();
            }

            // The per-load-port counters are seeded with zero the first time a port starts a job.
            // The key test looks at _lpCycleWafer alone, so both dictionaries are expected to hold
            // the same keys.
            if (_lpCycleWafer.Keys.Contains(ctrlJob.Module.Converter()) == false)
            {
                _lpCycleCount.Add(ctrlJob.Module.Converter(), 0);
                _lpCycleWafer.Add(ctrlJob.Module.Converter(), 0);
            }


            _cycleState = RState.Running;

            return true;
        }

        /// <summary>
        /// 清除所有缓存的Job和状态
        /// </summary>
        public void Clear()
        {
            _vacWaferTargets.Clear();
            _atmWaferTargets.Clear();
            _movingItems.Clear();
            _efemMovingItems.Clear();
            _waitPreCleanPMs.Clear();
            _waitPostCleanPMs.Clear();
            _waitWTWCleanPMs.Clear();
            
            // The finish triggers are reset in the same pass as the move lists cleared above.
            _vacMoveFinishTrig.RST = true;
            _atmMoveFinishTrig.RST = true;

            _efemRobot.ResetTask();
            _tmRobot.ResetTask();

            // Every scheduler task is reset and every flag is set to Idle. Load locks share one
            // scheduler object across both dictionaries, so their ResetTask runs once in each
            // loop.
            foreach (var module in _vacSchedulers)
            {
                module.Value.ResetTask();
                _vacModules[module.Key].MovingStatus = MovingStatus.Idle;
            }

            foreach (var moduleP in _atmSchedulers)
            {
                moduleP.Value.ResetTask();
                _atmModules[moduleP.Key].MovingStatus = MovingStatus.Idle;
            }

            _lstControlJobs.Clear();

            // Keys are copied with ToList because assigning through the indexer while enumerating
            // Keys would break the enumeration. Load port entries stay in the dictionary but point
            // to null.
            foreach (var key in _loadportControlJobDic.Keys.ToList())
            {
                _loadportControlJobDic[key] = null;
            }

            _lstProcessJobs.Clear();
            // The cycle stays Idle until StartJob sets it Running again.
            _cycleState = RState.Idle;
        }

        /// <summary>
        /// objs must hold a ModuleName and then an int slot, because the casts below throw on other
        /// types. A true result only means the wafer's InnerId was queued on _lstReturnWafers; no
        /// move is made here.
        /// </summary>
        public bool ManualReturnWafer(object[] objs)
        {
            var moduleName = (ModuleName)objs[0];
            var slot = (int)objs[1];

            if (_vacSchedulers.Keys.Contains(moduleName) == false && _atmSchedulers.Keys.Contains(moduleName) == false)
            {
                LOG.Write(eEvent.ERR_ROUTER, ModuleName.System, $"Invalid source module {moduleName} for manual return wafer");
                return false;
            }

            if (WaferManager.Instance.CheckNoWafer(moduleName, slot))
            {
                LOG.Write(eEvent.ERR_ROUTER, ModuleName.System, $"Can not return wafer as {moduleName} {slot} has no wafer");
                return false;
            }

            // This check rejects any module missing from _vacSchedulers, even one the first check
            // allowed through as an ATM module. Only an idle PM or load lock that holds a wafer
            // gets past it.
            if (_vacSchedulers.Keys.Contains(moduleName) == false || _vacSchedulers[moduleName].IsIdle == false)
            {
                LOG.Write(eEvent.ERR_ROUTER, ModuleName.System, $"The module: {moduleName} is not ready for return wafer");
                return false;
            }

            WaferInfo waferInfo = WaferManager.Instance.GetWafer(moduleName, slot);
            LOG.Write(eEvent.EV_ROUTER, ModuleName.System, $"Manual return  wafer: {waferInfo.WaferOrigin} at {moduleName} {slot} while system is auto running");
            _lstReturnWafers.Add(waferInfo.InnerId);
            return true;
        }

        /// <summary>
        /// Only installed modules are registered, and each one gets Middle priority.
        /// </summary>
        private void InitModules()
        {
            ModuleName[] lplalist = new[] { ModuleName.LP1, ModuleName.LP2, ModuleName.LP3, ModuleName.Aligner1, ModuleName.Aligner2, ModuleName.Cooling1, ModuleName.Cooling2 };
            foreach (var lp in lplalist)
            {
                if (!ModuleHelper.IsInstalled(lp))
                {
                    continue;
                }

                // Load ports, aligners and coolers are registered the same way. An installed entry
                // that is none of these is skipped.
                if (ModuleHelper.IsLoadPort(lp))
                {
                    _atmSchedulers[lp] = Singleton<TransferModule>.Instance.GetScheduler(lp);
                    _atmModules[lp] = new ModuleFlag(ModulePriority.Middle);
                }
                else if (ModuleHelper.IsAligner(lp) || ModuleHelper.IsCooling(lp))
                {
                    _atmSchedulers[lp] = Singleton<TransferModule>.Instance.GetScheduler(lp);
                    _atmModules[lp] = new ModuleFlag(ModulePriority.Middle);
                }
            }

            ModuleName[] listVac = new[] { ModuleName.PM1, ModuleName.PM2, ModuleName.PM3, ModuleName.PM4, ModuleName.PM5, ModuleName.PM6 };
            foreach (var lp in listVac)
            {
                if (!ModuleHelper.IsInstalled(lp))
                {
                    continue;
                }

                _vacSchedulers[lp] = Singleton<TransferModule>.Instance.GetScheduler(lp);
                _vacModules[lp] = new ModuleFlag(ModulePriority.Middle);
            }

            // Each load lock shares a single scheduler instance between the vacuum and ATM sides.
            // Each side gets its own ModuleFlag, so the two sides track moving status separately.
            ModuleName[] list = new[] { ModuleName.LLA, ModuleName.LLB };
            foreach (var item in list)
            {
                if (!ModuleHelper.IsInstalled(item))
                {
                    continue;
                }

                var ll = Singleton<TransferModule>.Instance.GetScheduler(item);
                _vacSchedulers[item] = ll;
                _vacModules[item] = new ModuleFlag(ModulePriority.Middle);
                _atmSchedulers[item] = ll;
                _atmModules[item] = new ModuleFlag(ModulePriority.Middle);
            }
        }

        private void prelude()
        {
        }

        private void epilogue()
        {
            // Arrival checks and PM and aligner task handling run before the job status updates
            // and the load-lock path update, in the order shown.
            CheckWaferArrived();
            ProcessPMTask();
            ProcessAlignerTask();

            UpdateProcessJobStatus();
            UpdateControlJobStatus();
            UpdateLLInOutPathProperty();
        }

        private void driveVacSystem()
        {
            // Vacuum routing is planned only when the TM robot is available, not running, and has
            // nothing left in _movingItems, so a new plan never overlaps moves still queued.
            if (_tmRobot.IsAvailable && _movingItems.Count == 0 && _tmRobot.RobotStatus != RState.Running)
            {
                //搜索VAC内部Part路由
                RoutingInnerPart();

                RuningTMRobotTask();
            }
        }

        private void PumpingTMRobotTask()
        {
            if (!_tmRobot.IsAvailable || _tmRobot.RobotStatus == RState.Running)
            {
                return;
            }

            // Only available modules whose vacuum flag is Idle are examined. Entries are added on
            // top of what the dictionaries already hold, because ProcessTMRobotTask is what
            // empties them.
            foreach (KeyValuePair<ModuleName, SchedulerModule> vacModule in _vacSchedulers)
            {
                if (vacModule.Value.IsAvailable && _vacModules[vacModule.Key].MovingStatus == MovingStatus.Idle)
                {
                    //LL Module
                    if (vacModule.Key.IsLoadLock())
                    {
                        // For a load lock, in-slots holding a wafer that is ready to leave become
                        // out candidates, and empty out-slots become in candidates. Both are
                        // skipped while the EFEM has reserved the lock.
                        var slots = (vacModule.Key == ModuleName.LLA ? _LLAInSlot : _LLBInSlot);
                        foreach (var slot in slots)
                        {
                            if (IsLoadLockReservedByEFEM(vacModule.Key) == false &&
                                WaferManager.Instance.CheckHasWafer(vacModule.Key, slot) && IsVacWaferReadyOut(vacModule.Key, slot))
                            {
                                _vacReadyOutSlots.Add(new SlotItem(vacModule.Key, slot), vacModule.Value.WaferArrivedTicks(slot));
                            }
                        }

                        slots = (vacModule.Key == ModuleName.LLA ? _LLAOutSlot : _LLBOutSlot);
                        foreach (var slot in slots)
                        {
                            if (IsLoadLockReservedByEFEM(vacModule.Key) == false &&
                                WaferManager.Instance.CheckNoWafer(vacModule.Key, slot))
                            {
                                _vacReadyInSlots.Add(new SlotItem(vacModule.Key, slot), vacModule.Value.WaferArrivedTicks(slot));
                            }
                        }
                    }
                    else
                    {
                        // Other modules use slot 0 only. A ready wafer makes the slot an out
                        // candidate and an empty slot makes it an in candidate; a wafer that is
                        // not yet ready makes it neither.
                        if (WaferManager.Instance.CheckHasWafer(vacModule.Key, 0) && IsVacWaferReadyOut(vacModule.Key, 0))
                        {
                            _vacReadyOutSlots.Add(new SlotItem(vacModule.Key, 0), vacModule.Value.WaferArrivedTicks(0));
                        }
                        else if (WaferManager.Instance.CheckNoWafer(vacModule.Key, 0))
                        {
                            _vacReadyInSlots.Add(new SlotItem(vacModule.Key, 0), vacModule.Value.WaferArrivedTicks(0));
                        }
                    }
                }
            }

            // Out candidates are rebuilt in descending order of WaferArrivedTicks. This order is
            // the one ProcessTMRobotTask uses when it tries them.
            _vacReadyOutSlots = _vacReadyOutSlots
                .OrderByDescending(item => item.Value)
                .ToDictionary(k => k.Key, v => v.Value);
        }

        /// <summary>
        /// A failed search leaves destSlot as System with slot -1.
        /// </summary>
        private bool SearchWaferDestination(SlotItem outSlot, out SlotItem destSlot)
        {
            destSlot = new SlotItem(ModuleName.System, -1);

            var wafer = WaferManager.Instance.GetWafer(outSlot.Module, outSlot.Slot);
            // There is no destination for an empty slot, a wafer with no job or sequence, or a
            // wafer whose steps are all done.
            if (wafer.IsEmpty || wafer.ProcessJob == null || wafer.ProcessJob.Sequence == null || wafer.NextSequenceStep >= wafer.ProcessJob.Sequence.Steps.Count)
            {
                return false;
            }

            // Modules are tried in StepModules order, then slots in the order GetModuleValidSlots
            // gives. The first slot wins if no queued move targets it, it is listed as ready-in,
            // its flag is Idle and its scheduler is available. Example: next step [PM1, PM2] with
            // PM1 occupied and PM2 empty and idle gives PM2 slot 0.
            foreach (var next_module in wafer.ProcessJob.Sequence.Steps[wafer.NextSequenceStep].StepModules)
            {
                var arrItems = GetModuleValidSlots(next_module);
                foreach (var nSlot in arrItems)
                {
                    if (_movingItems.Exists(mItem => mItem.DestinationModule == next_module && mItem.DestinationSlot == nSlot))
                    {
                        continue;
                    }

                    foreach (var readySlot in _vacReadyInSlots)
                    {
                        if (readySlot.Key.Module == next_module && readySlot.Key.Slot == nSlot && _vacModules[next_module].MovingStatus == MovingStatus.Idle
                            && _vacSchedulers[next_module].IsAvailable)
                        {
                            destSlot.Module = next_module;
                            destSlot.Slot = nSlot;
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Looks for an occupied PM in the load-lock wafer's next step whose own wafer has
        /// somewhere to go. The PM is returned as replaceSlot and that wafer's destination as
        /// destSlot, so the caller can clear the PM and then load the load-lock wafer into it.
        /// </summary>
        private bool SearchCanReplaceSlot(SlotItem llSlot, out SlotItem replaceSlot, out SlotItem destSlot)
        {
            replaceSlot = new SlotItem(ModuleName.System, -1);
            destSlot = new SlotItem(ModuleName.System, -1);
            var wafer = WaferManager.Instance.GetWafer(llSlot.Module, llSlot.Slot);
            if (wafer.IsEmpty || wafer.ProcessJob == null || wafer.ProcessJob.Sequence == null || wafer.NextSequenceStep >= wafer.ProcessJob.Sequence.Steps.Count)
            {
                return false;
            }

            foreach (var next_module in wafer.ProcessJob.Sequence.Steps[wafer.NextSequenceStep].StepModules)
            {
                // Non-PM steps and empty PMs are skipped, because only a PM holding a wafer can be
                // swapped.
                if (next_module.IsPm() == false || WaferManager.Instance.CheckNoWafer(next_module, 0))
                {
                    continue;
                }

                if (SearchWaferDestination(new SlotItem(next_module, 0), out destSlot))
                {
                    replaceSlot.Module = next_module;
                    replaceSlot.Slot = 0;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns empty slots that no move targets, plus occupied slots that a queued move is
        /// already emptying. A slot being vacated therefore counts as usable. Load locks reserved
        /// by the EFEM, and modules that are neither load locks nor PMs, give an empty queue.
        /// </summary>
        private Queue<int> GetModuleValidSlots(ModuleName mod)
        {
            var arrItems = new Queue<int>();
            if (mod.IsLoadLock())
            {
                if (IsLoadLockReservedByEFEM(mod))
                {
                    return arrItems;
                }

                // Example: LLA in-slots are [0, 1]. Slot 0 is empty and untargeted, and slot 1
                // holds a wafer that a queued move takes away. The queue becomes [0, 1].
                foreach (int slot in mod == ModuleName.LLA ? _LLAInSlot : _LLBInSlot)
                {
                    if (WaferManager.Instance.CheckNoWafer(mod, slot)
                        && !_movingItems.Exists(item => item.DestinationModule == mod && item.DestinationSlot == slot))
                    {
                        arrItems.Enqueue(slot);
                    }

                    if (WaferManager.Instance.CheckHasWafer(mod, slot)
                        && _movingItems.Exists(item => item.SourceModule == mod && item.SourceSlot == slot))
                    {
                        arrItems.Enqueue(slot);
                    }
                }
            }
            else if (mod.IsPm())
            {
                // For a PM, a move into any slot of the module blocks slot 0. A move out of any
                // slot of the module makes an occupied slot 0 count.
                if (WaferManager.Instance.CheckNoWafer(mod, 0)
                    && !_movingItems.Exists(item => item.DestinationModule == mod))
                {
                    arrItems.Enqueue(0);
                }

                if (WaferManager.Instance.CheckHasWafer(mod, 0)
                    && _movingItems.Exists(item => item.SourceModule == mod))
                {
                    arrItems.Enqueue(0);
                }
            }

            return arrItems;
        }

        /// <summary>
        /// The default is one slot, which is what a PM gets. Load locks use their configured
        /// counts, load ports read EFEM.LoadPort.SlotNumber, and either robot counts its two hands.
        /// </summary>
        private int GetModuleSlotCount(ModuleName mod)
        {
            int nCount = 1;
            if (mod.IsLoadLock())
            {
                nCount = mod == ModuleName.LLA ? _LLASlotNumber : _LLBSlotNumber;
            }
            else if (mod.IsLoadPort())
            {
                nCount = SC.GetValue<int>("EFEM.LoadPort.SlotNumber");
            }
            else if (mod.IsTMRobot() || mod.IsEFEMRobot())
            {
                nCount = 2;
            }

            return nCount;
        }

        /// <summary>
        /// Builds moves that carry wafers from other ready-out slots into inModule, taking
        /// inModule's valid slots in queue order. Sources are skipped if they are inModule itself,
        /// not Idle, reserved by the EFEM, already moving, or already listed. Every move uses hand
        /// A.
        /// </summary>
        private List<MoveItem> SearchWaitInSlots(ModuleName inModule)
        {
            List<MoveItem> lstNextMove = new List<MoveItem>();

            var arrItems = GetModuleValidSlots(inModule);
            foreach (var slot in _vacReadyOutSlots)
            {
                if (slot.Key.Module == inModule)
                {
                    continue;
                }

                if (_vacModules[slot.Key.Module].MovingStatus != MovingStatus.Idle
                    || IsLoadLockReservedByEFEM(slot.Key.Module))
                {
                    continue;
                }

                var waferInfo = WaferManager.Instance.GetWafer(slot.Key.Module, slot.Key.Slot);
                if (waferInfo.IsEmpty || waferInfo.ProcessJob == null || waferInfo.ProcessJob.Sequence == null
                    || waferInfo.NextSequenceStep >= waferInfo.ProcessJob.Sequence.Steps.Count)
                {
                    continue;
                }

                foreach (var step in waferInfo.ProcessJob.Sequence.Steps[waferInfo.NextSequenceStep].StepModules)
                {
                    // After the queue runs out no more moves are added, so the list never holds
                    // more entries than the valid slots found at the start.
                    if (step != inModule || arrItems.Count <= 0)
                    {
                        continue;
                    }

                    if (_movingItems.Exists(item => item.SourceModule == slot.Key.Module && item.SourceSlot == slot.Key.Slot))
                    {
                        continue;
                    }

                    if (lstNextMove.Exists(item => item.SourceModule == slot.Key.Module && item.SourceSlot == slot.Key.Slot))
                    {
                        continue;
                    }

                    lstNextMove.Add(new MoveItem(slot.Key.Module, slot.Key.Slot, inModule, arrItems.Dequeue(), Torrozo.Sorter.Common.Hand.A));
                }
            }

            return lstNextMove;
        }

        /// <summary>
        /// InitModules adds no _vacModules entry for the TM robot, so a robot end is skipped and
        /// only real modules get the status.
        /// </summary>
        private void UpdateItemMovingStatus(MoveItem moveItem, MovingStatus status = MovingStatus.Moving)
        {
            if (!moveItem.DestinationModule.IsTMRobot())
            {
                _vacModules[moveItem.DestinationModule].MovingStatus = status;
            }

            if (!moveItem.SourceModule.IsTMRobot())
            {
                _vacModules[moveItem.SourceModule].MovingStatus = status;
            }
        }

        private void UpdateModuleMovingStatus(ModuleName module, MovingStatus status = MovingStatus.Moving)
        {
            if (!module.IsTMRobot())
            {
                _vacModules[module].MovingStatus = status;
            }
        }

        private void ProcessTMRobotTask()
        {
            if (!_tmRobot.IsAvailable || _tmRobot.RobotStatus == RState.Running)
            {
                return;
            }

            // With a wafer on either hand, only placing is planned. Each occupied hand i gets a
            // move with Hand i, and only the destination is flagged. The two hands cannot get the
            // same slot, because SearchWaferDestination skips slots already targeted in
            // _movingItems.
            if (WaferManager.Instance.CheckHasWafer(ModuleName.TMRobot, 0) || WaferManager.Instance.CheckHasWafer(ModuleName.TMRobot, 1))
            {
                for (var i = 0; i < 2; i++)
                {
                    if (WaferManager.Instance.CheckHasWafer(ModuleName.TMRobot, i) && SearchWaferDestination(new SlotItem(ModuleName.TMRobot, i), out var destSlot))
                    {
                        _movingItems.Add(new MoveItem(ModuleName.TMRobot, i, destSlot.Module, destSlot.Slot, (Hand)i));
                        UpdateModuleMovingStatus(destSlot.Module);
                    }
                }
            }
            else
            {
                // With both hands empty, out candidates are tried in the order PumpingTMRobotTask
                // set. The first candidate that yields a plan returns at once, leaving both ready
                // lists as they are.
                foreach (var moveItem in _vacReadyOutSlots)
                {
                    if (_vacModules[moveItem.Key.Module].MovingStatus != MovingStatus.Idle)
                    {
                        continue;
                    }

                    if (moveItem.Key.Module.IsLoadLock())
                    {
                        if (IsLoadLockReservedByEFEM(moveItem.Key.Module))
                        {
                            continue;
                        }

                        // The status tuple is read before any move is queued, and its second item
                        // alone decides whether a second wafer from the same lock is planned.
                        var status = GetLLProcessStatusCount(moveItem.Key.Module);

                        if (SearchWaferDestination(moveItem.Key, out var destSlot))
                        {
                            _movingItems.Add(new MoveItem(moveItem.Key.Module, moveItem.Key.Slot, destSlot.Module, destSlot.Slot, Hand.A));
                            UpdateModuleMovingStatus(moveItem.Key.Module);
                            UpdateModuleMovingStatus(destSlot.Module);

                            // A second ready wafer from the same lock with a direct destination is
                            // added, without a hand. Only the first match is taken.
                            if (status.Item2 > 1)
                            {
                                foreach (var slot in _vacReadyOutSlots)
                                {
                                    if (slot.Key.Module == moveItem.Key.Module && slot.Key.Slot != moveItem.Key.Slot
                                                                               && SearchWaferDestination(slot.Key, out var dest))
                                    {
                                        _movingItems.Add(new MoveItem(slot.Key.Module, slot.Key.Slot, dest.Module, dest.Slot));
                                        UpdateModuleMovingStatus(dest.Module);
                                        break;
                                    }
                                }

                                // If _movingItems was empty before this pass, a count of 1 means
                                // no second wafer found a direct destination. The fallback then
                                // queues load lock to PM and PM to that PM wafer's destination,
                                // and returns at once.
                                if (_movingItems.Count == 1)
                                {
                                    foreach (var slot in _vacReadyOutSlots)
                                    {
                                        if (slot.Key.Module == moveItem.Key.Module && slot.Key.Slot != moveItem.Key.Slot
                                                                                   && SearchCanReplaceSlot(slot.Key, out var replace, out var dest))
                                        {
                                            _movingItems.Add(new MoveItem(slot.Key.Module, slot.Key.Slot, replace.Module, replace.Slot));
                                            _movingItems.Add(new MoveItem(replace.Module, replace.Slot, dest.Module, dest.Slot));
                                            UpdateModuleMovingStatus(replace.Module);
                                            UpdateModuleMovingStatus(destSlot.Module);
                                            return;
                                        }
                                    }
                                }
                            }

                            // 生成大气抽真空Part到BUFF的动作
                            var movePartCounter = 0;
                            // The counter caps these fill-in moves into the load lock at two. Any
                            // move whose destination flag is not Idle is skipped.
                            foreach (MoveItem item in SearchWaitInSlots(moveItem.Key.Module))
                            {
                                if (_vacModules[item.DestinationModule].MovingStatus != MovingStatus.Idle || movePartCounter >= 2)
                                {
                                    continue;
                                }

                                _movingItems.Add(item);
                                UpdateItemMovingStatus(item);
                                ++movePartCounter;
                            }

                            return;
                        }
                    }
                    else
                    {
                        // A non-load-lock source takes a single wafer with hand A, and both ends
                        // are flagged.
                        if (SearchWaferDestination(moveItem.Key, out var destSlot))
                        {
                            _movingItems.Add(new MoveItem(moveItem.Key.Module, moveItem.Key.Slot, destSlot.Module, destSlot.Slot, Hand.A));
                            UpdateModuleMovingStatus(moveItem.Key.Module);
                            UpdateModuleMovingStatus(destSlot.Module);

                            // 生成大气抽真空Part到BUFF的动作
                            var movePartCounter = 0;
                            // At most one wafer waiting to enter the destination module is added,
                            // and only if its source flag is Idle.
                            foreach (MoveItem item in SearchWaitInSlots(destSlot.Module))
                            {
                                if (_vacModules[item.SourceModule].MovingStatus != MovingStatus.Idle || movePartCounter >= 1)
                                {
                                    continue;
                                }

                                _movingItems.Add(item);
                                UpdateItemMovingStatus(item);
                                ++movePartCounter;
                            }

                            // 生成Wafer 回退的动作
                            if (movePartCounter == 0 && false == IsPMWaferNeedWTWClean(moveItem.Key.Module, out _))
                            {
                                var movePartCounter1 = 0;
                                foreach (MoveItem item in SearchWaitInSlots(moveItem.Key.Module))
                                {
                                    if (_vacModules[item.SourceModule].MovingStatus != MovingStatus.Idle || movePartCounter1 >= 1)
                                    {
                                        continue;
                                    }
                                    _movingItems.Add(item);
                                    UpdateItemMovingStatus(item);
                                    ++movePartCounter1;
                                }
                            }

                            return;
                        }
                    }
                }

                // This line runs only when no candidate produced a plan. Both lists are emptied so
                // the next PumpingTMRobotTask pass rebuilds them from scratch.
                _vacReadyOutSlots.Clear();
                _vacReadyInSlots.Clear();
            }
        }
        #endregion
        #endregion
    }
}
