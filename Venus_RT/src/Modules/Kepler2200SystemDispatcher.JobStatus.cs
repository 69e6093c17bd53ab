/*
 * Schedules the dispatcher's jobs and tracks their progress. InitModules builds one task object
 * per installed module. The epilogue runs the bookkeeping in a fixed order: it completes process
 * jobs, advances control jobs, prepares loadlocks and lot cleans, creates new wafer tasks and
 * prunes finished ones. RunWaferTask and RunModuleTasks then step each wafer task and module task.
 * A control job moves from Queue to WaitToStart to ProcessCMP, and is then either requeued for
 * another cycle or marked Complete. Control jobs that share a PM take turns through
 * _qePollingJobs, and the wafer move events pass each arrival and departure to the module tasks
 * and the FA callbacks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Torrozo.Core.Common;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using Torrozo.Sorter.Common;
using MECF.Framework.Common.CommonData;
using MECF.Framework.Common.DBCore;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.Jobs;
using MECF.Framework.Common.Schedulers;
using MECF.Framework.Common.SubstrateTrackings;
using Venus_Core;
using Venus_RT.Devices;
using Venus_RT.Modules;
using Venus_RT.Modules.Schedulers;

namespace Venus_RT.Modules
{
    partial class Kepler2200SystemDispatcher : ICycle
    {
        /// <summary>
        /// Fills _dictModuleTask with a task chosen by module kind, giving at most one task per
        /// installed module. Only PMs also get empty pre- and post-lot clean mark lists, which hold
        /// process job InnerIds. Modules of other kinds get no task, and later lookups such as
        /// _dictModuleTask[pm] depend on every PM having an entry.
        /// </summary>
        private void InitModules()
        {
            foreach (var module in ModuleHelper.InstalledModules)
            {
                if (ModuleHelper.IsInstalled(module))
                {
                    if (ModuleHelper.IsPm(module))
                    {
                        // Indexer assignment is used, so a module listed twice replaces its task
                        // instead of throwing.
                        _dictModuleTask[module] = new PMTask(module);
                        _preLotCleanMarks[module] = new List<Guid>();
                        _postLotCleanMarks[module] = new List<Guid>();
                    }
                    else if (ModuleHelper.IsLoadLock(module))
                    {
                        _dictModuleTask[module] = new LoadlockTask(module);
                    }
                    else if (ModuleHelper.IsLoadPort(module))
                    {
                        _dictModuleTask[module] = new LoadPortTask(module);
                    }
                    else if (ModuleHelper.IsTMRobot(module))
                    {
                        _dictModuleTask[module] = new TMRobotTask(module);
                    }
                    else if (ModuleHelper.IsEFEMRobot(module))
                    {
                        _dictModuleTask[module] = new EFEMRobotTask(module);
                    }
                    else if (ModuleHelper.IsAligner(module))
                    {
                        _dictModuleTask[module] = new AlignerTask(module);
                    }
                }
                
            }
        }

        private void prelude()
        {
            foreach (var pair in _dictModuleTask)
            {
                if (pair.Value.Scheduler.IsAvailable)
                {
                }
            }
        }

        /// <summary>
        /// Process jobs are completed first, so UpdateControlJobStatus sees their Complete state in
        /// IsAllProcessJobComplete during this same pass. The RemoveAll below drops wafer tasks
        /// whose current and destination modules are both load ports and whose pressureStatus is
        /// Finished.
        /// </summary>
        private void epilogue()
        {
            // check if process job or control job can be finished
            UpdateProcessJobStatus();

            // check and update control job status
            UpdateControlJobStatus();

            // udpate left pre and right post side of LLA/B
            UpdateLLInOutPathProperty();

            // prepare loadlock pressure
            PrepareLLPressure();

            // manage lot clean process order
            RunLotCleanTasks();

            // create new wafer tasks
            CreateNewWaferTask();
            
            // clean wafer from loadport
            _lstWaferTasks.RemoveAll(item => ModuleHelper.IsLoadPort(item.destMod) && ModuleHelper.IsLoadPort(item.currentMod) && item.pressureStatus == RState.Finished);
            ReDispatchBlockingWafers();
        }

        /// <summary>
        /// Steps each wafer task once. If a task's Run changed _lstWaferTasks during this loop, the
        /// List enumerator would throw InvalidOperationException.
        /// </summary>
        private void RunWaferTask()
        {
            foreach (WaferTask task in _lstWaferTasks)
            {
                task.Run();
            }
        }

        private void RunModuleTasks()
        {
            foreach (var task in _dictModuleTask)
            {
                task.Value.Run();
            }
        }

        /// <summary>
        /// Looks up each source slot of the process job. It returns false at the first empty slot,
        /// and also at the first wafer not yet Processed when checkAllProcessed is set. For
        /// example, with slots 1 to 3 and the slot 2 wafer still out in a PM, the result is false.
        /// An empty SlotWafers list returns true.
        /// </summary>
        private bool CheckAllWaferReturned(ProcessJobInfo pj, bool checkAllProcessed)
        {
            bool allReturned = true;
            foreach (Tuple<ModuleName, int> wd in pj.SlotWafers)
            {
                var w = WaferManager.Instance.GetWafer(wd.Item1, wd.Item2);
                if (w.IsEmpty || (w.ProcessState != EnumWaferProcessStatus.Processed && checkAllProcessed))
                {
                    allReturned = false;
                    break;
                }
            }
            return allReturned;
        }

        private void UpdateProcessJobStatus()
        {
            // While either robot is running nothing is recomputed, and _usingPMs keeps its
            // contents from the last pass.
            if (_efemRobotStatus == RState.Running || _tmRobotStatus == RState.Running) //  wait for machine idle 
            {
                return;
            }

            // _usingPMs is rebuilt from scratch as the union, without duplicates, of the PMs used
            // by Processing process jobs.
            _usingPMs.Clear();
            foreach (ProcessJobInfo pj in _lstProcessJobs)
            {
                // An Aborted job completes as soon as every wafer is back in its slot, whatever
                // its process state. Any other job also needs every wafer Processed. A job
                // completed here is no longer Processing, so its PMs are left out of _usingPMs
                // below.
                if (pj.State != EnumProcessJobState.Complete && CheckAllWaferReturned(pj, pj.State != EnumProcessJobState.Aborted))
                {
                    pj.SetState(EnumProcessJobState.Complete);
                    JobDataRecorder.EndPJ(pj.InnerId.ToString(), 0, 0);
                }

                if (pj.State == EnumProcessJobState.Processing)
                {
                    foreach (ModuleName pm in pj.Sequence.PMs)
                    {
                        if (!_usingPMs.Contains(pm))
                        {
                            _usingPMs.Add(pm);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True when at least one PM appears in the process job sequences of both control jobs.
        /// </summary>
        private bool IsControlJobIntersect(ControlJobInfo cj1, ControlJobInfo cj2)
        {
            var pms1 = GetWaitPreCleanPMsByCtrlJob(cj1);
            var pms2 = GetWaitPreCleanPMsByCtrlJob(cj2);
            return pms1.Intersect(pms2).Count() > 0;
        }

        private void UpdateControlJobStatus()
        {
            if (_lstControlJobs.Count == 0 || _efemRobotStatus == RState.Running || _tmRobotStatus == RState.Running)
            {
                return;
            }

            // "Running" means JobSeleted, WaitToStart or Process. Queued jobs are ordered by
            // StartTime, oldest first.
            var lstExecutingJobs = _lstControlJobs.FindAll(cj => IsCtrlJobRuning(cj));
            var lstQueueJobs = _lstControlJobs.FindAll(cj => cj.JetState == EnumJetCtrlJobState.Queue).OrderBy(cj => cj.StartTime);
            // With nothing running, only the oldest queued job is started, so jobs begin one at a
            // time from idle.
            if (lstExecutingJobs.Count == 0)
            {
                if (lstQueueJobs.Count() > 0)
                {
                    RunControlJob(lstQueueJobs.First());
                }
            }
            else
            {
                foreach (var cj in lstExecutingJobs)
                {
                    RunControlJob(cj);
                    // run all executing job
                }

                // Once something runs, every queued job is started. When a queued job shares a PM
                // with any executing job, every executing job and the queued job are added to
                // _qePollingJobs, skipping jobs already there. For example, with A executing on
                // PM1 and B queued on PM1 and PM2, the queue becomes [A, B].
                foreach (var queueJob in lstQueueJobs)
                {
                    if (!lstExecutingJobs.Exists(cj => IsControlJobIntersect(cj, queueJob)))
                    {
                        // if queueJob's pj do not share pm with any executing job
                        // run queueJob whit out add executing job to queue
                        RunControlJob(queueJob);
                    }
                    else
                    {
                        // queueJob's pj use pm will be used by executing job
                        foreach (var executingJob in lstExecutingJobs)
                        {
                            if (!_qePollingJobs.Contains(executingJob))
                            {
                                _qePollingJobs.Enqueue(executingJob);
                            }
                        }
                        RunControlJob(queueJob);
                        if (!_qePollingJobs.Contains(queueJob))
                        {
                            _qePollingJobs.Enqueue(queueJob);
                        }
                    }
                }
            }

            // The list cannot be empty here because of the early return, so the cycle finishes
            // only when every remaining control job is Complete. This check runs before the
            // removals below.
            if (_lstControlJobs.All(cj => cj.State == EnumControlJobState.Complete))
            {
                _cycleState = RState.Finished;
            }
            
            // abort cj according to ProcessJob.Complete or Cassette remove
            // remove cj while cassette disabled 
            var abortCJ = new List<ControlJobInfo>();
            // A completed control job is removed, together with its process jobs, only once its
            // module's CassetteState is no longer Enabled. A completed job whose cassette stays
            // Enabled remains in the list.
            foreach (var cj in _lstControlJobs)
            {
                var cassette = (LoadportCassetteState)DATA.Poll($"{cj.Module}.CassetteState");
                if (cj.State == EnumControlJobState.Complete && cassette != LoadportCassetteState.Enabled)
                {
                    abortCJ.Add(cj);
                }
            }
            foreach (var cj in abortCJ)
            {
                var pjs = new List<ProcessJobInfo>();
                foreach (var job in _lstProcessJobs)
                {
                    if (job.ControlJobName == cj.Name)
                    {
                        pjs.Add(job);
                    }
                }
                foreach (var pj in pjs)
                {
                    _lstProcessJobs.Remove(pj);
                }
                _lstControlJobs.Remove(cj);
            }
        }

        /// <summary>
        /// Binds each slot wafer to the process job and restarts it at sequence step 0. It then
        /// records the job start against the carrier at the control job's module. Find returns null
        /// when no control job has that name, so the process job must belong to a listed control
        /// job. Always returns true.
        /// </summary>
        private bool ActiveProcessJob(ProcessJobInfo pj)
        {
            foreach (Tuple<ModuleName, int> wd in pj.SlotWafers)
            {
                // reset wafer info
                var w = WaferManager.Instance.GetWafer(wd.Item1, wd.Item2);
                w.ProcessJob = pj;
                w.NextSequenceStep = 0;
                WaferDataRecorder.SetPjInfo(w.InnerId.ToString(), pj.InnerId.ToString());
            }

            var cj = _lstControlJobs.Find(x => x.Name == pj.ControlJobName);
            var carrier = CarrierManager.Instance.GetCarrier(cj.Module);
            JobDataRecorder.StartPJ(pj.InnerId.ToString(), carrier.InnerId.ToString(), cj.InnerId.ToString(), pj.Name, cj.Module, cj.Module, pj.SlotWafers.Count);
            pj.SetState(EnumProcessJobState.Processing);
            return true;
        }

        /// <summary>
        /// The state is set to WaitToStart before the process jobs are activated. Only process jobs
        /// still in Created are activated, and names with no matching job are logged and skipped.
        /// Always returns true.
        /// </summary>
        private bool ActiveControlJob(ControlJobInfo cj)
        {
            cj.JetState = EnumJetCtrlJobState.WaitToStart;
            // start process job
            foreach (string pjName in cj.ProcessJobNameList)
            {
                ProcessJobInfo pj = _lstProcessJobs.Find(x => x.Name == pjName);
                if (pj == null)
                {
                    LOG.Write(eEvent.ERR_DISPATCHER, ModuleName.System, $"Not find pj named {pjName} in {cj.Name}");
                    continue;
                }
                if (pj.State != EnumProcessJobState.Created)
                {
                    continue;
                }

                ActiveProcessJob(pj);
            }
            return true;
        }

        // return -> do not remove find from _lstControlJobs, remove only on correpondent event occur
        private bool RunControlJob(ControlJobInfo cj)
        {
            // Rotates the polling queue. When cj is at the head, no wafer still in a slot has
            // NextSequenceStep 0, and its wafers are all processed or processing or all its
            // process jobs are complete, cj moves to the tail. For example, [A, B] becomes [B, A]
            // once A's last wafer has left the cassette and is processing.
            if (_qePollingJobs.Contains(cj) && _qePollingJobs.First() == cj)
            {
                if (!cj.LotWafers.Exists(wafer => (!wafer.IsEmpty) && wafer.NextSequenceStep == 0))
                {
                    if (IsAllJobWaferProcessedOrProcessing(cj) || IsAllProcessJobComplete(cj))
                    {
                        _qePollingJobs.Dequeue();
                        _qePollingJobs.Enqueue(cj);
                    }
                }
            }

            // The switch is evaluated once per call. A Queue job therefore reaches ProcessCMP no
            // earlier than a later call, after all its process jobs complete.
            switch (cj.JetState)
            {
                case EnumJetCtrlJobState.Queue:
                    // start all pj
                    ActiveControlJob(cj);
                    break;
                case EnumJetCtrlJobState.WaitToStart:
                    if (IsAllProcessJobComplete(cj))
                    {
                        cj.JetState = EnumJetCtrlJobState.ProcessCMP;
                    }
                    break;
                default:
                    break;
            }

            // Counts Processed wafers sitting in the process job slots for the running total.
            // Nothing is counted once this load port's cycle count has reached CycleNumber.
            ModuleName lp = ModuleHelper.Converter(cj.Module);
            int processedWaferCount = 0;
            foreach (var pjName in cj.ProcessJobNameList)
            {
                ProcessJobInfo pj = _lstProcessJobs.Find(x => x.Name == pjName);
                if (pj == null)
                {
                    LOG.Write(eEvent.ERR_DISPATCHER, ModuleName.System, $"Not find pj named {pjName} in {cj.Name}");
                    continue;
                }
                if (_lpCycleCount[lp] >= cj.CycleNumber)
                {
                    continue;
                }
                foreach (var wd in pj.SlotWafers)
                {
                    var wafer = WaferManager.Instance.GetWafer(wd.Item1, wd.Item2);
                    if (!wafer.IsEmpty && wafer.ProcessState == EnumWaferProcessStatus.Processed)
                    {
                        ++processedWaferCount;
                    }
                }
            }

            int totalProcessWaferCout = 0;
            // End of a lot: FA and DB are notified, the load port cycle count goes up, and
            // throughput is set as cycles × lot size / hours since StartTime. For example, 2
            // cycles of 25 wafers over 5 hours gives 10.
            if (cj.JetState == EnumJetCtrlJobState.ProcessCMP)
            {
                cj.EndTime = DateTime.Now;
                _faCallback.JobFinished(cj, GetFirstProcessJob(cj));
                _dbCallback.LotFinished(cj);
                // This check runs before the increment below. So the load port is told the job is
                // complete when the count after that increment reaches CycleNumber.
                if (_lpCycleCount[lp] + 1 >= cj.CycleNumber)
                {
                    (Singleton<TransferModule>.Instance.GetScheduler(lp) as SchedulerLoadPort).NoteJobComplete();
                }

                ++_lpCycleCount[lp];
                totalProcessWaferCout = _lpCycleCount[lp] * cj.LotWafers.Count;
                _lpThroughput[lp] = (float)(totalProcessWaferCout / (DateTime.Now - cj.StartTime).TotalHours);
                LOG.Write(eEvent.LP_MSG, lp, $"Cycle Count: {_lpCycleCount[lp]}, Total Processed Wafer: {totalProcessWaferCout}, Throughput: {_lpThroughput[lp]}");

                // Another cycle remains, so the same control job is requeued with a fresh
                // LotInnerId and its process jobs are reset. Clean marks are stored under the old
                // process job InnerId, so they are removed before InnerId is replaced. The wafers
                // return to WaitToProcess with no process job.
                if (_lpCycleCount[lp] < cj.CycleNumber)
                {
                    cj.SetState(EnumControlJobState.Executing);
                    cj.JetState = EnumJetCtrlJobState.Queue;
                    cj.LotInnerId = System.Guid.NewGuid();
                    _dbCallback.LotCreated(cj);
                    foreach (ProcessJobInfo pj in _lstProcessJobs)
                    {
                        if (pj.ControlJobName == cj.Name)
                        {
                            foreach (var item in _preLotCleanMarks)
                            {
                                if (item.Value.Contains(pj.InnerId))
                                {
                                    item.Value.Remove(pj.InnerId);
                                }
                            }
                            foreach (var item in _postLotCleanMarks)
                            {
                                if (item.Value.Contains(pj.InnerId))
                                {
                                    item.Value.Remove(pj.InnerId);
                                }
                            }
                            pj.SetState(EnumProcessJobState.Created);
                            pj.InnerId = System.Guid.NewGuid();
                            foreach (var wd in pj.SlotWafers)
                            {
                                var wafer = WaferManager.Instance.GetWafer(wd.Item1, wd.Item2);
                                wafer.ProcessJob = null;
                                wafer.NextSequenceStep = 0;
                                wafer.ProcessState = EnumWaferProcessStatus.WaitToProcess;
                            }
                        }
                    }
                    // Drops every wafer task whose current module is this load port.
                    _lstWaferTasks.RemoveAll(wt => wt.currentMod == lp);
                }
                else
                {
                    // Last cycle done: the job becomes Complete and is taken out of the polling
                    // queue, leaving the other jobs in their order.
                    cj.SetState(EnumControlJobState.Complete);
                    if (_qePollingJobs.Contains(cj))
                    {
                        Queue<ControlJobInfo> newQueue = new Queue<ControlJobInfo>();
                        foreach (var item in _qePollingJobs)
                        {
                            if (item != cj)
                            {
                                newQueue.Enqueue(item);
                            }
                        }
                        // The rebuilt queue is kept only when more than one job is left; with one
                        // or none left, the queue is emptied.
                        if (newQueue.Count > 1)
                        {
                            _qePollingJobs = newQueue;
                        }
                        else
                        {
                            _qePollingJobs.Clear();
                        }
                    }
                }
            }
            else
            {
                // While the lot runs, the total is completed cycles × lot size plus wafers already
                // processed in this lot. For example, 1 cycle of 25 plus 7 processed gives 32.
                totalProcessWaferCout = _lpCycleCount[lp] * cj.LotWafers.Count + processedWaferCount;
            }

            // Only a change in the total updates _lpCycleWafer and recomputes throughput. The
            // recomputed value may replace the one just written in the ProcessCMP branch.
            if (totalProcessWaferCout != _lpCycleWafer[lp])
            {
                _lpCycleWafer[lp] = totalProcessWaferCout;
                RefreshThroughput();
            }
            return cj.State == EnumControlJobState.Complete;
        }

        /// <summary>
        /// For each Executing control job whose load port has finished at least one cycle,
        /// throughput is _lpCycleWafer less 2, divided by the elapsed hours of that load port's
        /// _lpCycleWatch.
        /// </summary>
        private void RefreshThroughput()
        {
            foreach (var cj in _lstControlJobs)
            {
                if (cj.State == EnumControlJobState.Executing)
                {
                    var lp = ModuleHelper.Converter(cj.Module);
                    if (_lpCycleCount[lp] > 0)
                    {
                        _lpThroughput[lp] = (float)((_lpCycleWafer[lp] - 2) / _lpCycleWatch[lp].Elapsed.TotalHours);
                    }
                }
            }
        }

        /// <summary>
        /// True if all process jobs' wafers had process complete or are processing
        /// </summary>
        private bool IsAllJobWaferProcessedOrProcessing(ControlJobInfo cj)
        {
            // Scans the wafers of every module that has a task, skipping load ports other than
            // this job's. It returns false at the first wafer bound to this control job with a
            // sequence that is neither Processed nor Processing. Wafers with no process job are
            // ignored.
            var modules= _dictModuleTask.Keys.ToList();
            int cjLoadPort = (int)ModuleHelper.Converter(cj.Module);
            foreach (var item in modules)
            {
                if (!ModuleHelper.IsLoadPort(item) || (int)item == cjLoadPort)
                {
                    var wafers = WaferManager.Instance.GetWafers(item);
                    foreach (var wafer in wafers)
                    {
                        if (!wafer.IsEmpty && wafer.ProcessJob != null && wafer.ProcessJob.Sequence != null
                            && wafer.ProcessJob.ControlJobName == cj.Name &&
                            wafer.ProcessState != EnumWaferProcessStatus.Processed &&
                            wafer.ProcessState != EnumWaferProcessStatus.Processing)
                        {
                            return false;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Matches process jobs by ControlJobName. It is true when none is left incomplete,
        /// including when the control job has no process jobs in the list.
        /// </summary>
        private bool IsAllProcessJobComplete(ControlJobInfo cj)
        {
            foreach (ProcessJobInfo pj in _lstProcessJobs)
            {
                if (pj.ControlJobName == cj.Name)
                {
                    if (pj.State != EnumProcessJobState.Complete)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Only the first control job found for the load port is checked.
        /// </summary>
        private bool IsCtrlJobExecuting(ModuleName lp)
        {
            var controlJob = _lstControlJobs.Find(cj => ModuleHelper.Converter(cj.Module) == lp);
            if (controlJob != null && controlJob.State== EnumControlJobState.Executing)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Queue and ProcessCMP are not counted as running, so jobs in those states are handled as
        /// queued or finishing.
        /// </summary>
        private bool IsCtrlJobRuning(ControlJobInfo cj)
        {
            return cj.JetState == EnumJetCtrlJobState.JobSeleted || cj.JetState == EnumJetCtrlJobState.WaitToStart || cj.JetState == EnumJetCtrlJobState.Process;
        }

        /// <summary>
        /// A pre-job clean is needed when the recipe name is not blank; the post-job check below
        /// works the same way.
        /// </summary>
        private bool IsCtrlJobNeedPreClean(ControlJobInfo cj)
        {
            return !string.IsNullOrWhiteSpace(cj.PreJobClean);
        }

        private bool IsCtrlJobNeedPostClean(ControlJobInfo cj)
        {
            return !string.IsNullOrWhiteSpace(cj.PostJobClean);
        }

        /// <summary>
        /// Returns the PMs from the sequences of all this control job's process jobs, without
        /// duplicates. It serves the pre-clean and post-clean checks and the PM overlap test.
        /// </summary>
        private List<ModuleName> GetWaitPreCleanPMsByCtrlJob(ControlJobInfo cj)
        {
            List<ModuleName> pms = new List<ModuleName>();
            foreach (ProcessJobInfo pj in _lstProcessJobs)
            {
                if (pj.ControlJobName == cj.Name)
                {
                    foreach (ModuleName pm in pj.Sequence.PMs)
                    {
                        if (!pms.Contains(pm))
                        {
                            pms.Add(pm);
                        }
                    }
                }
            }
            return pms;
        }

        /// <summary>
        /// An offline PM counts as done. The entry must be a PMTask, because the as cast yields
        /// null for any other type.
        /// </summary>
        private bool IsPreJobCleanDone(ControlJobInfo cj)
        {
            foreach(ModuleName pm in GetWaitPreCleanPMsByCtrlJob(cj))
            {
                var task = _dictModuleTask[pm] as PMTask;
                if (task.Scheduler.IsOnline && !task.IsPreJobCleanDone())
                {
                    return false;
                }
            }
            
            return true;
        }

        private bool IsPostJobCleanDone(ControlJobInfo cj)
        {
            foreach (ModuleName pm in GetWaitPreCleanPMsByCtrlJob(cj))
            {
                var task = _dictModuleTask[pm] as PMTask;
                if (task.Scheduler.IsOnline && !task.IsPostJobCleanDone())
                {
                    return false;
                }
            }

            return true;
        }

        #region Event Handler

        /// <summary>
        /// Forwards the arrival to the destination module's task. When the destination is a load
        /// port, the end of that wafer is reported for the load port's current control job. The
        /// cycle stopwatch keyed by the wafer's source module is started at the first such arrival.
        /// </summary>
        private void WaferArrived(WaferTask wafer, MoveItem item)
        {
            _dictModuleTask[item.DestinationModule].WaferArrived(wafer, item.DestinationSlot);
            if (ModuleHelper.IsLoadPort(item.DestinationModule))
            {
                ControlJobInfo cj = GetLoadPortCurrentControlJob(item.DestinationModule);
                if (cj != null)
                {
                    _faCallback.JobWaferEnd(cj, item.DestinationSlot);
                }
            }
            if (ModuleHelper.IsLoadPort(item.DestinationModule) && !(_lpCycleWatch[wafer.sourceMod].IsRunning))
            {
                _lpCycleWatch[wafer.sourceMod].Start();
            }
        }

        /// <summary>
        /// Forwards the departure to the source module's task. Leaving a PM stamps that PM's last
        /// wafer end time, and leaving a load port reports the wafer start for that load port's
        /// current control job.
        /// </summary>
        private void WaferLeaved(WaferTask wafer, MoveItem item)
        {
            _dictModuleTask[item.SourceModule].WaferLeaved(wafer, item.SourceSlot);
            if (ModuleHelper.IsPm(item.SourceModule))
            {
                _pmLastWaferEndTime[item.SourceModule] = DateTime.Now;
            }
            if (ModuleHelper.IsLoadPort(item.SourceModule))
            {
                ControlJobInfo cj = GetLoadPortCurrentControlJob(item.SourceModule);
                if (cj != null)
                {
                    _faCallback.JobWaferStart(cj, item.SourceSlot);
                }
            }
        }

        #endregion
    }
}
