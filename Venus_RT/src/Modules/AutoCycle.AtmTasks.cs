/*
 * Atmospheric-side scheduling for the auto cycle: it queues EFEM robot moves, runs the aligner
 * state machine, checks that a sequence has usable PMs and recipe files, and confirms wafer
 * arrivals on both the vacuum and atmospheric sides. The task methods (aligner, cooling, manual
 * return) add MoveItems to the shared _efemMovingItems list, and GetEFEMRobotFreeHand reads that
 * same list so a hand already claimed by a queued move is not offered twice. RuningEFEMRobotTask
 * posts the whole list in one call and records, in _atmWaferTargets, which wafer InnerId each
 * destination slot should receive. CheckWaferArrived later matches those targets against
 * WaferManager, advances each wafer's NextSequenceStep and resets module MovingStatus. It clears
 * the move lists only once every target is confirmed and the robot has stopped.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Venus_Core;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.Jobs;
using MECF.Framework.Common.Schedulers;
using MECF.Framework.Common.SubstrateTrackings;
using Venus_RT.Modules.Schedulers;
using Venus_RT.Scheduler;
using Torrozo.Core.Common;
using Torrozo.Core.Util;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.RecipeCenter;
using Torrozo.Core.RT.Routine;
using Torrozo.Sorter.Common;

namespace Venus_RT.Modules
{
    internal partial class AutoCycle : ICycle
    {
        /// <summary>
        /// Returns at most two slot numbers in ascending order. They come from control jobs on lp,
        /// or on any load port when lp is ModuleName.System, that are in PROCESS with a PROCESSING
        /// process job. Each slot must hold a wafer that is present, still has NextSequenceStep 0
        /// and has an online PM left in its sequence. Example: eligible slots 7, 2 and 5 give [2,
        /// 5].
        /// </summary>
        private List<int> GetNextWaferInJobQueue(ModuleName lp)
        {
            List<int> slots = new List<int>();

            foreach (var job in _lstControlJobs)
            {
                // ModuleName.System works as a wildcard here and skips the load-port filter.
                if (lp != ModuleName.System && job.Module != lp.ToString())
                    continue;

                if (job.State == EnumControlJobState.PROCESS)
                {
                    foreach (var pj in _lstProcessJobs)
                    {
                        if (pj.ControlJobName == job.Name && pj.State == EnumProcessJobState.PROCESSING)
                        {
                            foreach (var waferInPj in pj.SlotWafers)
                            {
                                if (CheckWaferNeedProcessAndPMAvailable(waferInPj.Item1, waferInPj.Item2))
                                {
                                    WaferInfo wafer = Singleton<WaferManager>.Instance.GetWafer(waferInPj.Item1, waferInPj.Item2);
                                    // Only wafers whose sequence counter is still 0 are returned,
                                    // so a wafer that has already moved on through its sequence is
                                    // never chosen again.
                                    if (!wafer.IsEmpty && wafer.NextSequenceStep == 0)
                                    {
                                        slots.Add(waferInPj.Item2);
                                    }
                                }
                            }
                        }

                    }
                }
            }

            return slots.OrderBy(item => item).Take(2).ToList();
        }

        /// <summary>
        /// Plans one EFEM move for an aligner. If the aligner holds a ready wafer, that wafer is
        /// picked into a free hand. If the aligner is empty, a ready wafer from the robot's hands
        /// is placed on it. Returns true whenever anything is queued, including moves that other
        /// tasks queued earlier in this round.
        /// </summary>
        private bool ProcessAlignerEFEMRobotTask(ModuleName aligner)
        {
            // Requiring Idle keeps a wafer from being picked while ProcessAlignerTask still has
            // the aligner in WaitAlign, StartAlign or Aligning.
            if (Singleton<WaferManager>.Instance.CheckHasWafer(aligner, 0) && IsAtmWaferReadyOut(aligner, 0) && _atmModules[aligner].MovingStatus == MovingStatus.Idle)
            {

                Hand hand = GetEFEMRobotFreeHand();
                if (hand != Hand.NoHand)
                {
                    _efemMovingItems.Add(new MoveItem(aligner, 0, ModuleName.EFEMRobot, (int)hand, hand));
                }
            }
            else if (Singleton<WaferManager>.Instance.CheckNoWafer(aligner, 0))
            {
                List<int> wafers = GetEfemRobotWaferReadyInHands(aligner);
                if (wafers.Count > 0)
                {
                    // The robot slot index is cast straight to Hand, so the first ready wafer sets
                    // both the source slot and the arm, with slot 0 giving hand 0.
                    _efemMovingItems.Add(new MoveItem(ModuleName.EFEMRobot, wafers.First(), aligner, 0, (Hand)wafers.First()));
                }
            }

            return _efemMovingItems.Count > 0;
        }

        /// <summary>
        /// Works like the aligner task but has no MovingStatus check, and its place branch runs
        /// whenever the pick condition fails, not only when the station is empty.
        /// </summary>
        private bool ProcessCoolingEFEMRobotTask(ModuleName cooling)
        {
            if (Singleton<WaferManager>.Instance.CheckHasWafer(cooling, 0) && IsAtmWaferReadyOut(cooling, 0))
            {
                Hand hand = GetEFEMRobotFreeHand();
                if (hand != Hand.NoHand)
                {
                    _efemMovingItems.Add(new MoveItem(cooling, 0, ModuleName.EFEMRobot, (int)hand, hand));
                }
            }
            else
            {
                List<int> wafers = GetEfemRobotWaferReadyInHands(cooling);
                if (wafers.Count > 0)
                {
                    _efemMovingItems.Add(new MoveItem(ModuleName.EFEMRobot, wafers.First(), cooling, 0, (Hand)wafers.First()));
                }
            }

            return _efemMovingItems.Count > 0;
        }

        /// <summary>
        /// Posts every queued move at once. Only if the robot accepts them does it record the
        /// InnerId each destination slot should receive, which CheckWaferArrived compares later.
        /// Source wafers are read before the motion runs, so they must still be at their sources.
        /// An empty source fails the cycle and stops the loop, and any targets already written stay
        /// in place.
        /// </summary>
        private void RuningEFEMRobotTask()
        {
            if (_efemMovingItems.Count > 0 && _efemRobot.PostMoveItems(_efemMovingItems.ToArray()))
            {
                foreach (var item in _efemMovingItems)
                {
                    WaferInfo wafer = Singleton<WaferManager>.Instance.GetWafer(item.SourceModule, item.SourceSlot);
                    if (wafer.IsEmpty)
                    {
                        _cycleState = RState.Failed;
                        LOG.Write(eEvent.ERR_DICYCLE, ModuleName.System, $"Cannot run EFEM moving task as Get {item.SourceModule}{item.SourceSlot} Wafer Info failed");
                        return;
                    }

                    SlotItem slot = new SlotItem(item.DestinationModule, item.DestinationSlot);
                    _atmWaferTargets[slot] = wafer.InnerId;
                    // A load lock named by the item's Module is marked Moving. CheckWaferArrived
                    // sets it back to Idle once the moves are confirmed.
                    if (ModuleHelper.IsLoadLock(item.Module))
                    {
                        _vacModules[item.Module].MovingStatus = MovingStatus.Moving;
                    }
                }
            }
        }

        /// <summary>
        /// Scans hand 0 and then hand 1. _efemRobotSingleArmOption 0 allows both hands, 1 allows
        /// only hand 0, and 2 allows only hand 1. A hand is free when it is empty and no queued
        /// move places into it, or when its wafer is already queued to leave and nothing is queued
        /// into it. Example: with option 2 and hand 1 empty and unclaimed, the result is (Hand)1.
        /// Returns NoHand when no hand qualifies.
        /// </summary>
        private Hand GetEFEMRobotFreeHand()
        {
            for (int i = 0; i < 2; i++)
            {
                if (_efemRobotSingleArmOption == 0 || _efemRobotSingleArmOption == i + 1)
                {
                    if ((Singleton<WaferManager>.Instance.CheckNoWafer(ModuleName.EFEMRobot, i) && !_efemMovingItems.Exists(item => item.DestinationModule == ModuleName.EFEMRobot && item.DestinationSlot == i)) ||
                        (Singleton<WaferManager>.Instance.CheckHasWafer(ModuleName.EFEMRobot, i) && _efemMovingItems.Exists(item => item.SourceModule == ModuleName.EFEMRobot && item.SourceSlot == i) &&
                         !_efemMovingItems.Exists(item => item.DestinationModule == ModuleName.EFEMRobot && item.DestinationSlot == i)))
                    {
                        return (Hand)i;
                    }
                }
            }

            return Hand.NoHand;
        }

        /// <summary>
        /// Runs a small state machine for each aligner and starts at most one alignment per call,
        /// because the method returns right after issuing Align.
        /// </summary>
        private void ProcessAlignerTask()
        {
            foreach (var item in _atmModules)
            {
                if (!ModuleHelper.IsAligner(item.Key))
                {
                    continue;
                }

                switch (item.Value.MovingStatus)
                {
                    case MovingStatus.WaitAlign:
                        // If the robot is available but the aligner slot is empty, or Align is
                        // refused, the aligner falls back to Idle instead of waiting forever.
                        if (_efemRobot.IsAvailable)
                        {
                            if (!Singleton<WaferManager>.Instance.GetWafer(item.Key, 0).IsEmpty && _efemRobot.Align(0f))
                            {
                                item.Value.MovingStatus = MovingStatus.StartAlign;
                                return;
                            }

                            item.Value.MovingStatus = MovingStatus.Idle;
                        }

                        break;
                    // StartAlign waits until the robot reports busy. Aligning then waits until it
                    // is available again, so Idle is reached only after the robot has been seen
                    // busy and then free.
                    case MovingStatus.StartAlign:
                        if (!_efemRobot.IsAvailable)
                        {
                            item.Value.MovingStatus = MovingStatus.Aligning;
                        }

                        break;
                    case MovingStatus.Aligning:
                        if (_efemRobot.IsAvailable)
                        {
                            item.Value.MovingStatus = MovingStatus.Idle;
                        }
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Moves wafers listed in _lstReturnWafers back to their origin station and slot. In the
        /// first phase, listed wafers already in a hand are queued to their origin and removed from
        /// the list. If that queued anything, the method returns at once. Otherwise listed wafers
        /// in load locks that are ready for a manual move are picked into free hands. They stay on
        /// the list, so a later call sends them home from the hands.
        /// </summary>
        private bool ProcessAtmManaulReturnWafers()
        {
            if (_lstReturnWafers.Count == 0)
            {
                return false;
            }
            for (int i = 0; i < 2; i++)
            {
                if (Singleton<WaferManager>.Instance.CheckHasWafer(ModuleName.EFEMRobot, i))
                {
                    WaferInfo wafer = Singleton<WaferManager>.Instance.GetWafer(ModuleName.EFEMRobot, i);

                    if (_lstReturnWafers.FindIndex(id => id == wafer.InnerId) != -1)
                    {
                        // OriginStation is cast directly to ModuleName to get the return
                        // destination.
                        _efemMovingItems.Add(new MoveItem(ModuleName.EFEMRobot, i, (ModuleName)wafer.OriginStation, wafer.OriginSlot, (Hand)i));
                        _lstReturnWafers.Remove(wafer.InnerId);
                    }
                }
            }

            if (_efemMovingItems.Count > 0)
            {
                return true;
            }

            foreach (var item in _atmSchedulers.Where(x => ModuleHelper.IsLoadLock(x.Key) && IsLoadLockReadyForEFEMManualMove(x.Key)).ToDictionary(k => k.Key, v => v.Value))
            {
                // LLA uses _LLASlotNumber, and every other load lock uses _LLBSlotNumber.
                var maxSlot = item.Key == ModuleName.LLA ? _LLASlotNumber : _LLBSlotNumber;
                for (int i = 0; i < maxSlot; i++)
                {
                    // Stops once two moves are queued.
                    if (_efemMovingItems.Count >= 2)
                    {
                        return true;
                    }

                    if (Singleton<WaferManager>.Instance.CheckHasWafer(item.Key, i))
                    {
                        WaferInfo wafer = Singleton<WaferManager>.Instance.GetWafer(item.Key, i);
                        // The hand is picked again for each slot. A pick queued a moment earlier
                        // names that hand as its destination, so the same hand is not returned
                        // twice.
                        Hand hand = GetEFEMRobotFreeHand();

                        if (hand != Hand.NoHand && _lstReturnWafers.FindIndex(id => id == wafer.InnerId) != -1)
                        {
                            _efemMovingItems.Add(new MoveItem(item.Key, i, ModuleName.EFEMRobot, (int)hand, hand));
                        }
                    }
                }
            }

            return _efemMovingItems.Count > 0;
        }

        /// <summary>
        /// Collects every distinct PM named in the sequence into pmUsed and fails on the first step
        /// where noPm stays false. noPm is set by a non-PM module, which also stops that step's
        /// scan, or by an installed PM that is missing from pmOccupied or when pmOccupied is null.
        /// Example: step 1 lists PM1 and PM2, both installed and both in pmOccupied, so the method
        /// returns false with "Step 1 no valid PM, PM1|PM2". A step with no modules also fails.
        /// </summary>
        private bool CheckSequencePmReady(SequenceInfo seq, List<ModuleName> pmOccupied, out List<ModuleName> pmUsed, out string reason)
        {
            pmUsed = new List<ModuleName>();
            reason = "";
            bool success = true;
            for (int i = 0; i < seq.Steps.Count; i++)
            {
                var step = seq.Steps[i];
                bool noPm = false;
                foreach (var mod in step.StepModules)
                {
                    if (!ModuleHelper.IsPm(mod))
                    {
                        noPm = true;
                        break;
                    }

                    if (ModuleHelper.IsInstalled(mod))
                    {
                        if (pmOccupied == null || !pmOccupied.Contains(mod))
                        {
                            noPm = true;
                        }
                    }

                    if (!pmUsed.Contains(mod))
                    {
                        pmUsed.Add(mod);
                    }
                }

                // The check on success keeps the reason from the first failing step only, while
                // later steps still add their PMs to pmUsed.
                if (success && !noPm)
                {
                    reason = $"Step {i + 1} no valid PM, " + string.Join("|", step.StepModules);
                    success = false;
                }
            }

            return success;
        }


        /// <summary>
        /// For each PM in each step, reads the parameter key "&lt;module&gt;Recipe", for example
        /// "PM1Recipe", and loads that recipe as a "Process" recipe. An empty load result fails at
        /// once with a reason. A missing key or an empty name is skipped and does not count as a
        /// failure.
        /// </summary>
        private bool CheckSequenceRecipeFileValid(SequenceInfo seq, out string reason)
        {
            for (int i = 0; i < seq.Steps.Count; i++)
            {
                var step = seq.Steps[i];

                foreach (var mod in step.StepModules)
                {

                    if (ModuleHelper.IsPm(mod))
                    {
                        string key = $"{mod}Recipe";

                        if (step.StepParameter.ContainsKey(key) && !string.IsNullOrEmpty((string)step.StepParameter[key]))
                        {
                            string rcpName = (string)step.StepParameter[key];
                            if (!string.IsNullOrEmpty(rcpName) && string.IsNullOrEmpty(Singleton<RecipeFileManager>.Instance.LoadRecipe($"{mod}", rcpName, false, "Process")))
                            {
                                reason = "Can not find recipe file" + rcpName;
                                return false;
                            }
                        }
                    }
                }
            }

            reason = "";
            return true;
        }


        /// <summary>
        /// Returns false for an empty slot, a wafer with no job or sequence, or a finished
        /// sequence. Otherwise it scans the remaining steps for an online module known to
        /// _vacSchedulers. An online non-PM module ends the scan of that step only, and the next
        /// step is still checked. An online PM returns true if it equals processIn, or for any PM
        /// when processIn is System. Example: remaining step [PM1 offline, PM2 online] with System
        /// gives true.
        /// </summary>
        private bool CheckWaferNeedProcessAndPMAvailable(ModuleName waferModule, int waferSlot, ModuleName processIn = ModuleName.System)
        {
            WaferInfo wafer = Singleton<WaferManager>.Instance.GetWafer(waferModule, waferSlot);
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

            for (int i = wafer.NextSequenceStep; i < wafer.ProcessJob.Sequence.Steps.Count; i++)
            {
                foreach (var mod in wafer.ProcessJob.Sequence.Steps[i].StepModules)
                {
                    if (_vacSchedulers.Keys.Contains(mod) && _vacSchedulers[mod].IsOnline)
                    {
                        if (!ModuleHelper.IsPm(mod))
                        {
                            break;
                        }
                        else if (mod == processIn || processIn == ModuleName.System)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Gives the distinct PMs, in first-seen order, from every step of process jobs in
        /// PROCESSING or PROCESSCOMPLETE that belong to control jobs in SELECTED, EXECUTING or
        /// PAUSING.
        /// </summary>
        private List<ModuleName> GetPmUsedInRunningPj()
        {
            List<ModuleName> list = new List<ModuleName>();
            foreach (var job in _lstControlJobs)
            {
                if (job.JetState == EnumJetCtrlJobState.SELECTED ||
                    job.JetState == EnumJetCtrlJobState.EXECUTING ||
                    job.JetState == EnumJetCtrlJobState.PAUSING
                    )
                {
                    foreach (var pj in _lstProcessJobs)
                    {
                        if (pj.ControlJobName == job.Name)
                        {
                            if (pj.State == EnumProcessJobState.PROCESSING || pj.State == EnumProcessJobState.PROCESSCOMPLETE)
                            {
                                for (int i = 0; i < pj.Sequence.Steps.Count; i++)
                                {
                                    foreach (var mod in pj.Sequence.Steps[i].StepModules)
                                    {
                                        if (ModuleHelper.IsPm(mod) && !list.Contains(mod))
                                        {
                                            list.Add(mod);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// For each move into a slot that is not a robot, advances the arriving wafer's
        /// NextSequenceStep, but only when the wafer's current step lists that destination module.
        /// </summary>
        private void UpateSequenceStep(List<MoveItem> items)
        {
            foreach (var item in items)
            {
                if (!ModuleHelper.IsTMRobot(item.DestinationModule) && !ModuleHelper.IsEFEMRobot(item.DestinationModule))
                {
                    WaferInfo wafer = Singleton<WaferManager>.Instance.GetWafer(item.DestinationModule, item.DestinationSlot);
                    if (!wafer.IsEmpty && wafer.ProcessJob != null)
                    {
                        if (wafer.NextSequenceStep < wafer.ProcessJob.Sequence.Steps.Count && wafer.ProcessJob.Sequence.Steps[wafer.NextSequenceStep].StepModules.Contains(item.DestinationModule))
                        {
                            wafer.NextSequenceStep++;
                        }
                    }
                    else
                    {
                        // An empty destination or a wafer with no ProcessJob is only logged, with
                        // a slot number counted from 1.
                        LOG.Write(eEvent.ERR_DICYCLE, ModuleName.System,
                            $"UpateSequenceStep() failed, location: {item.DestinationModule}:{item.DestinationSlot + 1}, NextSequenceStep: {wafer.NextSequenceStep}");
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing unless the cycle is Running. It loops over every vacuum scheduler plus the
        /// TM robot, which is appended so that targets in robot hands are also checked.
        /// </summary>
        private void CheckWaferArrived()
        {
            if (_cycleState != RState.Running)
            {
                return;
            }

            foreach (var mod in _vacSchedulers.Append(new KeyValuePair<ModuleName, SchedulerModule>(ModuleName.TMRobot, _tmRobot)))
            {
                var targets = _vacWaferTargets.Where(w => w.Key.Module == mod.Key).ToArray();
                for (int i = 0; i < targets.Length; i++)
                {
                    var tar = targets[i];
                    WaferInfo wafer = Singleton<WaferManager>.Instance.GetWafer(tar.Key.Module, tar.Key.Slot);
                    if (wafer.IsEmpty)
                    {
                        continue;
                    }

                    Guid guid = wafer.InnerId;
                    if (guid.ToString().Length < 10 || wafer.InnerId != tar.Value)
                    {
                        continue;
                    }

                    // A target is accepted only while the TM robot is not running, so an arrival
                    // is confirmed only after the motion has finished.
                    if (_tmRobot.RobotStatus == RState.Running)
                    {
                        continue;
                    }

                    _vacWaferTargets.Remove(tar.Key);
                    if (!ModuleHelper.IsTMRobot(tar.Key.Module))
                    {
                        // The TM robot is not notified with WaferArrived, since only non-robot
                        // targets go through _vacSchedulers.
                        _vacSchedulers[tar.Key.Module].WaferArrived(tar.Key.Slot);
                    }

                    // A wafer that lands in a PM puts that PM in WaitProcess. For other
                    // destinations the delivering move is found, and if its source PM has no other
                    // pending move, that PM goes to WaitWTWClean or WaitPostJobClean when it is
                    // listed for one.
                    if (ModuleHelper.IsPm(tar.Key.Module))
                    {
                        _vacModules[tar.Key.Module].MovingStatus = MovingStatus.WaitProcess;
                    }
                    else
                    {
                        MoveItem curItem = _movingItems.Find(m => m.Module != ModuleName.EFEMRobot && 
                                                                  m.DestinationModule == tar.Key.Module && 
                                                                  m.DestinationSlot == tar.Key.Slot );
                        if (ModuleHelper.IsPm(curItem.SourceModule) && _movingItems.FindIndex(m => m.Module != ModuleName.EFEMRobot && m.SourceModule == curItem.SourceModule) == -1)
                        {
                            if (_waitWTWCleanPMs.ContainsKey(curItem.SourceModule))
                            {
                                _vacModules[curItem.SourceModule].MovingStatus = MovingStatus.WaitWTWClean;
                            }
                            else if (_waitPostCleanPMs.Contains(curItem.SourceModule))
                            {
                                _vacModules[curItem.SourceModule].MovingStatus = MovingStatus.WaitPostJobClean;
                            }
                        }
                    }

                    // Only wafers that land outside the robot advance their sequence step.
                    if (!ModuleHelper.IsTMRobot(tar.Key.Module))
                    {
                        wafer.NextSequenceStep++;
                    }
                }

                // This runs on every call, whatever the targets: a load lock that the TM does not
                // reserve and that is available is set back to Idle.
                if (ModuleHelper.IsLoadLock(mod.Key) && !IsLoadLockReservedByTM(mod.Key) && mod.Value.IsAvailable)
                {
                    _vacModules[mod.Key].MovingStatus = MovingStatus.Idle;
                }
            }

            // Feeds the trigger the condition that all vacuum targets are confirmed and the TM
            // robot is idle. When Q is set, every module touched by a tracked move that is still
            // Moving returns to Idle, and the move list is cleared.
            _vacMoveFinishTrig.CLK = (_vacWaferTargets.Count == 0) && _tmRobot.RobotStatus != RState.Running;
            if (_vacMoveFinishTrig.Q)
            {
                foreach (var item in _movingItems)
                {
                    if (!ModuleHelper.IsTMRobot(item.DestinationModule) && _vacModules[item.DestinationModule].MovingStatus == MovingStatus.Moving)
                    {
                        _vacModules[item.DestinationModule].MovingStatus = MovingStatus.Idle;
                    }
                    if (!ModuleHelper.IsTMRobot(item.SourceModule) && _vacModules[item.SourceModule].MovingStatus == MovingStatus.Moving)
                    {
                        _vacModules[item.SourceModule].MovingStatus = MovingStatus.Idle;
                    }
                }

                _movingItems.Clear();
            }

            // Does the same arrival check on the atmospheric side, using the EFEM robot's status.
            // Load ports and the robot get no WaferArrived call.
            foreach (var mod in _atmSchedulers.Append(new KeyValuePair<ModuleName, SchedulerModule>(ModuleName.EFEMRobot, _efemRobot)))
            {
                var targets = _atmWaferTargets.Where(w => w.Key.Module == mod.Key).ToArray();
                foreach (var tar in targets)
                {
                    WaferInfo wafer = Singleton<WaferManager>.Instance.GetWafer(tar.Key.Module, tar.Key.Slot);
                    if (wafer.IsEmpty)
                    {
                        continue;
                    }

                    Guid guid = wafer.InnerId;
                    if (guid.ToString().Length < 10 || wafer.InnerId != tar.Value)
                    {
                        continue;
                    }

                    if (_efemRobot.RobotStatus == RState.Running)
                    {
                        continue;
                    }

                    if (!ModuleHelper.IsLoadPort(tar.Key.Module) && !ModuleHelper.IsEFEMRobot(tar.Key.Module))
                    {
                        _atmSchedulers[tar.Key.Module].WaferArrived(tar.Key.Slot);
                    }

                    _atmWaferTargets.Remove(tar.Key);
                    // A wafer that arrives at an aligner puts it in WaitAlign, which is where
                    // ProcessAlignerTask starts.
                    if (ModuleHelper.IsAligner(tar.Key.Module))
                    {
                        _atmModules[tar.Key.Module].MovingStatus = MovingStatus.WaitAlign;
                    }

                    if (!ModuleHelper.IsEFEMRobot(tar.Key.Module))
                    {
                        wafer.NextSequenceStep++;
                    }
                }

                // Load locks are kept in _vacModules, so this atmospheric-side loop sets their
                // MovingStatus there.
                if (ModuleHelper.IsLoadLock(mod.Key) && !IsLoadLockReservedByEFEM(mod.Key) && mod.Value.IsAvailable)
                {
                    _vacModules[mod.Key].MovingStatus = MovingStatus.Idle;
                }
            }

            // Clears the EFEM list only after every atmospheric target is confirmed and the robot
            // has stopped, first setting any load locks it touched back to Idle. Until then the
            // list stays filled, and RuningEFEMRobotTask posts whatever it holds.
            if (_atmWaferTargets.Count == 0 && _efemRobot.RobotStatus != RState.Running && _efemMovingItems.Count > 0)
            {
                foreach (var item in _efemMovingItems)
                {
                    if (ModuleHelper.IsLoadLock(item.Module))
                    {
                        _vacModules[item.Module].MovingStatus = MovingStatus.Idle;
                    }
                }

                _efemMovingItems.Clear();
            }
        }
    }
}
