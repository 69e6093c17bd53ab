/*
 * Plans EFEM robot moves for one scheduling pass of the auto cycle by adding MoveItem entries to
 * the shared _efemMovingItems list. PumpingEFEMRobotTask tries each kind of work in a fixed order:
 * manual return wafers first, then available aligners, then load locks not reserved by the TM,
 * then load ports. It stops at the first step that reports queued work. Helper queries decide
 * which wafers on the robot hands are bound for a module and whether a load lock wafer may leave.
 * CanPushInWaferNumber limits new load port pulls using load lock, PM, TM robot and in-flight ATM
 * wafer counts, chosen by the load lock in/out path.
 */
#region using
using System;
using System.Collections.Generic;
using System.Linq;
using Torrozo.Core.Common;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.Util;
using Torrozo.Sorter.Common;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.Jobs;
using MECF.Framework.Common.Schedulers;
using MECF.Framework.Common.SubstrateTrackings;
using Venus_Core;
using Venus_RT.Scheduler;
using ModuleMovingStatus = Venus_RT.Modules.MovingStatus;

#endregion using

namespace Venus_RT.Modules
{
    internal partial class AutoCycle : ICycle
    {
        private void PumpingEFEMRobotTask()
        {
            // When manual return wafers are handled, no other EFEM work is planned in this pass.
            if (ProcessAtmManaulReturnWafers())
            {
                return;
            }

            // ToDictionary takes a snapshot of the available aligners, so the loop does not
            // enumerate _atmSchedulers while it is being filtered.
            foreach (var sch in _atmSchedulers.Where(x => MECF.Framework.Common.Equipment.ModuleHelper.IsAligner(x.Key) && x.Value.IsAvailable)
                .ToDictionary(k => k.Key, v => v.Value))
            {
                // A busy aligner first gets a chance to advance through ProcessAlignerTask. If it
                // is still not idle afterwards, the whole pass ends, so no load lock or load port
                // moves are planned while the aligner is mid-move.
                if (_atmModules[sch.Key].MovingStatus != ModuleMovingStatus.Idle)
                {
                    ProcessAlignerTask();

                    if (_atmModules[sch.Key].MovingStatus != ModuleMovingStatus.Idle)
                        return;
                }

                // Process Aligner <-> EFEM robot
                if (ProcessAlignerEFEMRobotTask(sch.Key))
                    return;
            }

            // A load lock that appears in a pending TM move (IsLoadLockReservedByTM) is skipped,
            // so the EFEM robot does not plan moves into a module the TM is about to use.
            foreach (var sch in _atmSchedulers
                .Where(x => MECF.Framework.Common.Equipment.ModuleHelper.IsLoadLock(x.Key) && x.Value.IsAvailable && !IsLoadLockReservedByTM(x.Key))
                .ToDictionary(k => k.Key, v => v.Value))
            {
                if (ProcessLLEFEMRobotTask(sch.Key))
                    return;
            }

            // Find wafer to LP
            foreach (var sch in _atmSchedulers
                .Where(x => MECF.Framework.Common.Equipment.ModuleHelper.IsLoadPort(x.Key) && x.Value.IsAvailable)
                .ToDictionary(k => k.Key, v => v.Value))
            {
                // Load ports come last, so returns and new pulls are planned only when no aligner
                // or load lock work was found.
                if (ProcessLPEFEMRobotTask(sch.Key))
                    return;
            }
        }

        #region simple functions

        /// <summary>
        /// Returns the hand indices (0 and/or 1) whose wafer's next sequence step lists mod. Wafers
        /// that have finished their sequence (NextSequenceStep equals the step count) are skipped,
        /// and a step index past the end is logged and skipped.
        /// </summary>
        private List<int> GetEfemRobotWaferReadyInHands(ModuleName mod)
        {
            var waferIndex = new List<int>();
            for (var i = 0; i < 2; ++i)
            {
                // An option of 0 allows both arms, 1 allows only hand 0, and 2 allows only hand 1.
                // For example, with option 2, i=0 is skipped because 2 != 1, and i=1 is kept.
                if (_efemRobotSingleArmOption != 0 && _efemRobotSingleArmOption != i + 1)
                    continue;

                var w = Singleton<WaferManager>.Instance.GetWafer(ModuleName.EFEMRobot, i);
                if (w.IsEmpty || w.ProcessJob == null || w.ProcessJob.Sequence == null)
                    continue;
                if (w.NextSequenceStep == w.ProcessJob.Sequence.Steps.Count)
                    continue;
                if (w.NextSequenceStep > w.ProcessJob.Sequence.Steps.Count)
                {
                    LOG.Write(eEvent.ERR_ATM_ROBOT, ModuleName.System, $"Wafer:{w.WaferOrigin} NextSequenceStep {w.NextSequenceStep} exceeds {w.ProcessJob.Sequence.Name} max steps number");
                    continue;
                }

                // Example: NextSequenceStep is 1 and step 1 lists LoadLock1, so with mod LoadLock1
                // this hand index is added.
                if (w.ProcessJob.Sequence.Steps[w.NextSequenceStep].StepModules.Contains(mod))
                    waferIndex.Add(i);
            }

            return waferIndex;
        }

        /// <summary>
        /// Decides whether the wafer at mod/slot may be taken out by the EFEM robot. It must belong
        /// to a running control job, must not be queued for return, and must not still need this
        /// module or a PM next.
        /// </summary>
        private bool IsAtmWaferReadyOut(ModuleName mod, int slot)
        {
            if (!IsWaferCtrlJobRuning(mod, slot))
                return false;

            var w = Singleton<WaferManager>.Instance.GetWafer(mod, slot);
            // Wafers listed in _lstReturnWafers are handled by the return path, not by this check.
            if (_lstReturnWafers.Contains(w.InnerId))
                return false;

            if (w.NextSequenceStep > w.ProcessJob.Sequence.Steps.Count)
            {
                LOG.Write(eEvent.ERR_ATM_ROBOT, ModuleName.System, $"Wafer:{w.WaferOrigin} NextSequenceStep {w.NextSequenceStep} exceeds {w.ProcessJob.Sequence.Name} max steps number in IsAtmWaferReadyOut()");
                return false;
            }

            // A wafer whose next step still lists this module, or lists any PM, stays put. PM
            // steps are reached through the TM side, not by the EFEM robot.
            if (w.NextSequenceStep < w.ProcessJob.Sequence.Steps.Count)
            {
                // Still have steps in sequence
                if (w.ProcessJob.Sequence.Steps[w.NextSequenceStep].StepModules.Contains(mod))
                    return false;
                foreach (var procMod in w.ProcessJob.Sequence.Steps[w.NextSequenceStep].StepModules)
                {
                    if (MECF.Framework.Common.Equipment.ModuleHelper.IsPm(procMod))
                        return false;
                }
            }

            // A processed wafer in a load lock may have to wait. The delay comes from the
            // "LLDelayTime" parameter of the step just completed (NextSequenceStep - 1), read as
            // seconds and compared with WaferArrivedTicks in thousandths. For example, "30" lets
            // the wafer out once 30000 ticks have passed. int.Parse throws on a non-numeric value.
            if (MECF.Framework.Common.Equipment.ModuleHelper.IsLoadLock(mod) && w.ProcessState == EnumWaferProcessStatus.Processed)
            {
                if (w.ProcessJob.Sequence.Steps[w.NextSequenceStep - 1].StepParameter.ContainsKey("LLDelayTime"))
                {
                    var delayTimeS = int.Parse((string)w.ProcessJob.Sequence.Steps[w.NextSequenceStep - 1].StepParameter["LLDelayTime"]);
                    return _atmSchedulers[mod].WaferArrivedTicks(slot) >= delayTimeS * 1000;
                }
                return true;
            }
            return true;
        }

        /// <summary>
        /// EFEM robot places wafers into and gets wafers from LLA/LLB
        /// </summary>
        private bool ProcessLLEFEMRobotTask(ModuleName ll)
        {
            // A load lock that is still moving gets no planning in this pass.
            if (_vacModules[ll].MovingStatus != ModuleMovingStatus.Idle)
                return false;

            // Despite its name, this list holds the hands carrying wafers whose next step is this
            // load lock.
            List<int> emptyHand = GetEfemRobotWaferReadyInHands(ll);

            // Only the load lock's input slots are filled. Each empty slot takes the first
            // remaining hand, in order. Example: hands [0,1] and slots [0,1] both empty give hand
            // 0 to slot 0 and hand 1 to slot 1.
            var lstSlot = ll == ModuleName.LoadLock1 ? _LLAInSlot : _LLBInSlot;
            foreach (var slot in lstSlot)  // [0|1]
            {
                if (emptyHand.Count < 1 || !Singleton<WaferManager>.Instance.CheckNoWafer(ll, slot))
                    continue;

                _efemMovingItems.Add(new MoveItem(ModuleName.EFEMRobot, emptyHand.First(), ll, slot,
                    (Hand)emptyHand.First(), ModuleName.System));
                emptyHand.RemoveAt(0);
            }

            // LLA/LLB -> EFEM robot
            var maxSlotCount = ll == ModuleName.LoadLock1 ? _LLASlotNumber : _LLBSlotNumber;
            // Maps each slot whose wafer is ready to leave to its arrival ticks.
            var atmWaferTicks = new Dictionary<int, long>();
            for (var i = 0; i < maxSlotCount; ++i)
            {
                if (IsAtmWaferReadyOut(ll, i))
                {
                    atmWaferTicks[i] = _atmSchedulers[ll].WaferArrivedTicks(i);
                }
            }

            // Sorting by descending ticks puts the largest WaferArrivedTicks first. The delay
            // check above treats this value as time since arrival, so the wafer that has waited
            // longest is picked first.
            atmWaferTicks = atmWaferTicks.OrderByDescending(item => item.Value).ToDictionary(k => k.Key, v => v.Value);

            if (atmWaferTicks.Count > 0)
            {
                // At most two wafers are picked from the load lock, each only if
                // GetEFEMRobotFreeHand reports a hand. The hand index doubles as the robot slot.
                var emptyHandFree = GetEFEMRobotFreeHand();
                if (emptyHandFree != Hand.None)
                {
                    _efemMovingItems.Add(new MoveItem(ll, atmWaferTicks.ElementAt(0).Key,
                        ModuleName.EFEMRobot,
                        (int)emptyHandFree, emptyHandFree, ModuleName.System));
                }

                if (atmWaferTicks.Count > 1)
                {
                    emptyHandFree = GetEFEMRobotFreeHand();
                    if (emptyHandFree != Hand.None)
                    {
                        _efemMovingItems.Add(new MoveItem(ll, atmWaferTicks.ElementAt(1).Key,
                            ModuleName.EFEMRobot,
                            (int)emptyHandFree, emptyHandFree, ModuleName.System));
                    }
                }
            }

            // Returns true whenever the shared list is non-empty, not only when this call added an
            // item.
            return _efemMovingItems.Count > 0;
        }

        // Return validSlots.ItemA-haveWafer count validSlots.ItemB-haveNoWafer count
        private (int, int) GetPMWaferExistence()
        {
            // Only slot 0 of each PM is checked. Item1 counts PMs holding a wafer and Item2 counts
            // empty ones.
            var haveWaferSlotsCount = 0;
            var haveNoWaferSlotsCount = 0;

            var pmUsedInCurrentPj = GetPmUsedInRunningPj();

            foreach (var mod in _vacModules)
            {
                if (!MECF.Framework.Common.Equipment.ModuleHelper.IsPm(mod.Key))
                    continue;

                // Normally only online PMs used by a running process job are counted. Once
                // _cycleState is End, every PM is counted regardless.
                if ((!_vacSchedulers[mod.Key].IsOnline || !pmUsedInCurrentPj.Contains(mod.Key)) && _cycleState != RState.End)
                    continue;

                if (Singleton<WaferManager>.Instance.CheckHasWafer(mod.Key, 0))
                    ++haveWaferSlotsCount;
                else
                    ++haveNoWaferSlotsCount;
            }

            return (haveWaferSlotsCount, haveNoWaferSlotsCount);
        }
        /// <summary>
        /// Counts idle, available PMs used by running process jobs. Item1 counts those holding a
        /// processed wafer and Item2 counts empty ones. A PM with an unprocessed wafer is counted
        /// in neither.
        /// </summary>
        private (int, int) GetPMValidSlotsStatus()
        {
            var readyToProcSlotsCount = 0;
            var readyToLoadSlotsCount = 0;

            var pmUsedInCurrentPj = GetPmUsedInRunningPj();

            foreach (var mod in _vacModules)
            {
                if (!MECF.Framework.Common.Equipment.ModuleHelper.IsPm(mod.Key) || !pmUsedInCurrentPj.Contains(mod.Key))
                    continue;
                if (!_vacSchedulers[mod.Key].IsAvailable || _vacModules[mod.Key].MovingStatus != ModuleMovingStatus.Idle)
                    continue;

                var wafer = Singleton<WaferManager>.Instance.GetWafer(mod.Key, 0);
                if (wafer.IsEmpty)
                {
                    ++readyToLoadSlotsCount;
                }
                else if (wafer.ProcessState == EnumWaferProcessStatus.Processed)
                {
                    ++readyToProcSlotsCount;
                }
            }

            return (readyToProcSlotsCount, readyToLoadSlotsCount);
        }

        /// <summary>
        /// Get wafer count in TM robot
        /// </summary>
        /// <returns></returns>
        private int GetTMRobotWaferCount()
        {
            // Each robot slot adds one, so the result ranges from 0 to 2.
            return (Singleton<WaferManager>.Instance.CheckHasWafer(ModuleName.TMRobot, 0) ? 1 : 0)
                   + (Singleton<WaferManager>.Instance.CheckHasWafer(ModuleName.TMRobot, 1) ? 1 : 0);
        }

        private int GetEfemRoborWaferCount()
        {
            return (Singleton<WaferManager>.Instance.CheckHasWafer(ModuleName.EFEMRobot, 0) ? 1 : 0)
                   + (Singleton<WaferManager>.Instance.CheckHasWafer(ModuleName.EFEMRobot, 1) ? 1 : 0);
        }

        #endregion

        #region EMEF Robot Query

        /// <summary>
        /// Collects the source and destination modules of every EFEM move whose destination matches
        /// a key in _atmWaferTargets. It returns true if ll is one of them, meaning the EFEM side
        /// has claimed the load lock.
        /// </summary>
        private bool IsLoadLockReservedByEFEM(ModuleName ll)
        {
            var involvedMods = new List<ModuleName>();

            foreach (var item in _atmWaferTargets)
            {
                var msg = _efemMovingItems.Find(m_item =>
                    m_item.DestinationModule == item.Key.Module && m_item.DestinationSlot == item.Key.Slot);
                if (!involvedMods.Contains(msg.SourceModule))
                    involvedMods.Add(msg.SourceModule);
                if (!involvedMods.Contains(msg.DestinationModule))
                    involvedMods.Add(msg.DestinationModule);
            }

            return involvedMods.Contains(ll);
        }

        /// <summary>
        /// Mirror of IsLoadLockReservedByEFEM for the TM side, matching _movingItems against
        /// _vacWaferTargets.
        /// </summary>
        private bool IsLoadLockReservedByTM(ModuleName ll)
        {
            var involvedMods = new List<ModuleName>();

            // Some other mods used by TM to load wafer
            foreach (var item in _vacWaferTargets)
            {
                var msg = _movingItems.Find(m_item =>
                    m_item.DestinationModule == item.Key.Module && m_item.DestinationSlot == item.Key.Slot);
                if (!involvedMods.Contains(msg.SourceModule))
                    involvedMods.Add(msg.SourceModule);
                if (!involvedMods.Contains(msg.DestinationModule))
                    involvedMods.Add(msg.DestinationModule);
            }

            return involvedMods.Contains(ll);
        }

        /// <summary>
        /// LL-TM
        /// </summary>
        private bool IsLoadReadyForTM(ModuleName ll)
        {
            // A load lock is ready for the TM only when it is available, not moving, and not part
            // of a pending EFEM move.
            return _vacSchedulers[ll].IsAvailable
                   && _vacModules[ll].MovingStatus == ModuleMovingStatus.Idle && !IsLoadLockReservedByEFEM(ll);
        }

        /// <summary>
        /// Check if LL Ready for EFEM manual movements
        /// </summary>
        /// <param name="ll"></param>
        /// <returns></returns>
        private bool IsLoadLockReadyForEFEMManualMove(ModuleName ll)
        {
            // && binds tighter than ||, so the first part reads (idle and offline) or available.
            // An offline idle load lock therefore still qualifies for manual moves if it is not
            // moving and not reserved by the TM.
            return (_vacSchedulers[ll].IsIdle && !_vacSchedulers[ll].IsOnline || _vacSchedulers[ll].IsAvailable)
                   && _vacModules[ll].MovingStatus == ModuleMovingStatus.Idle && !IsLoadLockReservedByTM(ll);
        }

        /// <summary>
        ///  No waiting move and no wafer then PM will keep empty status 
        /// </summary>
        /// <param name="pm"></param>
        /// <returns></returns>
        private bool IsPMKeepEmpty(ModuleName pm)
        {
            // FindIndex returns -1 when no queued vacuum move targets pm.
            return Singleton<WaferManager>.Instance.CheckNoWafer(pm, 0) && _movingItems.FindIndex(item =>
                       item.DestinationModule == pm) == -1;
        }

        /// <summary>
        /// Returns true if pm is waiting for a pre-job clean and any control job is still
        /// ToBeStart. The recipe is taken from the first such job in list order.
        /// </summary>
        private bool IsPreJobCleanPending(ModuleName pm, out string preCleanRecipe)
        {
            preCleanRecipe = string.Empty;
            foreach (var job in _lstControlJobs)
            {
                if (job.JetState != EnumJetCtrlJobState.ToBeStart)
                    continue;
                if (!_waitPreCleanPMs.Contains(pm))
                    continue;
                preCleanRecipe = job.PreJobClean;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same rule as IsPreJobCleanPending, using ToBeComplete jobs, _waitPostCleanPMs and the
        /// PostJobClean recipe.
        /// </summary>
        private bool IsPostJobCleanPending(ModuleName pm, out string postCleanRecipe)
        {
            postCleanRecipe = string.Empty;
            foreach (var job in _lstControlJobs)
            {
                if (job.JetState != EnumJetCtrlJobState.ToBeComplete)
                    continue;
                if (!_waitPostCleanPMs.Contains(pm))
                    continue;
                postCleanRecipe = job.PostJobClean;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Get LLA/LLB criteria
        /// Item1-done count, Item2-running count, Item3-other count
        /// </summary>
        private (int, int, int) GetLLProcessStatusCount(ModuleName ll)
        {
            // An occupied slot counts as running when CheckWaferNeedProcessAndPMAvailable is true,
            // and as done otherwise. Item3 is the remainder, which is the number of empty slots.
            var doneCount = 0;
            var runningCount = 0;
            var maxSlotCount = ll == ModuleName.LoadLock1 ? _LLASlotNumber : _LLBSlotNumber;
            
            // For a module that is not a load lock the loop is skipped, giving (0, 0,
            // maxSlotCount). Any module other than LoadLock1 uses _LLBSlotNumber.
            if (MECF.Framework.Common.Equipment.ModuleHelper.IsLoadLock(ll))
            {
                for (var i = 0; i < maxSlotCount; ++i)
                {
                    if (!MECF.Framework.Common.SubstrateTrackings.WaferManager.Instance.CheckHasWafer(ll, i))
                        continue;

                    if (CheckWaferNeedProcessAndPMAvailable(ll, i, ModuleName.System))
                    {
                        ++runningCount;
                    }
                    else
                    {
                        ++doneCount;
                    }
                }
            }

            return (doneCount, runningCount, maxSlotCount - doneCount - runningCount);
        }

        /// <summary>
        /// Get ATM inner wafer count(except EFEM robot/LP)
        /// </summary>
        /// <returns></returns>
        private int GetAtmInerWaferCount()
        {
            // Counts ATM modules other than the EFEM robot and load ports that hold a wafer in
            // slot 0. Other slots are not checked.
            var count = 0;

            foreach (var mod in _atmModules)
            {
                if (MECF.Framework.Common.Equipment.ModuleHelper.IsEFEMRobot(mod.Key)) continue;
                if (MECF.Framework.Common.Equipment.ModuleHelper.IsLoadPort(mod.Key)) continue;
                if (Singleton<WaferManager>.Instance.CheckHasWafer(mod.Key, 0))
                    count++;
            }

            return count;
        }
        /// <summary>
        /// Returns how many wafers may be pulled from load ports now. It is 0 while the TM robot
        /// runs. The result can be negative, and the load port code treats anything below 1 as no
        /// pull.
        /// </summary>
        private int CanPushInWaferNumber()
        {
            if (_tmRobot.RobotStatus == RState.Running)
                return 0;

            var llACrit = GetLLProcessStatusCount(ModuleName.LoadLock1);
            var llBCrit = GetLLProcessStatusCount(ModuleName.LoadLock2);
            var slotState = GetPMWaferExistence();
            // LLB-input path. With LLB at atmosphere holding two or more done wafers, nothing is
            // pulled.
            if (_LLInOutPath == SequenceLLInOutPath.LLBAndOutPutLLA)   // Recipe A-LLB B-LLA  [Priority LLB]
            {
                // LLB processing one wafer
                if (_atmSchedulers[ModuleName.LoadLock2].IsAtm && llBCrit.Item1 >= 2)
                    return 0;

                // Example: LLB not full of done wafers, 2 empty PMs, 2 empty LLA slots, 1 wafer on
                // the TM robot and none elsewhere gives 2+2-1 = 3.
                var inCount = llBCrit.Item1 == _LLBSlotNumber ? 0 : slotState.Item2 + llACrit.Item3 - GetTMRobotWaferCount() - GetAtmInerWaferCount() - GetEfemRoborWaferCount();
                // A single free place yields 0 instead of 1.
                if (inCount == 1) return 0;  // Let LLA trigger atm and prepare wafer transfer in parallel

                return inCount;
            }

            if (_LLInOutPath == SequenceLLInOutPath.LLAAndOutPutLLB)   // Recipe A-LLA B-LLB [Priority LLA]
            {
                // LLA processing one wafer
                if (_atmSchedulers[ModuleName.LoadLock1].IsAtm && llACrit.Item1 >= 2)
                    return 0;

                // LLA-input mirror of the LLB case. Example: 1 empty PM, 2 empty LLB slots and 1
                // wafer on the EFEM robot gives 2.
                var inCount = llACrit.Item1 == _LLASlotNumber ? 0 : slotState.Item2 + llBCrit.Item3 - GetTMRobotWaferCount() - GetAtmInerWaferCount() - GetEfemRoborWaferCount();
                if (inCount == 1 && llACrit.Item1 >= 2)
                    return 0;   // Let LLB trigger atm and prepare wafer transfer in parallel
                return inCount;
            }

            // The grouping is LLBOnly, or random-out with only LLA online.
            if (_LLInOutPath == SequenceLLInOutPath.LLBOnly ||
                _LLInOutPath == SequenceLLInOutPath.LLAAndLLBRandomOut
                && _vacSchedulers[ModuleName.LoadLock1].IsOnline && !_vacSchedulers[ModuleName.LoadLock2].IsOnline      // LLA A in B out
            )
            {
                // Pulls only while LLA has no done wafers. Example: 4 LLA slots give 2, plus 1
                // empty PM, minus 0 running, minus 1 on the TM robot, for a result of 2.
                if (llACrit.Item1 <= 0)
                    return _LLASlotNumber / 2 + slotState.Item2 - llACrit.Item2
                                                                - GetTMRobotWaferCount() - GetEfemRoborWaferCount() - GetAtmInerWaferCount();
                return 0;
            }

            if (_LLInOutPath == SequenceLLInOutPath.LLAOnly ||
                _LLInOutPath == SequenceLLInOutPath.LLAAndLLBRandomOut
                && !_vacSchedulers[ModuleName.LoadLock1].IsOnline && _vacSchedulers[ModuleName.LoadLock2].IsOnline     // LLA B in A out
            )
            {
                // Mirror of the LLA case, using LLB's slot number and running count.
                if (llBCrit.Item1 <= 0)
                    return _LLBSlotNumber / 2 + slotState.Item2 - llBCrit.Item2
                                                                - GetTMRobotWaferCount() - GetEfemRoborWaferCount() - GetAtmInerWaferCount();
                return 0;
            }

            if (_LLInOutPath == SequenceLLInOutPath.LLAAndLLBRandomOut
                && _vacSchedulers[ModuleName.LoadLock1].IsOnline && _vacSchedulers[ModuleName.LoadLock2].IsOnline)     // LLA B in A/B out
            {
                // With both load locks online, pulling continues while at most one done wafer sits
                // in them together. Example: 2+2 empty slots give 2, plus 1 empty PM, with nothing
                // in flight, for a result of 3.
                if (llACrit.Item1 + llBCrit.Item1 <= 1)
                    return (llACrit.Item3 + llBCrit.Item3) / 2 + slotState.Item2
                                                               - GetTMRobotWaferCount() - GetEfemRoborWaferCount() - GetAtmInerWaferCount();
                return 0;
            }

            // No path matched, so the cycle is marked failed.
            _cycleState = RState.Failed;
            LOG.Write(eEvent.ERR_ATM_ROBOT, ModuleName.System, $"Both LLA/LLB offline, stop runing.");

            return 0;
        }

        /// <summary>
        /// Returns true only when every module of the wafer's next step has no empty slot. Example:
        /// the next step lists PMA and PMB and both are full, so the result is true. An empty
        /// wafer, a missing job or a finished sequence returns false.
        /// </summary>
        private bool IsForwardPathBlocking(ModuleName mod, int slot)
        {
            var w = Singleton<WaferManager>.Instance.GetWafer(mod, slot);
            if (w.IsEmpty || w.ProcessJob == null || w.ProcessJob.Sequence == null || w.NextSequenceStep >= w.ProcessJob.Sequence.Steps.Count)
                return false;

            foreach (var nextMod in w.ProcessJob.Sequence.Steps[w.NextSequenceStep].StepModules)
            {
                var count = GetModuleSlotCount(nextMod);
                for (int i = 0; i < count; i++)
                {
                    if (Singleton<WaferManager>.Instance.CheckNoWafer(nextMod, i))
                        return false;
                }
            }

            return true;
        }
        /// <summary>
        /// First queues finished wafers on the robot hands back to this load port. New wafers are
        /// pulled only when no EFEM move is queued at all.
        /// </summary>
        private bool ProcessLPEFEMRobotTask(ModuleName lp)
        {
            #region EFEM robot

            for (var i = 0; i < 2; ++i)
            {
                if (_efemRobotSingleArmOption != 0 && _efemRobotSingleArmOption != i + 1)
                    continue;
                if (!Singleton<WaferManager>.Instance.CheckHasWafer(ModuleName.EFEMRobot, i))
                    continue;

                var w = Singleton<WaferManager>.Instance.GetWafer(ModuleName.EFEMRobot, i);
                if (w.IsEmpty || w.ProcessJob == null || w.ProcessJob.Sequence == null)
                    continue;

                var inStation = (ModuleName)w.OriginStation;
                // Only wafers past their last step whose OriginStation is this load port are
                // returned, each to its OriginSlot.
                if (w.NextSequenceStep < w.ProcessJob.Sequence.Steps.Count || inStation != lp)
                    continue;

                _efemMovingItems.Add(new MoveItem(ModuleName.EFEMRobot, i, lp, w.OriginSlot, (Hand)i,
                    ModuleName.System));
            }

            #endregion

            var inCount = CanPushInWaferNumber();
            // Returns and any earlier queued moves take precedence, because new pulls require an
            // empty move list.
            if (_efemMovingItems.Count == 0 && inCount > 0)
            {
                var nextSlots = GetNextWaferInJobQueue(lp);

                var emptyHand = GetEFEMRobotFreeHand();
                // The first queued slot is pulled only if its next step has room. The second is
                // pulled only when CanPushInWaferNumber allowed more than one and a hand is still
                // free.
                if (emptyHand != Hand.None && nextSlots.Count > 0 && !IsForwardPathBlocking(lp, nextSlots[0]))
                    _efemMovingItems.Add(new MoveItem(lp, nextSlots[0],
                        ModuleName.EFEMRobot, (int)emptyHand, emptyHand, ModuleName.System));

                if (inCount > 1)
                {
                    emptyHand = GetEFEMRobotFreeHand();
                    if (emptyHand != Hand.None && nextSlots.Count > 1 && !IsForwardPathBlocking(lp, nextSlots[1]))
                        _efemMovingItems.Add(new MoveItem(lp, nextSlots[1],
                            ModuleName.EFEMRobot, (int)emptyHand, emptyHand, ModuleName.System));
                }
            }

            // Returns true for any queued EFEM move, whether a return or a pull.
            return _efemMovingItems.Count > 0;
        }

        #endregion
    }
}
