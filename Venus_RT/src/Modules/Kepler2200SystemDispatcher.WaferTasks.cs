/*
 * Decides which process module (PM) a wafer that has not started should go to, creates a WaferTask
 * for it, and moves tasks off PMs that went offline. CreateNewWaferTask collects processing or
 * selecting control jobs and counts the tasks tied to each online PM. It picks one wafer and one
 * PM and passes them to CreateWaferTasks, which reads the recipe temperature, builds the task,
 * subscribes to its arrival and leave events, and queues the wafer id. All three methods read and
 * change the shared _lstWaferTasks list and look up module state in _dictModuleTask.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torrozo.Core.Common;
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.RecipeCenter;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using MECF.Framework.Common;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.IOCore;
using MECF.Framework.Common.Jobs;
using MECF.Framework.Common.Schedulers;
using MECF.Framework.Common.SubstrateTrackings;
using Venus_Core;

namespace Venus_RT.Modules
{
    partial class Kepler2200SystemDispatcher : ICycle
    {
        /// <summary>
        /// Returns the online sequence PM with the fewest PM-bound tasks, if that count is below 2;
        /// otherwise returns ModuleName.System as "no PM". For example, with PM1 at 1 task and PM2
        /// at 0, it returns PM2; with both at 2, it returns System.
        /// </summary>
        ModuleName GetComingAvailablePM(ControlJobInfo cj)
        {
            // Only wafers that have not started (NextSequenceStep 0) add PMs, each PM once and
            // only if its scheduler is online.
            List<ModuleName> sequencePMs = new List<ModuleName>();
            foreach (WaferInfo wafer in cj.LotWafers)
            {
                if (!wafer.IsEmpty && wafer.NextSequenceStep == 0 && wafer.ProcessJob != null)
                {
                    foreach (ModuleName pm in wafer.ProcessJob.Sequence.PMs)
                    {
                        if (!sequencePMs.Contains(pm) && _dictModuleTask[pm].Scheduler.IsOnline)
                        {
                            sequencePMs.Add(pm);
                        }
                    }
                }
            }

            // When a single load lock is used for both in and out, or either load lock is offline,
            // total tasks are capped at the PM count plus half the LLA slots. For example, 2 PMs
            // and 2 LLA slots give a cap of 3, so a fourth task returns System.
            if (LLInOutPath == SequenceLLInOutPath.AInAOut || LLInOutPath == SequenceLLInOutPath.BInBOut ||
                !_dictModuleTask[ModuleName.LLA].Scheduler.IsOnline || !_dictModuleTask[ModuleName.LLB].Scheduler.IsOnline)
            {
                if (_lstWaferTasks.Count >= sequencePMs.Count + _LLASlotNumber / 2)
                {
                    return ModuleName.System;
                }
            }
            // Every eligible PM is seeded with 0, so an idle PM still competes and the increment
            // below never meets a missing key.
            Dictionary<ModuleName, int> pmDispatchWaferCounts = new Dictionary<ModuleName, int>();
            foreach (var kv in _dictModuleTask)
            {
                if (ModuleHelper.IsPm(kv.Key) && kv.Value.Scheduler.IsOnline && sequencePMs.Contains(kv.Key))
                {
                    pmDispatchWaferCounts[kv.Key] = 0;
                }
            }

            foreach (WaferTask task in _lstWaferTasks.Where(task => ModuleHelper.IsPm(task.destMod)))
            {
                // These checks match the seeding conditions, so only seeded keys are incremented.
                if (ModuleHelper.IsPm(task.destMod) && _dictModuleTask[task.destMod].Scheduler.IsOnline && sequencePMs.Contains(task.destMod))
                {
                    pmDispatchWaferCounts[task.destMod]++;
                }
            }
            // Sorted ascending by task count, so First is the least-loaded PM.
            Dictionary<ModuleName, int> availablePmWaferCounts = pmDispatchWaferCounts.OrderBy(p => p.Value).ToDictionary(p => p.Key, o => o.Value);
            if (availablePmWaferCounts.Count > 0)
            {
                if (availablePmWaferCounts.First().Value < 2)
                {
                    return availablePmWaferCounts.First().Key;
                }
            }
            return ModuleName.System;
        }
        
        #region create wafer task

        /// <summary>
        /// 为Wafer生成工艺任务
        /// </summary>
        private void CreateNewWaferTask()
        {
            // Only control jobs in PROCESSING or SELECTING take part in task creation.
            List<ControlJobInfo> lstPendingJobs = _lstControlJobs.FindAll(cj => cj.JetState == EnumJetCtrlJobState.PROCESSING||
            cj.JetState == EnumJetCtrlJobState.SELECTING);
            Dictionary<ModuleName, int> pmAvailabelTime = new Dictionary<ModuleName, int>();
            foreach (ControlJobInfo cj in lstPendingJobs)
            {
                List<ModuleName> sequencePMs = GetWaitPreCleanPMsByCtrlJob(cj);
                foreach (ModuleName pm in sequencePMs)
                {
                    if (_dictModuleTask[pm].Scheduler.IsOnline && !pmAvailabelTime.ContainsKey(pm))
                    {
                        // Counts the tasks that target this PM or currently sit in it. The
                        // ContainsKey guard counts a PM only once when several jobs share it.
                        pmAvailabelTime[pm] = _lstWaferTasks.Where(wt => wt.destMod == pm || wt.currentMod == pm).Count();
                    }
                }
            }

            // With no pending job or no online PM, there is nothing to dispatch.
            if (lstPendingJobs.Count == 0 || pmAvailabelTime.Count == 0)
            {
                return;
            }

            // The second OrderBy re-sorts the whole sequence by TimeToReady, so the task count
            // only breaks ties. For example, PM1 (0 tasks, ready 50) and PM2 (1 task, ready 10)
            // sort PM2 first, and then the check below fails.
            var pmAvailabelTimeSorted = pmAvailabelTime.OrderBy(kv => kv.Value).OrderBy(kv => _dictModuleTask[kv.Key].TimeToReady);
            // This first pass runs only when the soonest-ready PM has no task tied to it.
            if (pmAvailabelTimeSorted.First().Value < 1)
            {
                foreach (ControlJobInfo cj in lstPendingJobs)
                {
                    foreach (WaferInfo wafer in cj.LotWafers)
                    {
                        if (!wafer.IsEmpty && wafer.ProcessJob != null)
                        {
                            // If every PM is idle, the PMs are tried in sorted order for this
                            // wafer; otherwise only the first sorted PM is tried.
                            if (pmAvailabelTimeSorted.All(x => x.Value == 0))
                            {
                                foreach (KeyValuePair<ModuleName, int> pv in pmAvailabelTimeSorted)
                                {
                                    // The wafer must not have started, and no task may already
                                    // come from its origin station and slot, so one wafer never
                                    // gets two tasks. Each call creates at most one task and then
                                    // returns.
                                    if (wafer.ProcessJob.Sequence.PMs.Contains(pv.Key) && wafer.NextSequenceStep == 0 &&
                                        !_lstWaferTasks.Exists(task => (int)task.sourceMod == wafer.OriginStation && task.sourceSlot == wafer.OriginSlot))
                                    {
                                        CreateWaferTasks(wafer, pv.Key);
                                        return;
                                    }
                                }
                            }
                            else
                            {
                                List<ModuleName> sequencePMs = wafer.ProcessJob.Sequence.PMs;
                                if (sequencePMs.Contains(pmAvailabelTimeSorted.First().Key) && wafer.NextSequenceStep == 0 &&
                                    !_lstWaferTasks.Exists(task => (int)task.sourceMod == wafer.OriginStation && task.sourceSlot == wafer.OriginSlot))
                                {
                                    CreateWaferTasks(wafer, pmAvailabelTimeSorted.First().Key);
                                    return;
                                }
                            }
                        }
                    }
                }
            }

            // The second pass is skipped while the TM robot is running.
            if (_tmRobotStatus == RState.Running )
            {
                return;
            }
            // Counts PM-bound tasks whose wafer is still at a load port, aligner, EFEM robot or
            // load lock.
            int currentTaskCount = _lstWaferTasks.Where(wt => ModuleHelper.IsPm(wt.destMod) &&
                (ModuleHelper.IsLoadPort(wt.currentMod) || ModuleHelper.IsAligner(wt.currentMod) ||
                ModuleHelper.IsEFEMRobot(wt.currentMod) || ModuleHelper.IsLoadLock(wt.currentMod))).Count();
            int onlinePMCount = _usingPMs.Count(x => (_dictModuleTask[x].Scheduler.IsOnline));
            // The default cap is 2. It rises to the number of online PMs when every task uses the
            // Combined path and the single-arm option is 0. All is true on an empty list, so with
            // no tasks the cap is also the online PM count.
            int taskMax = 2;
            if (_lstWaferTasks.All(x => x.llInOutPath == SequenceLLInOutPath.Combined) && _tmRobotSingleArmOption == 0)
            {
                taskMax = onlinePMCount;
            }
            if (currentTaskCount < taskMax)
            {
                // Candidates are PMs with exactly one tied task whose HasWafer is set, ordered by
                // TimeToReady.
                IOrderedEnumerable<KeyValuePair<ModuleName, int>> availablePm =
                   pmAvailabelTimeSorted.Where(pv => pv.Value == 1 && _dictModuleTask[pv.Key].HasWafer)
                       .OrderBy(pv =>
                           _dictModuleTask[pv.Key].TimeToReady);
                
                if (availablePm.Count() == 0)
                {
                    return;
                }
                // The default pick is the soonest-ready candidate.
                KeyValuePair<ModuleName, int> pvTmp = availablePm.First();
                ModuleName pm = pvTmp.Key;
                bool found = false;
                // Prefers the first candidate, in ready order, used by a job that still has more
                // than one unprocessed wafer. A job with 5 wafers and 4 processed leaves 1, so it
                // does not qualify.
                foreach (KeyValuePair<ModuleName, int> pv in availablePm)
                {
                    foreach (ControlJobInfo job in lstPendingJobs)
                    {
                        if (GetWaitPreCleanPMsByCtrlJob(job).Contains(pv.Key))
                        {
                            if (job.LotWafers.Count -
                                job.LotWafers.Count(x => x.ProcessState == EnumWaferProcessStatus.PROCESSED) > 1)
                            {
                                pm = pv.Key;
                                found = true;
                                break;
                            }
                        }
                    }
                    if (found)
                    {
                        break;
                    }
                }
                // When _lpCycleWafer sums to 0 and the candidates include one PM above 36000
                // TimeToReady and another below 3600, the pick is overridden with the first
                // candidate above 36000.
                if (_lpCycleWafer.Sum(kv => kv.Value) == 0
                    && availablePm.ToList().Exists(kv => _dictModuleTask[kv.Key].TimeToReady > 36000)
                    && availablePm.ToList().Exists(pv => _dictModuleTask[pv.Key].TimeToReady < 3600))
                {
                    foreach (KeyValuePair<ModuleName, int> kv in availablePm)                      {                          if (_dictModuleTask[kv.Key].TimeToReady > 36000)                          {                              pm = kv.Key;                              break;                          }                      }                  }                  
                // Creates the task for the first wafer that has not started, has no task yet, and
                // whose sequence includes the chosen PM.
                foreach (ControlJobInfo job in lstPendingJobs)
                {
                    List<WaferInfo> wafers = job.LotWafers;
                    foreach (WaferInfo wafer in wafers)
                    {
                        if (!wafer.IsEmpty && wafer.ProcessJob != null)
                        {
                            if (wafer.ProcessJob.Sequence.PMs.Contains(pm) && wafer.NextSequenceStep == 0 &&
                                !_lstWaferTasks.Exists(task => (int)task.sourceMod == wafer.OriginStation &&
                                    task.sourceSlot == wafer.OriginSlot))
                            {
                                CreateWaferTasks(wafer, pm);
                                return;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds one task from the wafer's origin station and slot toward the given PM. The
        /// temperature stays 0 when the sequence names no deposit recipe or the header temperature
        /// is not an integer; for example, "120" gives 120 and "120.5" gives 0.
        /// </summary>
        private void CreateWaferTasks(WaferInfo wafer, ModuleName pm)
        {
            string depositRecipe = wafer.ProcessJob.Sequence.GetRecipe(pm);
            int temp = 0;
            if (depositRecipe != "")
            {
                string path = RecipeFileManager.Instance.LoadRecipe(pm.ToString(), depositRecipe, false, RecipeType.Process.ToString());
                Recipe recipe = Recipe.Load(path);
                if (int.TryParse(recipe.Header.Temperature, out int tmp))
                {
                    temp = tmp;
                }
            }
            string cleanRecipe = wafer.ProcessJob.Sequence.GetWTWCleanRecipe(pm);
            WaferTask task = new WaferTask((ModuleName)wafer.OriginStation, wafer.OriginSlot, pm, 0, temp, wafer.InnerId, wafer.ProcessJob.InnerId, depositRecipe, cleanRecipe, wafer.ProcessJob.Sequence.LLInOutPath, wafer.ProcessJob.Sequence.LLDelayTime, IsSequenceNeedAlign(wafer.ProcessJob.Sequence));
            // These subscriptions let the dispatcher's WaferArrived and WaferLeaved handlers react
            // to the task's moves.
            task.OnWaferArrived += WaferArrived;
            task.OnWaferLeaved += WaferLeaved;
            _lstWaferTasks.Add(task);
            // Wafer ids are queued in the order their tasks are created.
            _qeWaitInWafers.Enqueue(wafer.InnerId);
        }
        #endregion
        #region re-dispatch module

        /// <summary>
        /// 重新分配wafer该去的module
        /// </summary>
        private void ReDispatchBlockingWafers()
        {
            // A task is reassigned only when its PM is offline, its wafer is in neither a PM nor a
            // load port, and elapseTime exceeds 120. Tasks are changed in place, but the list
            // itself is not changed during the loop.
            foreach (WaferTask task in _lstWaferTasks)
            {
                if (ModuleHelper.IsPm(task.destMod) && !ModuleHelper.IsPm(task.currentMod) && !ModuleHelper.IsLoadPort(task.currentMod) && !_dictModuleTask[task.destMod].Scheduler.IsOnline && task.elapseTime > 120)
                {
                    // The wafer is looked up at the task's current module and slot, and its
                    // sequence gives the PMs it may use instead.
                    WaferInfo wafer = WaferManager.Instance.GetWafer(task.currentMod, task.currentSlot);
                    List<KeyValuePair<ModuleName, ModuleTask>> listCandidate = _dictModuleTask.Where(mod => wafer.ProcessJob.Sequence.PMs.Contains(mod.Key) && mod.Value.Scheduler.IsOnline)
                        .OrderBy(mod => _lstWaferTasks.Where(wt => wt.destMod == mod.Key).Count())
                        .ToList();

                    // The candidate is the online sequence PM with the fewest tasks targeting it.
                    // If there is no candidate, the task keeps its offline destination.
                    if (listCandidate.Count > 0)
                    {
                        LOG.Write(eEvent.WAFER_INFO, task.currentMod, $"Re-assign process chamber {listCandidate.First().Key} for {wafer.WaferOrigin} as {task.destMod} unexpected offline");
                        task.ReAssignPM(listCandidate.First().Key, 0);
                    }
                }
            }
        }
        #endregion
    }
}
