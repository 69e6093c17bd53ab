/*
 * Runs the job bookkeeping for the automatic cycle. Waiting control jobs are picked oldest-first.
 * A picked job may first wait in a pre-clean state until the shared _waitPreCleanPMs list is
 * empty; then its waiting process jobs are activated by binding each slot wafer to them. Periodic
 * passes, skipped while either robot is running, do the rest. They complete process jobs once
 * their wafers need no vacuum PM, move control jobs through post-clean and done-confirm, and
 * update per-load-port cycle counts and throughput. They also remove finished jobs once the port's
 * cassette state is no longer Normal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using System.Runtime.InteropServices;
using Torrozo.Core.Common;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.RT.Device.Unit;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Event;
using Torrozo.Core.Util;
using Venus_Core;
using Torrozo.Sorter.Common;
using Venus_RT;
using Venus_RT.Modules;
using Venus_RT.Modules.Schedulers;
using Venus_RT.Scheduler;
using MECF.Framework.Common.SubstrateTrackings;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.Schedulers;

using MECF.Framework.Common.Jobs;
using MECF.Framework.Common.DBCore;
using System.ServiceModel;

using Newtonsoft.Json;
using MECF.Framework.Common.Routine;

namespace Venus_RT.Modules
{
    partial class AutoCycle : ICycle
    {
        /// <summary>
        /// Binds every slot wafer to this process job and restarts its sequence at step 0. It
        /// records the job start against the carrier of the owning control job and returns true
        /// unconditionally. The control job named by ControlJobName and a carrier at its Module
        /// must both exist, because their fields are read without a null check.
        /// </summary>
        private bool ActiveProcessJob(ProcessJobInfo pj)
        {
            foreach (var slotWfIn in pj.SlotWafers)
            {
                // Each SlotWafers entry is a (module, slot) pair looked up in WaferManager; the
                // wafer found there is the one attached to the job.
                WaferInfo wfTmp = WaferManager.Instance.GetWafer(slotWfIn.Item1, slotWfIn.Item2);
                wfTmp.ProcessJob = pj;
                // Resetting to 0 makes IsWaferNeedGotoModule scan this wafer's whole sequence from
                // the first step.
                wfTmp.NextSequenceStep = 0;
                WaferDataRecorder.SetPjInfo(wfTmp.InnerId.ToString(), pj.InnerId.ToString());
            }
            ControlJobInfo cj = _lstControlJobs.Find(x => x.Name == pj.ControlJobName);
            CarrierInfo ci = CarrierManager.Instance.GetCarrier(cj.Module);
            // The control job's Module is passed for both module arguments, along with the wafer
            // count of the job.
            JobDataRecorder.StartPJ(pj.InnerId.ToString(), ci.InnerId.ToString(), cj.InnerId.ToString(), pj.Name, cj.Module, cj.Module, pj.SlotWafers.Count);
            pj.SetState(EnumProcessJobState.PROCESSING);
            return true;
        }
        /// <summary>
        /// Starts at most one waiting control job per call and allows two control jobs to overlap
        /// only while the earlier one is ending. A second block then releases a job held in
        /// pre-clean once the pre-clean PM list is empty. Both paths activate only process jobs
        /// still in WAIT_PROCESS.
        /// </summary>
        private void DispatchCtrlJobs()
        {
            List<ControlJobInfo> lstWaitSelected = _lstControlJobs.FindAll(job => job.JetState == EnumJetCtrlJobState.WAIT_SELECTED);

            if (lstWaitSelected.Count > 0)
            {
                // Running means WaitPreCleaning, PROCESSING or WaitPostCleaning; WAIT_SELECTED and
                // WaitDoneConfirm jobs do not count.
                List<ControlJobInfo> lstRuningCj = _lstControlJobs.FindAll(job => IsCtrlJobRuning(job));
                // not more than 2 control job to border
                if (lstRuningCj.Count >= 2) return;

                // With one running job, a new one may start only if that job is ending. For
                // example, a job in WaitPostCleaning lets the next job start, while a PROCESSING
                // job that still has unprocessed wafers holds it back.
                if (lstRuningCj.Count == 0 || IsCtrlJobEndingState(lstRuningCj.First()))
                {
                    // OrderBy is a stable sort, so jobs with equal StartTime keep their list order
                    // and the earlier entry wins.
                    ControlJobInfo ctrlJobTmp = lstWaitSelected.OrderBy(job => job.StartTime).First();
                    if (IsCtrlJobNeedPreClean(ctrlJobTmp))
                    {
                        ctrlJobTmp.JetState = EnumJetCtrlJobState.WaitPreCleaning;
                        
                        // The list holds the PMs of a single control job, so any PMs left from a
                        // previous job are discarded here.
                        _waitPreCleanPMs.Clear();
                        foreach (ModuleName module in GetWaitPreCleanPMsByCtrlJob(ctrlJobTmp))
                        {
                            _waitPreCleanPMs.Add(module);
                        }
                        
                    }
                    else
                    { 
                        // active process job
                        ctrlJobTmp.JetState = EnumJetCtrlJobState.PROCESSING;
                        // Process job names that cannot be found are logged and skipped. Jobs in
                        // any state other than WAIT_PROCESS are left unchanged.
                        foreach (string pjName in ctrlJobTmp.ProcessJobNameList)
                        {
                            ProcessJobInfo pj = _lstProcessJobs.Find(x => x.Name == pjName);
                            if (pj == null)
                            {
                                LOG.Write(eEvent.DEBUG_AUTO_CYCLE_CONSOLE_OUTPUT, ModuleName.System, $"Not find pj named {pjName} in {ctrlJobTmp.Name}");
                                continue;
                            }
                            if (pj.State == EnumProcessJobState.WAIT_PROCESS)
                            {
                                ActiveProcessJob(pj);
                            }
                        }
                    }
                }
            }

            // Find returns the first WaitPreCleaning job in list order. This can be the job just
            // moved into that state above.
            ControlJobInfo curCtrlJob = _lstControlJobs.Find(job => job.JetState == EnumJetCtrlJobState.WaitPreCleaning);
            // If that job's process jobs list no PMs, the list is already empty and the job is
            // released in this same call.
            if (curCtrlJob != null && _waitPreCleanPMs.Count == 0)
            {
                curCtrlJob.JetState = EnumJetCtrlJobState.PROCESSING;
                // active process job
                foreach (string pjName in curCtrlJob.ProcessJobNameList)
                {
                    ProcessJobInfo pj = _lstProcessJobs.Find(x => x.Name == pjName);
                    if (pj == null)
                    {
                        LOG.Write(eEvent.DEBUG_AUTO_CYCLE_CONSOLE_OUTPUT, ModuleName.System, $"Not find pj named {pjName} in {curCtrlJob.Name}");
                        continue;
                    }
                    if (pj.State == EnumProcessJobState.WAIT_PROCESS)
                    {
                        ActiveProcessJob(pj);
                    }
                }
            }
        }

        /// <summary>
        /// Looks at the remaining steps only, from NextSequenceStep to the end. For example, with
        /// three steps where only step 1 lists the module, the result is true at NextSequenceStep 0
        /// or 1 and false at 2. It is false for empty wafers, wafers with no job or sequence, and
        /// wafers past their last step.
        /// </summary>
        private static bool IsWaferNeedGotoModule(WaferInfo wafer, ModuleName module)
        {
            if (wafer.IsEmpty) return false;
            if (wafer.ProcessJob == null || wafer.ProcessJob.Sequence == null) return false;
            if (wafer.NextSequenceStep >= wafer.ProcessJob.Sequence.Steps.Count) return false;

            for (int i = wafer.NextSequenceStep; i < wafer.ProcessJob.Sequence.Steps.Count; i++)
            {
                if (wafer.ProcessJob.Sequence.Steps[i].StepModules.Contains(module))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Matches the wafer to a control job by comparing each job's Module, converted to a
        /// ModuleName and cast to int, with the wafer's OriginStation; the first match is used. The
        /// result is true only when that job's State is Processing.
        /// </summary>
        private bool IsWaferCtrlJobRuning(ModuleName mod, int slot)
        {
            WaferInfo wafer = WaferManager.Instance.GetWafer(mod, slot);
            if (wafer.IsEmpty || wafer.ProcessJob == null || wafer.ProcessJob.Sequence == null) return false;
            ControlJobInfo cj = _lstControlJobs.Find(item => (int)ModuleHelper.Converter(item.Module) == wafer.OriginStation);
            return cj != null && cj.State == EnumControlJobState.Processing;
        }

        /// <summary>
        /// Scans every wafer without returning early. The result is false if any listed (module,
        /// slot) is empty, or, when checkAllProcessed is true, if any wafer still needs one of the
        /// PMs among the _vacModules keys. With checkAllProcessed false, only the empty-slot test
        /// affects the result.
        /// </summary>
        private bool CheckAllWaferReturned(ProcessJobInfo pj, bool checkAllProcessed)
        {
            bool ret = true;
            for (int i = 0; i < pj.SlotWafers.Count; i++)
            {
                WaferInfo wf = WaferManager.Instance.GetWafer(pj.SlotWafers[i].Item1, pj.SlotWafers[i].Item2);
                if (wf.IsEmpty)
                {
                    ret = false;
                    continue;
                }
                foreach (var kp in _vacModules)
                {
                    if (kp.Key.IsPm())
                    {
                        if (checkAllProcessed && IsWaferNeedGotoModule(wf, kp.Key))
                        {
                            ret = false;
                        }
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// The robot check means no process job changes state while a transfer is in progress and
        /// wafer positions are between slots.
        /// </summary>
        private void UpdateProcessJobStatus()
        {
            // all wafer in PJ processed?
            if (_efemRobot.RobotStatus == RState.Running || _tmRobot.RobotStatus == RState.Running) return;
            foreach (ProcessJobInfo pj in _lstProcessJobs)
            {
                if (pj.State == EnumProcessJobState.PROCESSING)
                {
                    // A PROCESSING job completes only when its wafers are in place and none still
                    // needs a PM. A STOPPING job below needs only its wafers in place. Both record
                    // the end with zero values.
                    if (CheckAllWaferReturned(pj, true))
                    {
                        pj.SetState(EnumProcessJobState.PROCESS_COMPLETED);
                        JobDataRecorder.EndPJ(pj.InnerId.ToString(), 0, 0);
                    }
                }
                else if (pj.State == EnumProcessJobState.STOPPING)
                {
                    if (CheckAllWaferReturned(pj, false))
                    {
                        pj.SetState(EnumProcessJobState.PROCESS_COMPLETED);
                        JobDataRecorder.EndPJ(pj.InnerId.ToString(), 0, 0);
                    }
                }
            }
        }

        /// <summary>
        /// Per-job counterpart of DispatchCtrlJobs, plus the rest of the control-job work. For each
        /// job it starts, releases, post-cleans or completes it, and updates per-port cycle wafer
        /// counts. Afterwards it advances or restarts the whole cycle in cycle mode and removes
        /// confirmed jobs along with their process jobs.
        /// </summary>
        private void UpdateControlJobStatus()
        {
            if (_lstControlJobs.Count == 0) return;

            // Like process jobs, control jobs are not advanced while either robot is moving.
            if (_efemRobot.RobotStatus == RState.Running || _tmRobot.RobotStatus == RState.Running) return;

            // Stays true only if every control job in the list is Complete at the end of the loop.
            // The cycle restart below depends on it.
            bool ctrlJobAllComplete = true;
            // Jobs are collected here and removed after the loop, because removing from
            // _lstControlJobs inside its own foreach would throw InvalidOperationException.
            List<ControlJobInfo> neetToRemove = new List<ControlJobInfo>();
            foreach (ControlJobInfo cj in _lstControlJobs)
            {
                if (cj.JetState == EnumJetCtrlJobState.WAIT_SELECTED)
                {
                    // Recomputed for each waiting job, so a job started earlier in this loop
                    // counts as running for later ones.
                    List<ControlJobInfo> lstCurRun = _lstControlJobs.FindAll(job => IsCtrlJobRuning(job));
                    if (lstCurRun.Count == 0 || (lstCurRun.Count == 1 && IsCtrlJobEndingState(lstCurRun.First())))
                    {
                        // Only the waiting job with the earliest StartTime may start. Any other
                        // waiting job reaching this point is left WAIT_SELECTED for a later pass.
                        ControlJobInfo ctrlJobTmp = _lstControlJobs.FindAll(job => job.JetState == EnumJetCtrlJobState.WAIT_SELECTED)
                            .OrderBy(job => job.StartTime)
                            .First();
                        if (ctrlJobTmp.InnerId == cj.InnerId)
                        {
                            if (IsCtrlJobNeedPreClean(cj))
                            {
                                cj.JetState = EnumJetCtrlJobState.WaitPreCleaning;

                                _waitPreCleanPMs.Clear();
                                foreach (ModuleName module in GetWaitPreCleanPMsByCtrlJob(cj))
                                {
                                    _waitPreCleanPMs.Add(module);
                                }
                            }
                            else
                            {
                                cj.JetState = EnumJetCtrlJobState.PROCESSING;
                                foreach (string pjName in cj.ProcessJobNameList)
                                {
                                    ProcessJobInfo pj = _lstProcessJobs.Find(x => x.Name == pjName);
                                    if (pj == null)
                                    {
                                        LOG.Write(eEvent.DEBUG_AUTO_CYCLE_CONSOLE_OUTPUT, ModuleName.System, $"Not find pj named {pjName} in {cj.Name}");
                                        continue;
                                    }
                                    if (pj.State == EnumProcessJobState.WAIT_PROCESS)
                                    {
                                        ActiveProcessJob(pj);
                                    }
                                }
                            }
                        }
                    }
                }
                else if (IsCtrlJobRuning(cj))
                {
                    // A job held in pre-clean moves to PROCESSING once _waitPreCleanPMs is empty,
                    // and its waiting process jobs are activated.
                    if (cj.JetState == EnumJetCtrlJobState.WaitPreCleaning)
                    {
                        if (_waitPreCleanPMs.Count == 0)
                        {
                            cj.JetState = EnumJetCtrlJobState.PROCESSING;
                            // active process job
                            foreach (string pjName in cj.ProcessJobNameList)
                            {
                                ProcessJobInfo pj = _lstProcessJobs.Find(x => x.Name == pjName);
                                if (pj == null)
                                {
                                    LOG.Write(eEvent.DEBUG_AUTO_CYCLE_CONSOLE_OUTPUT, ModuleName.System, $"Not find pj named {pjName} in {cj.Name}");
                                    continue;
                                }
                                if (pj.State == EnumProcessJobState.WAIT_PROCESS)
                                {
                                    ActiveProcessJob(pj);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Post-clean begins once every wafer of the job, in any scanned module, is
                        // Processed or Processing. The post-clean list is filled from the distinct
                        // PMs of the job's process jobs.
                        if (cj.JetState == EnumJetCtrlJobState.PROCESSING
                            && IsCtrlJobNeedPostClean(cj) && IsAllJobWaferProcessedOrProcessing(cj))
                        {
                            cj.JetState = EnumJetCtrlJobState.WaitPostCleaning;

                            _waitPostCleanPMs.Clear();
                            foreach (ModuleName module in GetWaitPreCleanPMsByCtrlJob(cj))
                            {
                                _waitPostCleanPMs.Add(module);
                            }

                        }

                        // Completion needs every process job of this control job to be
                        // PROCESS_COMPLETED. If post-clean is configured, the job must also be in
                        // WaitPostCleaning with an empty _waitPostCleanPMs list.
                        if (IsAllProcessJobComplete(cj))
                        {
                            if (!IsCtrlJobNeedPostClean(cj) || (cj.JetState == EnumJetCtrlJobState.WaitPostCleaning && _waitPostCleanPMs.Count == 0))
                            {
                                cj.JetState = EnumJetCtrlJobState.WaitDoneConfirm;
                                cj.SetState(EnumControlJobState.Complete);
                                cj.EndTime = DateTime.Now;

                                _faCallback.JobFinished(cj, GetFirstProcessJob(cj));
                                _dbCallback.LotFinished(cj);
                                // The load port scheduler is told only outside cycle mode or on
                                // the last cycle. For example, with a set point of 3, it is not
                                // told when _cycledCount is 1 (1+1 < 3) but is told when it is 2.
                                if (!_isCycleMode || _cycledCount + 1 >= _cycleSetPoint)
                                {
                                    (TransferModule.Instance.GetScheduler(ModuleHelper.Converter(cj.Module)) as SchedulerLoadPort)
                                        .NoteJobComplete();
                                }                            

                                // Counts completed runs per load port. The converted port must
                                // already be a key in _lpCycleCount, since ++ through the indexer
                                // throws KeyNotFoundException on a missing key.
                                _lpCycleCount[ModuleHelper.Converter(cj.Module)]++;
                            }

                        }
                    }

                    // In cycle mode, while cycles remain, wcount sums the wafers of this job's
                    // process jobs that are present and Processed; otherwise it stays 0.
                    int wcount = 0;
                    // 处理正常情况下判断wafer状态
                    foreach (string pjName in cj.ProcessJobNameList)
                    {
                        ProcessJobInfo pj = _lstProcessJobs.Find(x => x.Name == pjName);
                        if (pj == null)
                        {
                            LOG.Write(eEvent.DEBUG_AUTO_CYCLE_CONSOLE_OUTPUT, ModuleName.System, $"Not find pj named {pjName} in {cj.Name}");
                            continue;
                        }
                        if (_isCycleMode)
                        {
                            if (_cycledCount < (_isCycleMode ? _cycleSetPoint : 0))
                            {
                                foreach (Tuple<ModuleName, int> item in pj.SlotWafers)
                                {
                                    WaferInfo wf = WaferManager.Instance.GetWafer(item.Item1, item.Item2);
                                    if (!wf.IsEmpty && wf.ProcessState == EnumWaferProcessStatus.Processed)
                                    {
                                        wcount++;
                                    }
                                }
                            }
                        }
                    }

                    // Port wafer total = completed runs × lot size + processed wafers of the
                    // current run. Once the job is in WaitDoneConfirm with all lot wafers counted,
                    // the current run is already inside _lpCycleCount and adds 0. For example,
                    // with 25 wafers, 2 runs done and 10 processed, the total is 60; after
                    // completion it is 3 × 25 = 75, not 100.
                    int curWafer = _lpCycleCount[ModuleHelper.Converter(cj.Module)] * cj.LotWafers.Count +
                            (cj.JetState == EnumJetCtrlJobState.WaitDoneConfirm && cj.LotWafers.Count==wcount ? 0 : wcount);

                    // When either test holds, the port's stored wafer total is set to curWafer;
                    // the sum below reads these totals.
                    if (_lpCycleCount[ModuleHelper.Converter(cj.Module)] != _cycledCount || curWafer != _lpCycleWafer[ModuleHelper.Converter(cj.Module)])
                    {
                        _lpCycleWafer[ModuleHelper.Converter(cj.Module)] = curWafer;
                    }
                }

                // The cassette state is read from the data key "<Module>.CassetteState" and cast.
                // A job is removed only when it is Complete, in WaitDoneConfirm, and that state is
                // not Normal.
                LoadportCassetteState portCasStatus = (LoadportCassetteState)DATA.Poll(cj.Module + ".CassetteState");
                if (cj.State == EnumControlJobState.Complete 
                    && portCasStatus != LoadportCassetteState.Normal 
                    && cj.JetState == EnumJetCtrlJobState.WaitDoneConfirm) 
                {
                    neetToRemove.Add(cj);
                }

                ctrlJobAllComplete = ctrlJobAllComplete && cj.State == EnumControlJobState.Complete;
            }

            // Throughput and cycle advancement run only in cycle mode while _cycledCount is below
            // _cycleSetPoint.
            if (_isCycleMode && _cycledCount < (_isCycleMode ? _cycleSetPoint : 0))
            {
                // Sums the per-port wafer totals across all load ports.
                int curWafer = _lpCycleWafer.Sum(item => item.Value);
                // Recalculates when the total changed, or when at least one port has finished a
                // run but throughput is still near zero.
                if (curWafer != _cycledWafer || (_lpCycleCount.Sum(item => item.Value) > 0 && _throughput < 0.01))
                {
                    _cycledWafer = curWafer;
                    if (_cycledCount > 0)
                    {
                        // Throughput is wafers per hour of _cycleWatch time; for example, 75
                        // wafers over 1.5 hours gives 50. It stays 0 until _cycledCount is above
                        // zero.
                        _throughput = (float)(_cycledWafer / _cycleWatch.Elapsed.TotalHours);
                    }
                    else
                    {
                        _throughput = 0;
                    }
                }
                // When every control job is Complete, the cycle counter advances. Either all jobs
                // are reset for another run, or the cycle ends at the set point.
                if (ctrlJobAllComplete)
                {
                    _cycledCount++;

                    if (_cycledCount < _cycleSetPoint)
                    {
                        foreach (var cj in _lstControlJobs)
                        {
                            // Each control job returns to Processing and WAIT_SELECTED, so the
                            // dispatch logic picks it up again. The new lot id is reported as a
                            // newly created lot.
                            cj.SetState(EnumControlJobState.Processing);
                            cj.JetState = EnumJetCtrlJobState.WAIT_SELECTED;
                            cj.LotInnerId = Guid.NewGuid();
                            _dbCallback.LotCreated(cj);
                        }

                        foreach (var pj in _lstProcessJobs)
                        {
                            // A new InnerId keeps the next run's records apart from this run.
                            // Wafers are detached and set Idle, so ActiveProcessJob binds them
                            // again and the Processed count restarts from zero.
                            pj.SetState(EnumProcessJobState.WAIT_PROCESS);
                            pj.InnerId = Guid.NewGuid();
                            foreach (var wfIn in pj.SlotWafers)
                            {
                                WaferInfo wf = WaferManager.Instance.GetWafer(wfIn.Item1, wfIn.Item2);
                                wf.ProcessJob = null;
                                wf.NextSequenceStep = 0;
                                wf.ProcessState = EnumWaferProcessStatus.Idle;
                            }
                        }
                    }
                    else
                    {
                        _cycleState = RState.End;
                    }
                }
            }

            // For each confirmed job, its process jobs, matched by ControlJobName, are removed
            // first, then the control job itself.
            foreach(ControlJobInfo cj in neetToRemove)
            {
                //check remove process job AND remove
                List<ProcessJobInfo> lstRemovePJ = new System.Collections.Generic.List<ProcessJobInfo>(); 
                foreach (ProcessJobInfo pj in _lstProcessJobs)
                {
                    if(pj.ControlJobName == cj.Name)
                    {
                        lstRemovePJ.Add(pj);
                    }
                }

                foreach(ProcessJobInfo pj in lstRemovePJ)
                {
                    _lstProcessJobs.Remove(pj);
                }

                _lstControlJobs.Remove(cj);
            }
        }

        /// <summary>
        /// Gathers the distinct LLInOutPath values of PROCESSING process jobs under Processing
        /// control jobs. _LLInOutPath is set only when exactly one distinct path is found. With
        /// none or several, the previous value is kept.
        /// </summary>
        private void UpdateLLInOutPathProperty()
        {
            if (_lstControlJobs.Count == 0)
            {
                return;
            }

            List<SequenceLLInOutPath> lstPath = new List<SequenceLLInOutPath>();
            foreach (ControlJobInfo cj in _lstControlJobs)
            {
                if (cj.State != EnumControlJobState.Processing)
                {
                    continue;
                }

                foreach (string pjName in cj.ProcessJobNameList)
                {
                    {
                        ProcessJobInfo pj = _lstProcessJobs.Find(x => x.Name == pjName);
                        if (pj == null)
                        {
                            continue;
                        }

                        if (pj.State != EnumProcessJobState.PROCESSING)
                        {
                            continue;
                        }

                        // Duplicates are detected with ==, so equal paths are counted once.
                        if (lstPath.Exists(item => item == pj.Sequence.LLInOutPath))
                        {
                            continue;
                        }

                        lstPath.Add(pj.Sequence.LLInOutPath);
                    }
                }
            }

            if (lstPath.Count == 1)
            {
                _LLInOutPath = lstPath[0];
            }
        }

        /// <summary>
        /// Checks the vacuum and ATM modules plus Aligner1 and EFEM. Load ports other than the
        /// job's own port are skipped. The result is false as soon as a wafer whose process job
        /// belongs to this control job is neither Processed nor Processing. Wafers with no job or
        /// sequence are ignored.
        /// </summary>
        private bool IsAllJobWaferProcessedOrProcessing(ControlJobInfo cj)
        {
            // Union drops modules that appear in both dictionaries, so each module is scanned
            // once.
            List<ModuleName> lstModules = _vacModules.Keys.ToList().Union(_atmModules.Keys.ToList()).ToList();
            lstModules.Add(ModuleName.Aligner1);
            lstModules.Add(ModuleName.EFEM);
            // Port identity is compared as the integer value of ModuleName against each scanned
            // module.
            int curPortInt = (int)cj.Module.Converter();
            foreach (ModuleName mod in lstModules)
            {
                if (!mod.IsLoadPort() || (int)mod == curPortInt)
                {
                    List<WaferInfo> lst = WaferManager.Instance.GetWafers(mod);
                    foreach (WaferInfo wf in lst)
                    {
                        if (wf.IsEmpty) continue;
                        if (wf.ProcessJob == null || wf.ProcessJob.Sequence == null) continue;
                        if (wf.ProcessJob.ControlJobName != cj.Name) continue;
                        if (wf.ProcessState != EnumWaferProcessStatus.Processed && wf.ProcessState != EnumWaferProcessStatus.Processing)
                        {
                            return false;
                        }
                    }
                }

            }
            return true;
        }
        /// <summary>
        /// Returns true when the control job has no process jobs in the list at all.
        /// </summary>
        private bool IsAllProcessJobComplete(ControlJobInfo cj)
        {
            foreach (ProcessJobInfo pj in _lstProcessJobs)
            {
                if (pj.ControlJobName == cj.Name && pj.State != EnumProcessJobState.PROCESS_COMPLETED)
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// WAIT_SELECTED and WaitDoneConfirm jobs are not running, so neither blocks the start of
        /// another control job.
        /// </summary>
        private bool IsCtrlJobRuning(ControlJobInfo cj)
        {
            //ControlJob已经开始传片，且未全部结束的Job都是激活的状态,包括wait post clean
            return cj.JetState == EnumJetCtrlJobState.WaitPreCleaning
                   || cj.JetState == EnumJetCtrlJobState.PROCESSING
                   || cj.JetState == EnumJetCtrlJobState.WaitPostCleaning;
        }
        /// <summary>
        /// DispatchCtrlJobs and UpdateControlJobStatus use this state to let the next waiting
        /// control job start while this one finishes.
        /// </summary>
        private bool IsCtrlJobEndingState(ControlJobInfo cj)
        {
            //ControlJob if 所有的Job都不用pre/post clean，仅最后一个Job在wafer加工完以后，此Job为结束状态
            //wait post clean已超过最后一Job accept product，认为此job已经为ending状态
            return cj.JetState == EnumJetCtrlJobState.WaitPostCleaning 
                || (cj.JetState == EnumJetCtrlJobState.PROCESSING
                    && IsAllJobWaferProcessedOrProcessing(cj)
                    && !IsCtrlJobNeedPostClean(cj));
        }

        /// <summary>
        /// A pre-clean is needed when PreJobClean is non-blank after trimming; a value of only
        /// whitespace counts as none.
        /// </summary>
        private bool IsCtrlJobNeedPreClean(ControlJobInfo cj)
        {
            return cj.PreJobClean.Trim().Length > 0;
        }

        /// <summary>
        /// Same rule as for pre-clean, applied to PostJobClean.
        /// </summary>
        private bool IsCtrlJobNeedPostClean(ControlJobInfo cj)
        {
            return cj.PostJobClean.Trim().Length > 0;
        }

        /// <summary>
        /// Reads the wafer in slot 0 of the PM. It returns true and the untrimmed WTWCleanRecipe of
        /// that wafer's sequence when the recipe is non-blank. Otherwise it returns false with an
        /// empty out value.
        /// </summary>
        private bool IsPMWaferNeedWTWClean(ModuleName pm, out string WTWCleanRecipe)
        {
            WTWCleanRecipe = string.Empty;
            WaferInfo wf = WaferManager.Instance.GetWafer(pm, 0);
            if (wf.IsEmpty || wf.ProcessJob == null || wf.ProcessJob.Sequence == null
                || wf.ProcessJob.Sequence.WTWCleanRecipe.Trim().Length == 0)
            {
                return false;
            }

            WTWCleanRecipe = wf.ProcessJob.Sequence.WTWCleanRecipe;
            return true;
        }

        /// <summary>
        /// Collects the PMs of every process job under this control job, without duplicates and in
        /// first-seen order. The result fills both the pre-clean and the post-clean wait lists.
        /// </summary>
        private List<ModuleName> GetWaitPreCleanPMsByCtrlJob(ControlJobInfo cj)
        {
            List<ModuleName> lstPMs = new List<ModuleName>();
            foreach (ProcessJobInfo pj in _lstProcessJobs)
            {
                if (pj.ControlJobName == cj.Name)
                {
                    foreach (ModuleName module in pj.Sequence.PMs)
                    {
                        if (!lstPMs.Contains(module))
                        {
                            lstPMs.Add(module);
                        }
                    }
                }
            }

            return lstPMs;
        }

        /// <summary>
        /// Returns the wafer object from WaferManager itself when the slot is empty or the wafer
        /// has no job or sequence. Otherwise it returns the result of SerializeHelper.DeepCopyJson
        /// on that wafer.
        /// </summary>
        private static WaferInfo GetCloneWafer(ModuleName mod, int slot)
        {
            WaferInfo wafer = WaferManager.Instance.GetWafer(mod, slot);
            if (wafer.IsEmpty || wafer.ProcessJob == null || wafer.ProcessJob.Sequence == null)
            {
                return wafer;
            }

            WaferInfo clone = SerializeHelper.DeepCopyJson(wafer);

            if (wafer.IsEmpty || wafer.ProcessJob == null || wafer.ProcessJob.Sequence == null)
            {
                return wafer;
            }

            return clone;
        }
    }
}
