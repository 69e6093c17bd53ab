/*
 * Decides on each call which load locks to pre-vent, pre-pump or cool, and starts PM clean recipes
 * at lot boundaries. PrepareLLPressure gathers load locks into three candidate lists. It draws on
 * pending EFEM and TM action groups, the configured in/out path, the slot lists returned by
 * GetLLReadyInOutSlots and the shared wafer task list. It then issues PreVent, PrePump and Cooling
 * in that order, with the lists cross-checked so conflicting requests cancel out. RunLotCleanTasks
 * walks the PM tasks in _dictModuleTask and uses the post- and pre-clean mark sets so each lot
 * invokes each kind of clean at most once per PM.
 */
using Torrozo.Core.RT.Routine;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.Jobs;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Venus_RT.Modules
{
    internal partial class Kepler2200SystemDispatcher : ICycle
    {
        /// <summary>
        /// Prepare LL Pressure
        /// </summary>
        private void PrepareLLPressure()
        {
            // In ATM mode no load lock pressure is prepared, and with no wafer tasks there is
            // nothing to prepare for.
            if (RouteManager.IsATMMode == true)
            {
                return;
            }

            if (this._lstWaferTasks.Count == 0)
            {
                return;
            }

            // A load lock can land in more than one list; the final loops resolve this, with a
            // cool entry blocking pre-vent and a vent entry blocking pre-pump.
            List<ModuleName> lstPump = new List<ModuleName>();
            List<ModuleName> lstVent = new List<ModuleName>();
            List<ModuleName> lstCool = new List<ModuleName>();

            // Only the counts of the three tuple lists are used below, compared against
            // _LLASlotNumber or _LLBSlotNumber.
            var llaSlots = GetLLReadyInOutSlots(ModuleName.LLA);
            var llbSlots = GetLLReadyInOutSlots(ModuleName.LLB);

            //Step 1
            //Adjust LL's pressure and pre-preheat the waiting chamber for next move.(Higher priority)
            if (_efemSchdActions.Count > 0)
            {
                // Load locks that are the first target of a pending EFEM action group are queued
                // for venting, except the out-only lock of a fixed path, which is queued for
                // cooling instead.
                foreach (var item in _efemSchdActions.Where(acs => ModuleHelper.IsLoadLock(acs.First().Module)).Select(item => item.First().Module).ToList())
                {
                    // The out-only lock goes to cooling here and never enters the vent list from
                    // this loop.
                    if (_LLInOutPath == SequenceLLInOutPath.LLA_IN_LLB_OUT && item == ModuleName.LLB)
                    {
                        //LLB只出不进
                        if (!lstCool.Contains(item))
                        {
                            lstCool.Add(item);
                        }
                        continue;
                    }

                    if (_LLInOutPath == SequenceLLInOutPath.LLB_IN_LLA_OUT && item == ModuleName.LLA)
                    {
                        //LLA只出不进
                        if (!lstCool.Contains(item))
                        {
                            lstCool.Add(item);
                        }
                        continue;
                    }

                    if (!lstVent.Contains(item))
                    {
                        lstVent.Add(item);
                    }
                }
            }

            if (_tmSchdActions.Count > 0)
            {
                // A load lock that is the first target of a pending TM action group is queued for
                // pumping.
                foreach (var item in _tmSchdActions.Where(acs => ModuleHelper.IsLoadLock(acs.First().Module)).Select(item => item.First().Module).ToList())
                {
                    if (!lstPump.Contains(item))
                    {
                        lstPump.Add(item);
                    }
                }
            }

            //Step 2
            if (this._LLInOutPath == SequenceLLInOutPath.LLA_IN_LLB_OUT)
            {
                // Early pre-vent shortcut for the in-lock: it applies when exactly one wafer sits
                // in LLA and the task for its DestinationPM has TimeToReady above 15.
                var llaWaferTask = this._lstWaferTasks.Where(x => x.currentMod == ModuleName.LLA);

                if (llaWaferTask.Count() == 1)
                {
                    var modTask = this._dictModuleTask.Where(x => x.Key == llaWaferTask.FirstOrDefault().DestinationPM).FirstOrDefault();

                    if (modTask.Value.TimeToReady > 15)  // modTask.Value.TimeToReady 表示：PM 为这个 wafer 加工还需要的时间
                    {
                        var efemOrTMTask = this._lstWaferTasks.Where(wafer => wafer.currentMod.IsEFEMRobot() || wafer.currentMod.IsAligner());
                        // It also requires exactly one wafer on the EFEM robot or aligner, bound
                        // for a PM that no other wafer task targets; then LLA joins the vent list.
                        if (efemOrTMTask.Count() == 1 && efemOrTMTask.First().destMod.IsPm())
                        {
                            var currentMod = efemOrTMTask.FirstOrDefault().destMod;
                            if (this._lstWaferTasks.Where(x => x.destMod == currentMod).Count() == 1)
                            {
                                if (!lstVent.Contains(ModuleName.LLA))
                                {
                                    lstVent.Add(ModuleName.LLA);

                                    // Pre-vent is issued here because the return below skips the
                                    // final dispatch loops, so pump and cool candidates from Step
                                    // 1 are dropped on this call. It needs a lock that is
                                    // available, not at atmosphere and not queued for cooling.
                                    foreach (var ll in lstVent)
                                    {
                                        if (_dictModuleTask[ll].Scheduler.IsAvailable && !_dictModuleTask[ll].Scheduler.IsAtm && !lstCool.Contains(ll))
                                        {
                                            (_dictModuleTask[ll] as LoadlockTask).PreVent();
                                        }

                                    }
                                }
                                // Returns even when LLA was already in the vent list, in which
                                // case no pre-vent is issued on this call.
                                return;
                            }
                        }
                    }
                }

                // A full third list vents the in-lock. Otherwise it is pumped when its first list
                // is full, or partly filled with no load-port wafer still headed for a PM. Example
                // with 2 slots: Item1 count 1 and no such wafer left gives a pump request.
                if (llaSlots.Item3.Count == this._LLASlotNumber)
                {
                    if (!lstVent.Contains(ModuleName.LLA))
                    {
                        lstVent.Add(ModuleName.LLA);
                    }
                }
                else if (llaSlots.Item1.Count == this._LLASlotNumber ||
                         (llaSlots.Item1.Count > 0 && llaSlots.Item1.Count < this._LLASlotNumber &&
                          this._lstWaferTasks.Count(wt => wt.currentMod.IsLoadPort() && wt.destMod.IsPm()) == 0))
                {
                    if (!lstPump.Contains(ModuleName.LLA))
                    {
                        // A pending EFEM action on LLA, or an existing vent entry, holds off
                        // pumping.
                        if (this._efemSchdActions.Count(acs => acs.First().Module == ModuleName.LLA) == 0)
                        {
                            if (!lstVent.Contains(ModuleName.LLA))
                            {
                                lstPump.Add(ModuleName.LLA);
                            }
                        }
                    }
                }

                // For the out-lock the roles flip: a full third list pumps LLB. A full second
                // list, or a partial one with no pairing needed per NeedPairingForNexWafer, cools
                // it.
                if (llbSlots.Item3.Count == this._LLBSlotNumber)
                {
                    if (!lstPump.Contains(ModuleName.LLB))
                    {
                        lstPump.Add(ModuleName.LLB);
                    }
                }
                else if (llbSlots.Item2.Count == this._LLBSlotNumber ||
                         (llbSlots.Item2.Count > 0 && llbSlots.Item2.Count < this._LLBSlotNumber &&
                          !NeedPairingForNexWafer(ModuleName.LLB)))
                {
                    lstCool.Add(ModuleName.LLB);
                }
            }
            else if (this._LLInOutPath == SequenceLLInOutPath.LLB_IN_LLA_OUT)
            {
                // Mirror of the LLA_IN_LLB_OUT branch with LLA and LLB swapped.
                var llbWaferTask = this._lstWaferTasks.Where(x => x.currentMod == ModuleName.LLB);

                if (llbWaferTask.Count() == 1)
                {
                    var modTask = this._dictModuleTask.Where(x => x.Key == llbWaferTask.FirstOrDefault().DestinationPM).FirstOrDefault();
                    if (modTask.Value.TimeToReady > 15)
                    {
                        var efemOrTMTask = this._lstWaferTasks.Where(wafer => wafer.currentMod.IsEFEMRobot() || wafer.currentMod.IsAligner());
                        if (efemOrTMTask.Count() == 1 && efemOrTMTask.First().destMod.IsPm())
                        {
                            var currentMod = efemOrTMTask.FirstOrDefault().destMod;
                            if (this._lstWaferTasks.Where(x => x.destMod == currentMod).Count() == 1)
                            {
                                if (!lstVent.Contains(ModuleName.LLB))
                                {
                                    lstVent.Add(ModuleName.LLB);

                                    foreach (var ll in lstVent)
                                    {
                                        if (_dictModuleTask[ll].Scheduler.IsAvailable && !_dictModuleTask[ll].Scheduler.IsAtm && !lstCool.Contains(ll))
                                        {
                                            (_dictModuleTask[ll] as LoadlockTask).PreVent();
                                        }

                                    }
                                }
                                return;
                            }
                        }
                    }
                }

                if (llbSlots.Item3.Count == this._LLBSlotNumber)
                {
                    if (!lstVent.Contains(ModuleName.LLB))
                    {
                        lstVent.Add(ModuleName.LLB);
                    }
                }
                else if (llbSlots.Item1.Count == this._LLBSlotNumber ||
                         (llbSlots.Item1.Count > 0 && llbSlots.Item1.Count < this._LLBSlotNumber &&
                          this._lstWaferTasks.Count(wt => wt.currentMod.IsLoadPort() && wt.destMod.IsPm()) == 0))
                {
                    // Unlike the LLA branch, pumping the in-lock here is not held off by a pending
                    // EFEM action or a vent entry; a vent entry still blocks it in the final pump
                    // loop.
                    if (!lstPump.Contains(ModuleName.LLB))
                    {
                        lstPump.Add(ModuleName.LLB);
                    }
                }

                if (llaSlots.Item3.Count == this._LLASlotNumber)
                {
                    if (!lstPump.Contains(ModuleName.LLA))
                    {
                        lstPump.Add(ModuleName.LLA);
                    }
                }
                else if (llaSlots.Item2.Count == this._LLASlotNumber ||
                         (llaSlots.Item2.Count > 0 && llaSlots.Item2.Count < this._LLASlotNumber &&
                          !NeedPairingForNexWafer(ModuleName.LLA)))
                {
                    lstCool.Add(ModuleName.LLA);
                }
            }
            else
            {
                // For other paths these counters end up either counting every relevant wafer or at
                // 0: the first wafer that fails resets them and stops counting.
                int llSlotOutNums = 0;
                int llSlotInNums = 0;

                // When every wafer is LL_OUT_LL_IN, a wafer qualifies if it is in a PM or bound
                // for a load port, and both counters move together. Example: three tasks all in
                // PMs give 3 and 3; if any one is in a load port bound for a PM, both end at 0.
                if (this._lstWaferTasks.All(x => x.llInOutPath == SequenceLLInOutPath.LL_OUT_LL_IN))
                {
                    foreach (var task in this._lstWaferTasks)
                    {
                        if ((task.currentMod.IsPm() || task.destMod.IsLoadPort()))
                        {
                            llSlotOutNums++;
                            llSlotInNums++;
                        }
                        else
                        {
                            llSlotOutNums = 0;
                            llSlotInNums = 0;
                            break;
                        }
                    }

                }
                else if (this._lstWaferTasks.All(x =>
                             x.llInOutPath == SequenceLLInOutPath.LLA_L2WAITPM_LLB_OUT ||
                             x.llInOutPath == SequenceLLInOutPath.LLB_L2WAITPM_LLA_OUT))
                {
                    foreach (var task in this._lstWaferTasks)
                    {
                        if (task.llInOutPath == SequenceLLInOutPath.LLA_L2WAITPM_LLB_OUT)
                        {
                            if ((task.currentMod.IsPm() && this._dictModuleTask[task.currentMod].TimeToReady < 60) || task.destMod.IsLoadPort())
                            {
                                llSlotOutNums++;
                            }
                            else
                            {
                                llSlotOutNums = 0;
                                break;
                            }
                        }
                    }

                    foreach (var task in this._lstWaferTasks)
                    {
                        if (task.llInOutPath == SequenceLLInOutPath.LLB_L2WAITPM_LLA_OUT)
                        {
                            if ((task.currentMod.IsPm() && this._dictModuleTask[task.currentMod].TimeToReady < 60) || task.destMod.IsLoadPort())
                            {
                                llSlotInNums++;
                            }
                            else
                            {
                                llSlotInNums = 0;
                                break;
                            }
                        }
                    }
                }

                // A nonzero out counter allows pumping LLA, only when its third list holds exactly
                // 2 entries and some LLA_L2WAITPM_LLB_OUT or LL_OUT_LL_IN wafer is in a PM or on
                // the TM robot. Otherwise an empty LLA may be vented.
                if (llSlotOutNums > 0)
                {
                    //等待指定的晶圆到达指定的模块后，同时目标是向PM传输存在等待的片，需要建立指定的真空压力，
                    //更改压力可节约抽真空时间
                    if (llaSlots.Item3.Count == 2 && !lstPump.Contains(ModuleName.LLA) && llSlotOutNums > 0)
                    {
                        if (this._lstWaferTasks.Count(x =>
                                (x.llInOutPath == SequenceLLInOutPath.LLA_L2WAITPM_LLB_OUT || x.llInOutPath == SequenceLLInOutPath.LL_OUT_LL_IN) &&
                                (x.currentMod.IsPm() || x.currentMod.IsTMRobot())) > 0)
                        {
                            lstPump.Add(ModuleName.LLA);
                        }
                    }
                }
                else
                {
                    //目标是向PM传输等待的片，需要建立指定在真空压力，更该压力可节约抽真空时间
                    if (this._lstWaferTasks.Count(x => x.currentMod == ModuleName.LLA) == 0)
                    {
                        // && binds tighter than ||: LLA is vented if all wafers are LL_OUT_LL_IN
                        // with one in PM2 or PM3 headed for a PM, or else if LLA needs no pairing.
                        if (this._lstWaferTasks.All(x => x.llInOutPath == SequenceLLInOutPath.LL_OUT_LL_IN) &&
                            this._lstWaferTasks.Count(x => x.destMod.IsPm() &&
                                                           (x.currentMod == ModuleName.PM2 ||
                                                            x.currentMod == ModuleName.PM3)) > 0
                            || !NeedPairingForNexWafer(ModuleName.LLA))
                        {
                            lstVent.Add(ModuleName.LLA);
                        }
                    }
                }

                // Same choice for LLB, driven by llSlotInNums and the LLB_L2WAITPM_LLA_OUT path.
                if (llSlotInNums > 0)
                {
                    //等待指定的晶圆到达指定的模块后，同时目标是向PM传输存在等待的片，需要建立指定的真空压力，
                    //更该压力可节约抽真空时间
                    if (llbSlots.Item3.Count == 2 && !lstPump.Contains(ModuleName.LLB) && llSlotInNums > 0)
                    {
                        if (this._lstWaferTasks.Count(x =>
                                (x.llInOutPath == SequenceLLInOutPath.LLB_L2WAITPM_LLA_OUT || x.llInOutPath == SequenceLLInOutPath.LL_OUT_LL_IN) &&
                                (x.currentMod.IsPm() || x.currentMod.IsTMRobot())) > 0)
                        {
                            lstPump.Add(ModuleName.LLB);
                        }
                    }
                }
                else
                {
                    //目标是向PM传输等待的片，需要建立指定在真空压力，更改压力可节约抽真空时间

                    if (this._lstWaferTasks.Count(x => x.currentMod == ModuleName.LLB) == 0)
                    {
                        if (this._lstWaferTasks.All(x => x.llInOutPath == SequenceLLInOutPath.LL_OUT_LL_IN) &&
                            this._lstWaferTasks.Count(x => x.destMod.IsPm() &&
                                                           (x.currentMod == ModuleName.PM2 ||
                                                            x.currentMod == ModuleName.PM3)) > 0 ||
                            !NeedPairingForNexWafer(ModuleName.LLB))
                        {
                            lstVent.Add(ModuleName.LLB);
                        }
                    }
                }

                // Any first-list entry in LLA, from one up to the slot count, pumps it.
                if (llaSlots.Item1.Count == this._LLASlotNumber || (llaSlots.Item1.Count > 0 &&
                                                                    llaSlots.Item1.Count < this._LLASlotNumber))
                {
                    if (!lstPump.Contains(ModuleName.LLA))
                    {
                        lstPump.Add(ModuleName.LLA);
                    }
                }
                else
                {
                    // Otherwise LLA is cooled when it holds exactly two wafers bound for load
                    // ports, or exactly one bound for a load port with no pairing needed. The
                    // fixed 2 is used whatever _LLASlotNumber is, and a lock already in the vent
                    // list is not cooled.
                    if (this._lstWaferTasks.Count(x =>
                            x.currentMod == ModuleName.LLA && x.destMod.IsLoadPort()) == 2 ||
                        this._lstWaferTasks.Count(x =>
                            x.currentMod == ModuleName.LLA) == 1 &&
                        this._lstWaferTasks.Where(x => x.currentMod == ModuleName.LLA).All(y =>
                            y.destMod.IsLoadPort()) &&
                        !this.NeedPairingForNexWafer(ModuleName.LLA))
                    {
                        if (!lstVent.Contains(ModuleName.LLA))
                        {
                            lstCool.Add(ModuleName.LLA);
                        }
                    }
                }

                // Same pump and cool rules for LLB.
                if (llbSlots.Item1.Count == this._LLBSlotNumber || (llbSlots.Item1.Count > 0 &&
                                                                    llbSlots.Item1.Count < this._LLBSlotNumber))
                {
                    if (!lstPump.Contains(ModuleName.LLB))
                    {
                        lstPump.Add(ModuleName.LLB);
                    }
                }
                else
                {
                    if (this._lstWaferTasks.Count(x =>
                            x.currentMod == ModuleName.LLB && x.destMod.IsLoadPort()) == 2 ||
                        this._lstWaferTasks.Count(x =>
                            x.currentMod == ModuleName.LLB) == 1 &&
                        this._lstWaferTasks.Where(x => x.currentMod == ModuleName.LLB).All(y =>
                            y.destMod.IsLoadPort()) &&
                        !this.NeedPairingForNexWafer(ModuleName.LLB))
                    {
                        if (!lstVent.Contains(ModuleName.LLB))
                        {
                            lstCool.Add(ModuleName.LLB);
                        }
                    }
                }
            }

            // Final dispatch. Pre-vent needs the lock available, not already at atmosphere and not
            // queued for cooling.
            foreach (var item in lstVent)
            {
                if (this._dictModuleTask[item].Scheduler.IsAvailable && !this._dictModuleTask[item].Scheduler.IsAtm && !lstCool.Contains(item))
                {
                    (_dictModuleTask[item] as LoadlockTask).PreVent();
                }
            }

            // Pre-pump needs the lock available, not at vacuum and absent from the vent list.
            // Example: LLA in both vent and pump lists while at atmosphere gets neither call.
            foreach (var item in lstPump)
            {
                if (this._dictModuleTask[item].Scheduler.IsAvailable && !this._dictModuleTask[item].Scheduler.IsVac && !lstVent.Contains(item))
                {
                    (_dictModuleTask[item] as LoadlockTask).PrePump();
                }
            }

            // Cooling only needs the lock online and not at atmosphere; IsAvailable and the other
            // lists are not checked.
            foreach (var item in lstCool)
            {
                if (this._dictModuleTask[item].Scheduler.IsOnline && !this._dictModuleTask[item].Scheduler.IsAtm)
                {
                    (_dictModuleTask[item] as LoadlockTask).Cooling();
                }
            }
        }

        /// <summary>
        /// For each PM it runs a post-job clean when the lot of the wafer inside is ending, then a
        /// pre-job clean for the first wafer waiting to enter after a long idle. It needs an entry
        /// in _postLotCleanMarks, _preLotCleanMarks and _pmLastWaferEndTime for every PM key, or
        /// the indexers throw.
        /// </summary>
        private void RunLotCleanTasks()
        {
            //执行PM clean process，触发条件： wafer.lotId.isEnd == true 并且 lotId不在完成列表(dicttion)
            foreach (KeyValuePair<ModuleName, ModuleTask> pm in _dictModuleTask)
            {
                if (pm.Key.IsPm())
                {
                    PMTask pmModuleTask = pm.Value as PMTask;
                    if (pmModuleTask.HasWafer)
                    {
                        // The wafer task currently in this PM; a PM reporting HasWafer with no
                        // matching task skips the post-clean check.
                        var pmWafer = _lstWaferTasks.Find(wt => wt.currentMod == pm.Key);
                        if (pmWafer != null)
                        {
                            if (this.IsProcessJobEnding(pmWafer.lotId, pm.Key)
                                && !_postLotCleanMarks[pm.Key].Contains(pmWafer.lotId))
                            {
                                //获取lot recipe
                                var lot = _lstProcessJobs.Find(process => process.InnerId == pmWafer.lotId);
                                if (lot != null)
                                {
                                    var processRecipeName = lot.Sequence.GetPostCleanRecipe(pm.Key);
                                    if (!string.IsNullOrWhiteSpace(processRecipeName))
                                    {
                                        pmModuleTask.InvokePostJobClean(processRecipeName);
                                        // The lot is marked only after a clean is invoked, so a
                                        // lot whose sequence has no post-clean recipe is looked up
                                        // again on every call but never cleans.
                                        _postLotCleanMarks[pm.Key].Add(pmWafer.lotId);
                                    }
                                }
                            }
                        }
                    }

                    //预clean，根据超过最长闲置时间强制触发
                    var waitInWafer = GetFirstWaitInWafer(pm.Key);
                    // The first wafer waiting for this PM decides which lot's pre-clean recipe
                    // applies; each lot passes this check once per PM.
                    if (waitInWafer != null
                        && !_preLotCleanMarks[pm.Key].Contains(waitInWafer.lotId))
                    {
                        var lot = _lstProcessJobs.Find(process => process.InnerId == waitInWafer.lotId);
                        if (lot != null)
                        {
                            var processRecipeName = lot.Sequence.GetPreCleanRecipe(pm.Key);
                            if (!string.IsNullOrWhiteSpace(processRecipeName))
                            {
                                // The clean fires only if this PM has been idle longer than
                                // _preCleanMaxIdleTime seconds since its last wafer ended and
                                // holds no wafer now.
                                if (DateTime.Now.Subtract(this._pmLastWaferEndTime[pm.Key]).TotalSeconds > _preCleanMaxIdleTime
                                    && !_dictModuleTask.Where(x => x.Key == pm.Key).FirstOrDefault().Value.HasWafer)
                                {
                                    pmModuleTask.InvokePreJobClean(processRecipeName);
                                }
                                // The lot is marked even when the idle check failed, so it gets a
                                // single chance. Example: limit 600, last wafer ended 200 s ago:
                                // no clean, the lot is marked, and later wafers of that lot never
                                // trigger one at this PM.
                                _preLotCleanMarks[pm.Key].Add(waitInWafer.lotId);
                            }
                        }
                    }

                }
            }
        }

    }
}
