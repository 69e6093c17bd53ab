/*
 * Supports the dispatcher's job start checks and its return-to-origin cleanup. Return works in two
 * stages: ReturnVacWafers and ReturnAtmWafers plan batches of MoveItem into _tmSchdActions or
 * _efemSchdActions. On later calls, while anything is queued or in flight, they only call
 * RunSchdTMReturnActions or RunSchdEFEMReturnActions, which post one batch at a time. Loadlocks
 * the TM side has loaded go into _qeWaitCoolingLLs, and both planners skip those loadlocks. The
 * remaining helpers check sequences before a job starts (PM availability, chamber temperature
 * against recipe, recipe files present), collect in-use recipe names, and pick which waiting wafer
 * a PM serves next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torrozo.Core.RT.Device;
using Venus_RT.Devices;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Log;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.SubstrateTrackings;
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.Event;
using Torrozo.Core.Util;
using Newtonsoft.Json;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.RecipeCenter;
using Torrozo.Core.RT.Routine;
using MECF.Framework.Common.CommonData;
using MECF.Framework.Common.Jobs;
using MECF.Framework.Common.Utilities;
using Torrozo.Sorter.Common;

namespace Venus_RT.Modules
{
    internal partial class Kepler2200SystemDispatcher : ICycle
    {
        /// <summary>
        /// Returns false while any wafer task of this job bound for pm is still outside a PM, or
        /// while any slot wafer of the job is present with NextSequenceStep 0. An unknown job id
        /// also gives false. True only when neither case holds.
        /// </summary>
        private bool IsProcessJobEnding(Guid pjId, MECF.Framework.Common.Equipment.ModuleName pm)
        {
            // A task whose current module is a PM is not counted here, so wafers already inside
            // chambers do not keep the job open.
            if (_lstWaferTasks.Exists((WaferTask wt)=> wt.lotId == pjId && wt.destMod == pm && !wt.currentMod.IsPm()))
                return false;

            var pj = _lstProcessJobs.Find((MECF.Framework.Common.Jobs.ProcessJobInfo job) => job.InnerId == pjId);
            if (pj == null) return false;

            foreach (var wafer in pj.SlotWafers)
            {
                // A wafer that is gone from its slot is skipped; only one still at step 0 blocks
                // the ending.
                if (WaferManager.Instance.CheckHasWafer(wafer.Item1, wafer.Item2) && WaferManager.Instance.GetWafer(wafer.Item1, wafer.Item2).NextSequenceStep == 0)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Picks the wafer task bound for pm that is not already in a PM and has the smallest
        /// GetKepler2200Distance; returns null when there is none.
        /// </summary>
        private WaferTask GetFirstWaitInWafer(MECF.Framework.Common.Equipment.ModuleName pm)
        {
            // orderby is a stable sort, so tasks with equal distance keep their order in
            // _lstWaferTasks.
            var waferList = from wafer in _lstWaferTasks where wafer.destMod == pm && !wafer.currentMod.IsPm() orderby GetKepler2200Distance(wafer) select wafer;
            if (waferList.Count() > 0) return waferList.First();
            else return null;
        }
        /// <summary>
        /// Ranks how close a wafer is to the vacuum side. TM robot is 0, a loadlock uses its task's
        /// Distance, the EFEM robot is 15 when aligned and 19 when not, and anything else is 17. So
        /// an unaligned wafer on the EFEM robot (19) ranks behind one in any other module (17).
        /// </summary>
        private int GetKepler2200Distance(WaferTask wafer)
        {
            if (wafer.currentMod.IsTMRobot()) return 0;
            // The cast expects the loadlock's entry in _dictModuleTask to be a LoadlockTask; any
            // other task type throws InvalidCastException.
            if (wafer.currentMod.IsLoadLock()) return ((LoadlockTask)_dictModuleTask[wafer.currentMod]).Distance;
            if (wafer.currentMod.IsEFEMRobot())
            {
                if (wafer.IsAligned) return 15;
                else return 19;
            }
            return 17;  //for other module
        }
        /// <summary>
        /// Clears the vacuum side. Each call either advances queued batches or, with the TM robot
        /// in Standby, plans one new return into a single loadlock.
        /// </summary>
        private void ReturnVacWafers()
        {
            // While a batch is queued or running, no new plan is made, so plans never overlap.
            if (_tmSchdActions.Count > 0 || _curTmAction.Count > 0)
            {
                RunSchdTMReturnActions();
                return;
            }

            if (_tmRobotStatus != Venus_Core.RState.Standby) return;

            List<Hand> Hands = GetTMFreeHand();
            // Candidate loadlocks are those not reserved by EFEM, not waiting to cool, idle,
            // included, and with at least one slot in Item2 of GetLLWaferExistance (the slots used
            // below as place targets). Ties break toward the most entries in Item3 of
            // GetLLReadyInOutSlots.
            var moduleList = from mod in _dictModuleTask
                             where mod.Key.IsLoadLock() && !IsLLReservedByEFEM(mod.Key) && !_qeWaitCoolingLLs.Contains(mod.Key) && mod.Value.Scheduler.IsIdle && mod.Value.Scheduler.IsInclude && this.GetLLWaferExistance(mod.Key).Item2.Count > 0
                             orderby this.GetLLReadyInOutSlots(mod.Key).Item3.Count descending
                             select mod;
            if (moduleList.Count() > 0)
            {
                //step 1. unload wafer
                int index = 0;
                List<MECF.Framework.Common.Schedulers.MoveItem> tmReturnMove = new List<MECF.Framework.Common.Schedulers.MoveItem>();
                // Only the first candidate is used; later calls handle the rest.
                var ll = GetLLWaferExistance(moduleList.First().Key);
                var slots = ll.Item2;
                // Step 1 fills the loadlock's free slots in order with wafers already on the two
                // TM hands. Example: only hand 1 holds a wafer and slots are [2,3], giving one
                // move, TMRobot slot 1 to slot 2.
                for (int i = 0; i < 2; i++)
                {
                    var waferInfo = WaferManager.Instance.GetWafer(ModuleName.TMRobot, i);
                    if (waferInfo == null || waferInfo.IsEmpty) continue;

                    if (index < slots.Count)
                    {
                        tmReturnMove.Add(new MECF.Framework.Common.Schedulers.MoveItem(ModuleName.TMRobot, i, moduleList.First().Key, slots[index], (Hand)i));
                        index++;
                    }
                }

                // Wafers on the robot go first as one batch; PM wafers wait for a later call,
                // after this batch is done and the robot is free again.
                if (index > 0)
                {
                    _tmSchdActions.Enqueue(tmReturnMove);
                }
                else
                {
                    // Step 2 runs only when the robot holds nothing. It takes the wafer from slot
                    // 0 of the first idle, included PM that has one.
                    List<MECF.Framework.Common.Schedulers.MoveItem> vacGetMove = new List<MECF.Framework.Common.Schedulers.MoveItem>();
                    foreach (var kvp in _dictModuleTask.Where((KeyValuePair<ModuleName, ModuleTask> mod) => mod.Key.IsPm() && mod.Value.Scheduler.IsIdle && mod.Value.Scheduler.IsInclude && WaferManager.Instance.CheckHasWafer(mod.Key, 0)))
                    {
                        // Needs at least one free TM hand and one free loadlock slot; the break
                        // keeps it to one PM wafer per plan.
                        if (index < Hands.Count && index < slots.Count)
                        {
                            int handIndex = 0;
                            // Option 0 uses the arm opposite _tmRobotPriorityArm, option 1 forces
                            // hand 0, and option 2 forces hand 1. Any other value leaves hand 0.
                            if (_tmRobotSingleArmOption == 0)
                            {
                                handIndex = (this._tmRobotPriorityArm == 0) ? 1 : 0;
                            }
                            else if (_tmRobotSingleArmOption == 1)
                            {
                                handIndex = 0;
                            }
                            else if (_tmRobotSingleArmOption == 2)
                            {
                                handIndex = 1;
                            }
                            vacGetMove.Add(new MECF.Framework.Common.Schedulers.MoveItem(kvp.Key, 0, ModuleName.TMRobot, handIndex, (Hand)handIndex));
                            tmReturnMove.Add(new MECF.Framework.Common.Schedulers.MoveItem(ModuleName.TMRobot, handIndex, moduleList.First().Key, slots[index], (Hand)handIndex));
                            index++;
                            break;
                        }
                    }
                    // The pick is queued as its own batch ahead of the place batch, so the place
                    // starts only after the pick has finished.
                    if (index > 0)
                    {
                        foreach (var mi in vacGetMove)
                        {
                            _tmSchdActions.Enqueue(new List<MECF.Framework.Common.Schedulers.MoveItem> { mi });
                        }
                        _tmSchdActions.Enqueue(tmReturnMove);
                    }
                }
            }
        }
        /// <summary>
        /// Clears the atmospheric side, one plan per call, in priority order: wafers on the EFEM
        /// robot, then the first aligner, then the fullest loadlock. Each is sent back to its
        /// OriginStation and OriginSlot.
        /// </summary>
        private void ReturnAtmWafers()
        {
            if (_efemSchdActions.Count > 0 || _curEfemAction.Count > 0)
            {
                RunSchdEFEMReturnActions();
                return;
            }
            if (_efemRobotStatus != Venus_Core.RState.Standby) return;

            // Each wafer on an EFEM hand gets its own single-move batch straight back to its
            // origin.
            for (int i = 0; i < 2; i++)
            {
                var waferInfo = WaferManager.Instance.GetWafer(ModuleName.EfemRobot, i);
                if (waferInfo == null || waferInfo.IsEmpty) continue;

                _efemSchdActions.Enqueue(new List<MECF.Framework.Common.Schedulers.MoveItem> { new MECF.Framework.Common.Schedulers.MoveItem(ModuleName.EfemRobot, i, (ModuleName)waferInfo.OriginStation, waferInfo.OriginSlot, (Hand)i) });
            }

            // If the robot held anything, stop here so the aligner and loadlocks are planned only
            // with empty hands.
            if (_efemSchdActions.Count > 0) return;

            List<Hand> Hands = GetEFEMFreeHand();

            #region 检查是否EFEM Aligner上有Wafer
            // Only the first installed aligner is checked, and only slot 0. It needs a free hand:
            // a pick batch, then a place-to-origin batch with the same hand.
            var aligners = MECF.Framework.Common.Equipment.ModuleHelper.InstalledModules.Where(mod => mod.IsAligner()).ToList();
            if (aligners.Count > 0 && WaferManager.Instance.CheckHasWafer(aligners.First(), 0) && Hands.Count > 0)
            {
                WaferInfo waferInfo = WaferManager.Instance.GetWafer(aligners.First(), 0);
                _efemSchdActions.Enqueue(new List<MECF.Framework.Common.Schedulers.MoveItem> { new MECF.Framework.Common.Schedulers.MoveItem(aligners.First(), 0, ModuleName.EfemRobot, (int)Hands.First(), Hands.First()) });
                _efemSchdActions.Enqueue(new List<MECF.Framework.Common.Schedulers.MoveItem> { new MECF.Framework.Common.Schedulers.MoveItem(ModuleName.EfemRobot, (int)Hands.First(), (ModuleName)waferInfo.OriginStation, waferInfo.OriginSlot, Hands.First()) });

                return;
            }
            #endregion

            // Candidate loadlocks: not reserved by TM, not waiting to cool, and idle, holding
            // wafers in Item1 of GetLLWaferExistance. Ordered by wafer count, largest first.
            var moduleList = from mod in _dictModuleTask
                             where mod.Key.IsLoadLock() && !IsLLReservedByTM(mod.Key) && !_qeWaitCoolingLLs.Contains(mod.Key) && mod.Value.Scheduler.IsIdle && this.GetLLWaferExistance(mod.Key).Item1.Count > 0
                             orderby this.GetLLWaferExistance(mod.Key).Item1.Count descending
                             select mod;

            if (moduleList.Count() > 0)
            {
                int index = 0;
                List<MECF.Framework.Common.Schedulers.MoveItem> efemReturnMove = new List<MECF.Framework.Common.Schedulers.MoveItem>();
                List<MECF.Framework.Common.Schedulers.MoveItem> ll2OriReturnMove = new List<MECF.Framework.Common.Schedulers.MoveItem>();
                var mod = moduleList.First();
                // Pairs wafers with free hands in order; wafers beyond the free-hand count wait
                // for a later call.
                foreach (var wafer in GetLLWaferExistance(mod.Key).Item1)
                {
                    if (index < Hands.Count)
                    {
                        efemReturnMove.Add(new MECF.Framework.Common.Schedulers.MoveItem(moduleList.First().Key, wafer.Slot, ModuleName.EfemRobot, (int)Hands[index], Hands[index]));
                        ll2OriReturnMove.Add(new MECF.Framework.Common.Schedulers.MoveItem(ModuleName.EfemRobot, (int)Hands[index], (ModuleName)wafer.OriginStation, wafer.OriginSlot, Hands[index]));
                        index++;
                    }
                }

                // Picks share one batch, so both hands load together. Each place is then its own
                // batch. Example: two wafers and two free hands give [LL to hand0, LL to hand1],
                // then [hand0 to origin], then [hand1 to origin].
                if (index > 0)
                {
                    _efemSchdActions.Enqueue(efemReturnMove);

                    foreach (var mi in ll2OriReturnMove)
                        _efemSchdActions.Enqueue(new List<MECF.Framework.Common.Schedulers.MoveItem> { mi });
                }
            }
        }
        /// <summary>
        /// Posts queued EFEM return batches one at a time, only when the EFEM scheduler exists and
        /// is available.
        /// </summary>
        private void RunSchdEFEMReturnActions()
        {
            Venus_RT.Scheduler.SchedulerEfemRobot scheduler = Singleton<TransferModule>.Instance.GetScheduler(ModuleName.EfemRobot) as Venus_RT.Scheduler.SchedulerEfemRobot;
            if (scheduler == null || !scheduler.IsAvailable) return;
            if (_efemSchdActions.Count > 0)
            {
                // A new batch starts only when none is current or the current one reports done
                // through isReturnActionsDone.
                if (_curEfemAction.Count == 0 || isReturnActionsDone(_curEfemAction))
                {
                    // The first move's Module is the source. If that is a loadlock whose scheduler
                    // is busy, the batch waits and stays queued.
                    ModuleName action = _efemSchdActions.First().First().Module;
                    if (action.IsLoadLock() && !this._dictModuleTask[action].Scheduler.IsIdle)
                    {
                        return;
                    }
                    else
                    {
                        _curEfemAction = _efemSchdActions.Dequeue();
                        scheduler.PostMoveItems(_curEfemAction.ToArray());
                    }
                }
            }
            else
            {
                // With the queue empty, the finished batch is cleared. That empty state is what
                // lets ReturnAtmWafers plan again.
                if (_curEfemAction.Count < 0 || !isReturnActionsDone(_curEfemAction))
                    return;
                else
                    _curEfemAction.Clear();
            }
        }
        /// <summary>
        /// Same batch pump as the EFEM version, but for the TM robot through SendMoveItems. Each
        /// finished batch that placed into a loadlock also marks that loadlock for cooling.
        /// </summary>
        private void RunSchdTMReturnActions()
        {
            Venus_RT.Modules.Schedulers.SchedulerTMRobot scheduler = Singleton<TransferModule>.Instance.GetScheduler(ModuleName.TMRobot) as Venus_RT.Modules.Schedulers.SchedulerTMRobot;
            if (scheduler == null || !scheduler.IsAvailable) return;
            if (_tmSchdActions.Count > 0)
            {
                if (_curTmAction.Count == 0 || isReturnActionsDone(_curTmAction))
                {
                    ModuleName action = _tmSchdActions.First().First().Module;
                    if (action.IsLoadLock() && !this._dictModuleTask[action].Scheduler.IsIdle)
                    {
                        return;
                    }
                    else
                    {
                        // This runs before _curTmAction is replaced, so it looks at the batch that
                        // just finished. The loadlock it placed into joins _qeWaitCoolingLLs once,
                        // outside ATM mode, and both planners then skip it.
                        MECF.Framework.Common.Schedulers.MoveItem loadOutAction = _curTmAction.Find((MECF.Framework.Common.Schedulers.MoveItem ac) => ac.DestinationModule.IsLoadLock());
                        if (loadOutAction != null && !this._qeWaitCoolingLLs.Contains(loadOutAction.DestinationModule) && !RouteManager.IsATMMode) this._qeWaitCoolingLLs.Enqueue(loadOutAction.DestinationModule);

                        _curTmAction = _tmSchdActions.Dequeue();
                        scheduler.SendMoveItems(_curTmAction.ToArray());
                    }
                }
            }
            else
            {
                if (_curTmAction.Count < 0 || !isReturnActionsDone(_curTmAction))
                    return;
                else
                {
                    // The last batch gets the same cooling registration before the clear, so a
                    // final place into a loadlock is not missed.
                    MECF.Framework.Common.Schedulers.MoveItem loadOutAction = _curTmAction.Find((MECF.Framework.Common.Schedulers.MoveItem ac) => ac.DestinationModule.IsLoadLock());
                    if (loadOutAction != null && !this._qeWaitCoolingLLs.Contains(loadOutAction.DestinationModule) && !RouteManager.IsATMMode) this._qeWaitCoolingLLs.Enqueue(loadOutAction.DestinationModule);

                    _curTmAction.Clear();
                }
            }
        }
        /// <summary>
        /// True as soon as one installed PM in the sequence is online. Outside auto mode any
        /// installed PM is enough.
        /// </summary>
        private bool CheckSequencePmReady(MECF.Framework.Common.Jobs.SequenceInfo seq, out string reason)
        {
            reason = "";
            foreach (var mod in seq.PMs)
            {
                if (ModuleHelper.IsInstalled(mod))
                {
                    if (_dictModuleTask[mod].Scheduler.IsOnline || !RouteManager.Instance.IsAutoMode)
                        return true;
                }
            }
            // Example: PMs [PMA, PMB] with neither usable gives "Sequence <name> no valid PM,
            // PMA|PMB".
            reason = "Sequence " + seq.Name + " no valid PM, " + string.Join("|", seq.PMs);
            return false;
        }
        /// <summary>
        /// For every PM step with a nonblank "&lt;module&gt;Recipe" parameter, loads that process
        /// recipe and compares the chamber temperature to the recipe header temperature. It fails
        /// on the first mismatch beyond 10 degrees either way.
        /// </summary>
        private bool CheckSequenceKepler2200TemperatureReady(SequenceInfo seq)
        {
            for (int i = 0; i < seq.Steps.Count; i++)
            {
                MECF.Framework.Common.Jobs.SequenceStepInfo step = seq.Steps[i];
                foreach (var module in step.StepModules)
                {
                    if (module.IsPm())
                    {
                        string recipe_key = string.Format("{0}Recipe", module);
                        if (step.StepParameter.ContainsKey(recipe_key) && !string.IsNullOrWhiteSpace((string)step.StepParameter[recipe_key]))
                        {
                            // The recipe name comes from seq.GetRecipe, not from the step
                            // parameter checked above.
                            string recipeName = seq.GetRecipe(module);
                            Venus_Core.Recipe recipe = Venus_Core.Recipe.Load(RecipeFileManager.Instance.LoadRecipe(string.Format("{0}", module), recipeName, false, "Process"));
                            float temperature = 0;
                            // Only PMA to PMD are read; any other PM keeps temperature 0 and is
                            // compared as 0.
                            if(ModuleName.PMA == module)
                            {
                                temperature = RouteManager.Instance.PMA.ChamberTemperature;
                            }else if(ModuleName.PMB == module)
                            {
                                temperature = RouteManager.Instance.PMB.ChamberTemperature;
                            }
                            else if(ModuleName.PMC == module)
                            {
                                temperature = RouteManager.Instance.PMC.ChamberTemperature;
                            }
                            else if (ModuleName.PMD == module)
                            {
                                temperature = RouteManager.Instance.PMD.ChamberTemperature;
                            }
                            // A header with no temperature skips the check. A nonnumeric one makes
                            // Convert.ToSingle throw.
                            if (recipe.Header.Temperature != null && recipe.Header.Temperature != "")
                            {
                                // Example: header "60" gives the range 50 to 70, so a chamber at
                                // 71 fails and at 70 passes.
                                if (temperature > (Convert.ToSingle(recipe.Header.Temperature) + 10) || temperature < (Convert.ToSingle(recipe.Header.Temperature) - 10))
                                {
                                    LOG.Write(Torrozo.Core.RT.Log.eEvent.SEQ_TEMPERATURE_ERROR, ModuleName.System, string.Format("Start job失败,由于{0}腔体温度{1}与{2} Recipe温度{3}不匹配", module, temperature, recipeName, recipe.Header.Temperature));
                                    return false;
                                }
                            }
                        }
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Returns false at the first PM recipe whose file content loads as blank, with reason
        /// naming it. Otherwise true with an empty reason.
        /// </summary>
        private bool CheckSequenceRecipeFileValid(SequenceInfo seq, out string reason)
        {
            for (int step = 0; step < seq.Steps.Count; step++)
            {
                SequenceStepInfo stepInfo = seq.Steps[step];
                foreach (var module in stepInfo.StepModules)
                {
                    if (module.IsPm())
                    {
                        string recipeKey = string.Format("{0}Recipe", module);
                        if (stepInfo.StepParameter.ContainsKey(recipeKey) && !string.IsNullOrWhiteSpace((string)stepInfo.StepParameter[recipeKey]))
                        {
                            string pmRecipe = (string)stepInfo.StepParameter[recipeKey];
                            if (!string.IsNullOrWhiteSpace(pmRecipe))
                            {
                                if (string.IsNullOrWhiteSpace(RecipeFileManager.Instance.LoadRecipe(string.Format("{0}", module), pmRecipe, false, "Process")))
                                {
                                    reason = "Can not find recipe file" + pmRecipe;
                                    return false;
                                }
                            }
                        }
                    }
                }
            } // for each step
            reason = "";
            return true;
        }
        /// <summary>
        /// Sets _LLInOutPath to the single path shared by all wafer tasks. It becomes Unknow when
        /// paths differ or there are no tasks, and stays unchanged when there are no control jobs.
        /// </summary>
        private void UpdateLLInOutPathProperty()
        {
            if (_lstControlJobs.Count == 0) return;
            List<SequenceLLInOutPath> llInOutList = new List<SequenceLLInOutPath>();
            foreach (var wafer in _lstWaferTasks)
            {
                if (!llInOutList.Contains(wafer.llInOutPath))
                    llInOutList.Add(wafer.llInOutPath);
            }
            if (llInOutList.Count == 1)
                _LLInOutPath = llInOutList[0];
            else
                _LLInOutPath = SequenceLLInOutPath.Unknow;
        }
        /// <summary>
        /// Appends "&lt;module&gt;.&lt;kind&gt;.&lt;name&gt;" entries for chuck, dechuck, process
        /// and job clean recipes of each PM step. Nothing is deduplicated, and the result is always
        /// true.
        /// </summary>
        private bool GetAllJobRecipe(List<string> InUseRecipes, ControlJobInfo cj, SequenceInfo seq)
        {
            for (int step = 0; step < seq.Steps.Count; step++)
            {
                SequenceStepInfo stepInfo = seq.Steps[step];
                foreach (var module in stepInfo.StepModules)
                {
                    if (module.IsPm())
                    {
                        string recipeKey = string.Format("{0}Recipe", module);
                        if (stepInfo.StepParameter.ContainsKey(recipeKey) && !string.IsNullOrWhiteSpace((string)stepInfo.StepParameter[recipeKey]))
                        {
                            string pmRecipe = seq.GetRecipe(module);
                            // Loads the process recipe to read the chuck and dechuck names in its
                            // header; blank names are skipped.
                            Venus_Core.Recipe recipe = Venus_Core.Recipe.Load(RecipeFileManager.Instance.LoadRecipe(string.Format("{0}", module), pmRecipe, false, "Process"));
                            if (recipe.Header.ChuckRecipe != null && recipe.Header.ChuckRecipe != "")
                                InUseRecipes.Add(string.Format("{0}.ChuckRecipe.{1}", module, recipe.Header.ChuckRecipe));
                            if (recipe.Header.DechuckRecipe != null && recipe.Header.DechuckRecipe != "")
                                InUseRecipes.Add(string.Format("{0}.DechuckRecipe.{1}", module, recipe.Header.DechuckRecipe));
                            InUseRecipes.Add(string.Format("{0}.Process.{1}", module, pmRecipe));
                            // Pre and post job clean names come from the control job and are added
                            // for every PM step, so several PMs give one entry each.
                            if (cj.PreJobClean != "")
                                InUseRecipes.Add(string.Format("{0}.Clean.{1}", module, cj.PreJobClean));
                            if (cj.PostJobClean != "")
                                InUseRecipes.Add(string.Format("{0}.Clean.{1}", module, cj.PostJobClean));
                        }
                    }
                }
            } // for each step
            return true;
        }
        /// <summary>
        /// True if any step of the sequence lists an aligner module.
        /// </summary>
        private bool IsSequenceNeedAlign(SequenceInfo sequence)
        {
            foreach (var step in sequence.Steps)
            {
                foreach (var module in step.StepModules)
                {
                    if (module.IsAligner()) return true;
                }
            }
            return false;
        }
    }
}
