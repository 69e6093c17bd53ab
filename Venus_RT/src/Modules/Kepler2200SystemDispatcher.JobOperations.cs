/*
 * Manages control jobs and process jobs for load-port carriers. CreateJob validates a
 * slot-sequence request, groups the carrier's wafers into process jobs, and only then registers
 * the control job in _lstControlJobs, _lstProcessJobs and _loadportControlJobDic. StartJob,
 * PauseJob, ResumeJob, StopJob and AbortJob move a registered job between states, edit the run
 * queue _qePollingJobs and set _cycleState for the cycle logic. CheckJobJustDone and
 * CheckAllJobDone report finished work and empty the per-load-port recipe lists. Clear resets the
 * scheduler state, and ReturnAllWafers is meant to be called repeatedly until it returns Idle.
 */
using Torrozo.Core.Common;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using Torrozo.Sorter.Common;
using MECF.Framework.Common.DBCore;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.Jobs;
using MECF.Framework.Common.SubstrateTrackings;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Venus_Core;
using Venus_RT.Devices;
using Venus_RT.Modules.Schedulers;

namespace Venus_RT.Modules
{
    partial class Kepler2200SystemDispatcher : ICycle
    {
        #region job operation
        /// <summary>
        /// job creation command from RT-BACK
        /// </summary>
        /// <param name="param">
        /// job creation command paramter 
        /// KeySlotSequenceSplit 
        /// KeyWaferId         
        /// KeyLotType         
        /// KeyModule          
        /// KeyJobId           
        /// KeyLotId           
        /// KeyPreCleanRecipeName
        /// KeyPostCleanRecipeName
        /// KeyCycleNumber     
        /// </param>
        /// <param name="reason">job creation faild, failed reason</param>
        /// <returns>true if job created successfully, otherwise false</returns>
        public bool CreateJob(Dictionary<string, object> param, out string reason)
        {
            // The out reason can be overwritten on the success path too, because
            // CheckSequencePmReady and CheckSequenceRecipeFileValid write into it below.
            reason = "";
            // SlotSequence is required: the dictionary indexer throws when the key is missing. Its
            // length sizes the default wafer-ID array and is checked against the configured slot
            // count further down.
            string[] slotSequence = (string[])param["SlotSequence"];
            string[] eapWaferIds = new string[slotSequence.Length];
            // When the host sends no WaferId, every slot gets an empty EAP wafer ID instead of
            // null.
            if (param.Keys.Contains("WaferId"))
                eapWaferIds = (string[])param["WaferId"];
            else //如果上位机没有传wafeID，自动创建一个
            {
                for (int i = 0; i < eapWaferIds.Length; i++)
                    eapWaferIds[i] = "";
            }

            string strLotType = "";
            if (param.Keys.Contains("LotType"))
                strLotType = (string)param["LotType"];

            string module = (string)param["Module"];

            string jobId = (string)param["JobId"];
            // An empty job ID falls back to a per-port name such as "CJ_Local_LP1", so a port can
            // hold only one locally named job at a time.
            if (string.IsNullOrEmpty(jobId))
                jobId = "CJ_Local_" + module;



            //本地创建的Job name按照 n_module 增加后缀，便于软件测试。避免设置JOB ID时，只创建一个JOB
            foreach (var item in _loadportControlJobDic.Values)
            {
                // This rejects a name that any load port's current job already uses. Entries are
                // set to null when a job is posted or aborted, hence the null-conditional. Unlike
                // the later checks, this one returns without calling JobCreateFailed.
                if (item?.Name == jobId)
                {
                    reason = $"The same jobid {jobId} already exists, please re-enter the jobid";
                    LOG.Write(eEvent.ERR_SCHEDULER, ModuleName.System, reason);
                    return false;
                }

            }



            string lotId = (string)param["LotId"];
            // The lot ID uses the same per-port fallback as the job ID.
            if (string.IsNullOrEmpty(lotId))
                lotId = "CJ_Local_" + module;

            string strPreCleanRecipeName = param.ContainsKey("PreCleanRecipeName") ? (string)param["PreCleanRecipeName"] : string.Empty;
            string strPostCleanRecipeName = param.ContainsKey("PostCleanRecipeName") ? (string)param["PostCleanRecipeName"] : string.Empty;
            // CycleNumber defaults to 1 when absent. When present, it must be a boxed int for the
            // cast to succeed.
            int cycleNumber = param.ContainsKey("CycleNumber") ? (int)param["CycleNumber"] : 1;
            // The sequence needs exactly one entry per configured load-port slot, with blanks for
            // unused slots. For example, a 25-slot setting requires 25 entries.
            if (slotSequence.Length != SC.GetValue<int>("EFEM.LoadPort.SlotNumber"))
            {
                reason = string.Format("slot sequence parameter not valid, length is {0}, should be {1}",
                    slotSequence.Length, SC.GetValue<int>("EFEM.LoadPort.SlotNumber"));
                LOG.Write(eEvent.ERR_SCHEDULER, ModuleName.System, reason);
                _faCallback.JobCreateFailed(module, lotId, jobId, "");
                return false;
            }

            // Converts the module text to a ModuleName and refuses any module that is not a load
            // port.
            if (!ModuleHelper.IsLoadPort(ModuleHelper.Converter(module)))
            {
                reason = module + " should be LoadPort";
                LOG.Write(eEvent.ERR_SCHEDULER, ModuleName.System, reason);
                _faCallback.JobCreateFailed(module, lotId, jobId, "");
                return false;
            }

            // This second duplicate check covers every control job still in the list. That
            // includes completed jobs that no longer appear in _loadportControlJobDic.
            if (_lstControlJobs.Exists(x => x.Name == jobId))
            {
                reason = jobId + " already created";
                LOG.Write(eEvent.ERR_SCHEDULER, ModuleName.System, reason);
                _faCallback.JobCreateFailed(module, lotId, jobId, "");
                return false;
            }




            // The job is built in CREATED state but registered only at the end. A failed check
            // leaves no job in the lists, although wafer fields already stamped in the loop stay
            // changed.
            var jobTemp = new ControlJobInfo();
            jobTemp.Name = jobId;
            jobTemp.Module = module;
            jobTemp.LotName = lotId;
            // Each created job gets a fresh Guid, independent of its name or lot ID.
            jobTemp.LotInnerId = Guid.NewGuid();
            jobTemp.LotWafers = new List<WaferInfo>();
            jobTemp.SetState(EnumControlJobState.CREATED);
            jobTemp.JetState = EnumJetCtrlJobState.JOB_NOT_START;
            jobTemp.PreJobClean = strPreCleanRecipeName;
            jobTemp.PostJobClean = strPostCleanRecipeName;
            jobTemp.SequenceNameList = slotSequence;
            jobTemp.CycleNumber = cycleNumber;

            // The carrier ID is copied from the load-port scheduler at creation time. A later
            // change of carrier is not reflected in the job.
            var lpScheduler = Singleton<TransferModule>.Instance.GetScheduler(ModuleHelper.Converter(module)) as SchedulerLoadPort;
            jobTemp.CarrierID = lpScheduler.CarrierId;

            // The requested cycle count is stored per load port so the cycle logic can compare it
            // with _lpCycleCount.
            _lpCycleSP[ModuleHelper.Converter(module)] = jobTemp.CycleNumber;

            var sequenceWafers = new Dictionary<string, bool[]>();    // sequence: slot[]
            var sequenceSlots = new Dictionary<string, List<Tuple<ModuleName, int>>>();    // sequence: module-slotIndex.
            var sequenceSequence = new Dictionary<string, string>();    // sequence: sequence
            // This setting decides the grouping key below: the trimmed sequence name, or the slot
            // index.
            bool groupWaferBySequence = SC.GetValue<bool>("Scheduler.GroupWaferBySequence");

            for (int i = 0; i < SC.GetValue<int>("EFEM.LoadPort.SlotNumber"); i++)
            {
                // Null, empty and whitespace-only entries mark slots that are not part of the job
                // and are skipped.
                if (string.IsNullOrEmpty(slotSequence[i]) || string.IsNullOrEmpty(slotSequence[i].Trim()))
                    continue;

                // Example: suppose slots 0 and 2 both name "SeqA". With grouping on, both share
                // key "SeqA" and end up in one process job. With grouping off, the keys are "0"
                // and "2", giving one process job per wafer. Trimming makes " SeqA" and "SeqA"
                // share a key.
                var key = groupWaferBySequence ? slotSequence[i].Trim() : i.ToString();

                // The untrimmed name of the last slot with this key is kept. It is later resolved
                // into the process job's sequence.
                sequenceSequence[key] = slotSequence[i];
                if (!sequenceWafers.ContainsKey(key))
                    sequenceWafers[key] = new bool[SC.GetValue<int>("EFEM.LoadPort.SlotNumber")];

                if (!sequenceSlots.ContainsKey(key))
                    sequenceSlots[key] = new List<Tuple<ModuleName, int>>();

                // Marks the slot in the key's mask. Only the keys of sequenceWafers are read
                // later.
                sequenceWafers[key][i] = true;

                // Every sequenced slot must physically hold a wafer. This failure returns without
                // setting reason or calling JobCreateFailed. Messages show slots 1-based, e.g.
                // index 0 is logged as slot 1.
                if (!WaferManager.Instance.CheckHasWafer(module, i))
                {
                    LOG.Write(eEvent.ERR_SCHEDULER, ModuleName.System, $"job wafer: {module} slot {i + 1} not in the carrier");
                    return false;
                }

                // The wafer must be in Normal status before it can join a job.
                if (!WaferManager.Instance.CheckWafer(ModuleHelper.Converter(module), i, WaferStatus.Normal))
                {
                    reason = string.Format("job wafer: {0} slot {1} status is {2}", module, i + 1, WaferManager.Instance.GetWafer(ModuleHelper.Converter(module), i).Status);
                    LOG.Write(eEvent.ERR_SCHEDULER, ModuleName.System, reason);
                    _faCallback.JobCreateFailed(module, lotId, jobId, "");
                    return false;
                }

                // The wafer's ProcessState must be the enum's zero value, or the job is refused.
                if (WaferManager.Instance.GetWafer(ModuleHelper.Converter(module), i).ProcessState != 0)
                {
                    reason = string.Format("job wafer: {0} slot {1} process status is {2}", module, i + 1, WaferManager.Instance.GetWafer(ModuleHelper.Converter(module), i).ProcessState);
                    LOG.Write(eEvent.ERR_SCHEDULER, ModuleName.System, reason);
                    _faCallback.JobCreateFailed(module, lotId, jobId, "");
                    return false;
                }



                //部分赋给Job ， 若不赋值与JOB里面， JOB若无针对上报卡舌这些字段进行处理，EAP不知道wafer 信息
                WaferInfo tmp = WaferManager.Instance.GetWafer(ModuleHelper.Converter(module), i);
                // The WaferInfo object itself is added and then stamped. The lot therefore carries
                // the sequence, EAP ID, lot type and lot ID of each wafer.
                jobTemp.LotWafers.Add(tmp);
                tmp.SequenceName = slotSequence[i];
                tmp.EAPWaferID = eapWaferIds[i];
                tmp.LotType = strLotType;
                tmp.LotId = lotId;


                // Records the load port and slot index as a source location for the process job of
                // this key.
                sequenceSlots[key].Add(Tuple.Create(ModuleHelper.Converter(module), i));

                // Overwritten on every wafer, so the job keeps the size of the last sequenced
                // slot.
                jobTemp.JobWaferSize = WaferManager.Instance.GetWafer(ModuleHelper.Converter(module), i).Size;

                LOG.Write(eEvent.EV_SCHEDULER, ModuleName.System, $"Assigned wafer job, wafer {module}.{i + 1}, sequence: {slotSequence[i]}");
            }

            // An all-blank sequence produces no keys and no job.
            if (sequenceSlots.Count == 0)
            {
                reason = "job has not assign wafer";
                LOG.Write(eEvent.ERR_SCHEDULER, ModuleName.System, reason);
                _faCallback.JobCreateFailed(module, lotId, jobId, "");
                return false;
            }

            var processJobs = new List<ProcessJobInfo>();
            // Process jobs are numbered from 1 in the order the keys are enumerated. For example,
            // two keys under job "CJ_Local_LP1" produce "CJ_Local_LP1_1" and "CJ_Local_LP1_2".
            var keys = sequenceWafers.Keys.ToArray();
            for (int i = 0; i < keys.Length; i++)
            {
                var pj = new ProcessJobInfo();
                pj.Name = jobId + "_" + (i + 1).ToString();
                pj.Sequence = SequenceInfoHelper.KeplerGetInfo(sequenceSequence[keys[i]]);
                // An unresolvable sequence name fails creation without a log entry or
                // JobCreateFailed call.
                if (pj.Sequence == null)
                {
                    reason = "invalid sequence[" + sequenceSequence[keys[i]] + "]";
                    return false;
                }

                pj.ControlJobName = jobTemp.Name;
                pj.LotName = lotId;
                pj.SlotWafers = sequenceSlots[keys[i]];
                pj.SetState(EnumProcessJobState.CREATED);

                // Every PM that the sequence needs must be ready. The reason filled in by the
                // check is logged and returned to the caller.
                if (!CheckSequencePmReady(pj.Sequence, out reason))
                {
                    LOG.Write(eEvent.ERR_SCHEDULER, ModuleName.System, "no valid chamber for the " + reason);
                    _faCallback.JobCreateFailed(module, lotId, jobId, "");
                    return false;
                }


                // Recipe files are validated only when the route is not in ATM mode.
                if (!RouteManager.IsATMMode && !CheckSequenceRecipeFileValid(pj.Sequence, out reason))
                {
                    LOG.Write(eEvent.ERR_SCHEDULER, ModuleName.System, "recipe file not valid in the sequence, " + reason);
                    _faCallback.JobCreateFailed(module, lotId, jobId, "");
                    return false;
                }

                processJobs.Add(pj);
            }
            // LotUpdate runs once all process jobs are valid, before the jobs are added to the
            // scheduler lists.
            _dbCallback.LotUpdate(jobTemp);

            // Process jobs are added to the global list only after every one has passed
            // validation, so a failure never leaves partial process jobs behind.
            foreach (ProcessJobInfo pj in processJobs)
            {
                jobTemp.ProcessJobNameList.Add(pj.Name);
                _lstProcessJobs.Add(pj);
            }

            _lstControlJobs.Add(jobTemp);
            // From here the load port maps to this job, which makes the name check at the top
            // refuse the same ID.
            _loadportControlJobDic[jobTemp.Module] = jobTemp;
            // Host notification passes the first matching process job in _lstProcessJobs order.
            _faCallback.JobCreated(jobTemp, GetFirstProcessJob(jobTemp));
            return true;
        }

        /// <summary>
        /// Returns false while any job is SELECTED or PAUSED. Otherwise it empties all three recipe
        /// lists as a side effect. An empty job list also counts as done.
        /// </summary>
        public bool CheckAllJobDone()
        {
            foreach (var job in _lstControlJobs)
            {
                if (job.State == EnumControlJobState.SELECTED || job.State == EnumControlJobState.PAUSED)
                    return false;
            }


            LP1InUseRecipes.Clear();
            LP2InUseRecipes.Clear();
            LP3InUseRecipes.Clear();

            return true;
        }

        /// <summary>
        /// Reports at most one completed job per call. BeenPosted ensures each completed job is
        /// reported only once, so callers poll until it returns false. The job stays in
        /// _lstControlJobs afterwards.
        /// </summary>
        public bool CheckJobJustDone(out string sJobName)
        {
            foreach (var job in _lstControlJobs)
            {
                if (job.State == EnumControlJobState.COMPLETE && !job.BeenPosted)
                {
                    if (job.Module == "LP1")
                        LP1InUseRecipes.Clear();
                    else if (job.Module == "LP2")
                        LP2InUseRecipes.Clear();
                    else if (job.Module == "LP3")
                        LP3InUseRecipes.Clear();

                    // Frees the load port for a new job. The indexer adds the key if it was
                    // missing.
                    _loadportControlJobDic[job.Module] = null;
                    // Produces a semicolon-separated record: module, wafer size, lot, wafer count,
                    // and start and end times in long-time format. An example is
                    // "LP1;<size>;Lot1;3;<start>;<end>".
                    sJobName = $"{job.Module};{job.JobWaferSize};{job.LotName};{job.LotWafers.Count};{job.StartTime:T};{job.EndTime:T}";
                    job.BeenPosted = true;
                    return true;
                }
            }

            // "NULL" is the text returned when no job has just finished.
            sJobName = "NULL";
            return false;
        }

        /// <summary>
        /// Linear scan returning the first process job, in list order, whose ControlJobName
        /// matches. It returns null when the control job has none.
        /// </summary>
        public ProcessJobInfo GetFirstProcessJob(ControlJobInfo cj)
        {
            foreach (var pj in _lstProcessJobs)
            {
                if (pj.ControlJobName == cj.Name)
                    return pj;
            }

            return null;
        }

        /// <summary>
        /// Aborting removes the job entirely: its process jobs, its queue entry, its list entry and
        /// its load-port mapping. An unknown name is refused.
        /// </summary>
        public bool AbortJob(string jobName, out string reason)
        {
            reason = "";

            //Control job
            var job = _lstControlJobs.Find(x => x.Name == jobName);
            if (job == null)
            {
                reason = "abort job rejected, not found job with id " + jobName;
                LOG.Write(eEvent.ERR_SCHEDULER, ModuleName.System, reason);
                return false;
            }

            var pjToBeDel = new List<ProcessJobInfo>();

            //find all the Process Job of the Control Job ,delete them all
            foreach (var pj in _lstProcessJobs)
            {
                if (pj.ControlJobName == job.Name)
                {
                    pj.SetState(EnumProcessJobState.ABORTED);
                    pjToBeDel.Add(pj);

                    // failedWaferCnt counts wafers of this process job that are not PROCESSED, and
                    // both counts are passed to JobDataRecorder.EndPJ.
                    int successWaferCnt = 0;
                    int failedWaferCnt = 0;

                    var pwList = WaferManager.Instance.GetWaferByProcessJob(pj.Name);
                    foreach (var p in pwList)
                    {
                        // Detaches each wafer from its process job and resets its sequence
                        // position to the first step.
                        p.ProcessJob = null;
                        p.NextSequenceStep = 0;
                        if(p.ProcessState != EnumWaferProcessStatus.PROCESSED)
                        failedWaferCnt++;
                    }

                    JobDataRecorder.EndPJ(pj.InnerId.ToString(), successWaferCnt, failedWaferCnt);
                }
            }

            // Host and database notifications happen while the process jobs are still in the list.
            // This lets GetFirstProcessJob still find one.
            _faCallback.JobAborted(job, GetFirstProcessJob(job));
            _dbCallback.LotFinished(job);

            //remove the control job from run queue
            Queue<ControlJobInfo> qe = new Queue<ControlJobInfo>();
            // Queue has no remove, so the queue is rebuilt with every job except the aborted one,
            // matched by InnerId.
            foreach (var ctrlJob in _qePollingJobs)
            {
                if (job.InnerId == ctrlJob.InnerId)
                    continue;
                qe.Enqueue(ctrlJob);
            }
            _qePollingJobs = qe;

            // Removal is deferred to this loop because removing from _lstProcessJobs inside the
            // foreach above would throw.
            foreach (var pj in pjToBeDel)
            {
                _lstProcessJobs.Remove(pj);
            }

            _lstControlJobs.Remove(job);

            if (_loadportControlJobDic.ContainsKey(job.Module))
            {
                _loadportControlJobDic[job.Module] = null;
            }
            return true;
        }

        /// <summary>
        /// Stopping marks the process jobs STOPPED and empties the job's wafer list. The control
        /// job keeps its state and stays in the lists and the run queue. The log message says the
        /// remaining wafers are no longer picked.
        /// </summary>
        public bool StopJob(string jobName, out string reason)
        {
            reason = "";

            //Control job
            var job = _lstControlJobs.Find(x => x.Name == jobName);
            if (job == null)
            {
                reason = "stop job rejected, not found job with id " + jobName;
                LOG.Write(eEvent.ERR_SCHEDULER, ModuleName.System, reason);
                return false;
            }

            foreach (var pj in _lstProcessJobs)
            {
                if (pj.ControlJobName == job.Name)
                {
                    pj.SetState(EnumProcessJobState.STOPPED);
                }
            }

            job.LotWafers.Clear();

            LOG.Write(eEvent.ERR_SCHEDULER, ModuleName.System, job.Module + " " + jobName + " job stop, 剩余wafer不再抓取");

            return true;
        }

        /// <summary>
        /// Only a PAUSED job returns to SELECTED. The resume callback and the Running cycle state
        /// are applied in every case. The job is not re-enqueued into _qePollingJobs here.
        /// </summary>
        public bool ResumeJob(string jobName, out string reason)
        {
            reason = "";
            var ctrlJob1 = _lstControlJobs.Find(x => x.Name == jobName);
            if (ctrlJob1 == null)
            {
                reason = "resume job rejected, not found job with id " + jobName;
                return false;
            }

            if (ctrlJob1.State == EnumControlJobState.PAUSED)
                ctrlJob1.SetState(EnumControlJobState.SELECTED);

            _faCallback.JobResumed(ctrlJob1, GetFirstProcessJob(ctrlJob1));

            _cycleState = RState.Running;

            return true;
        }

        /// <summary>
        /// Only a SELECTED job becomes PAUSED, and it is removed from the run queue by InnerId. The
        /// cycle is set to STOP once no job remains SELECTED.
        /// </summary>
        public bool PauseJob(string jobName, out string reason)
        {
            //Control job
            reason = "";
            var ctrlJob = _lstControlJobs.Find(x => x.Name == jobName);
            if (ctrlJob == null)
            {
                reason = "pause job rejected, not found job with id " + jobName;
                return false;
            }

            if (ctrlJob.State == EnumControlJobState.SELECTED)
                ctrlJob.SetState(EnumControlJobState.PAUSED);

            _faCallback.JobPaused(ctrlJob, GetFirstProcessJob(ctrlJob));

            //remove the control job from run queue
            Queue<ControlJobInfo> qe = new Queue<ControlJobInfo>();
            foreach (var ctrlJoba in _qePollingJobs)
            {
                if (ctrlJob.InnerId == ctrlJoba.InnerId)
                    continue;
                qe.Enqueue(ctrlJoba);
            }
            _qePollingJobs = qe;

            if (!_lstControlJobs.Exists(job => job.State == EnumControlJobState.SELECTED))
                _cycleState = RState.STOP;

            return true;
        }

        /// <summary>
        /// Starting can be refused for an unknown name or, on Kepler2200, for an unmet temperature
        /// requirement. The temperature refusal returns false with an empty reason.
        /// </summary>
        public bool StartJob(string jobName, out string reason)
        {
            reason = "";

            var cj = _lstControlJobs.Find(x => x.Name == jobName);
            if (cj == null)
            {
                reason = "start job rejected, not found job with id " + jobName;
                LOG.Write(eEvent.ERR_SCHEDULER, ModuleName.System, reason);
                return false;
            }
            // The heating check uses the first process job that belongs to this control job.
            if (RtInstance.ConfigType == ConfigType.Kepler2200)//start job前判断是否满足工艺需要的温度，是否需要加热
            {
                // The temperature check and recipe collection both use the first process job of
                // this control job.
                var pj = _lstProcessJobs.Where(x => x.ControlJobName == cj.Name).FirstOrDefault();
                if (pj != null && pj.ControlJobName == cj.Name &&
                    !CheckSequenceKepler2200TemperatureReady(pj.Sequence))
                    return false;

                if (cj.Module == "LP1")
                {
                    // Records the recipes this job uses in its load port's list. The list is
                    // emptied again by CheckJobJustDone, CheckAllJobDone or Clear.
                    GetAllJobRecipe(LP1InUseRecipes, cj, pj.Sequence);
                }
                else if (cj.Module == "LP2")
                {
                    GetAllJobRecipe(LP2InUseRecipes, cj, pj.Sequence);
                }
                else if (cj.Module == "LP3")
                {
                    GetAllJobRecipe(LP3InUseRecipes, cj, pj.Sequence);
                }
            }
            // Only a CREATED job is selected, time-stamped and reported as started. Starting an
            // already selected or paused job skips this but still resets the counters below.
            if (cj.State == EnumControlJobState.CREATED)
            {
                cj.SetState(EnumControlJobState.SELECTED);
                cj.JetState = EnumJetCtrlJobState.JOB_START;         //JET Job 状态
                cj.StartTime = DateTime.Now;

                _dbCallback.LotCreated(cj);
                _faCallback.JobStarted(cj, GetFirstProcessJob(cj));
            }

            // The cycle stopwatch restarts only when it is not already running, so starting a
            // second job keeps the elapsed time of the first.
            if (_cycleWatch.IsRunning == false)
                _cycleWatch.Restart();

            var module = ModuleHelper.Converter(cj.Module);
            // Per-port cycle count, wafer count and throughput start from zero for every start.
            _lpCycleCount[module] = 0;
            _lpCycleWafer[module] = 0;
            _lpThroughput[module] = 0;
            _cycleState = RState.Running;
            return true;
        }

        #endregion

        /// <summary>
        /// Resets scheduler state: module tasks become Idle, job lists and action queues are
        /// emptied, load-port mappings are nulled and the cycle becomes Idle.
        /// </summary>
        public void Clear()
        {
            foreach (var kv in _dictModuleTask)
            {
                kv.Value.Status = ModuleStatus.Idle;
                kv.Value.Scheduler.ResetTask();
            }

            // This runs before _lstWaferTasks is cleared. Load locks that were next in line for a
            // wafer bound for a load port are queued once for cooling, so ReturnAllWafers can
            // still cool them.
            _lstWaferTasks.ForEach(x =>
            {
                if (ModuleHelper.IsLoadLock(x.nextMod) && ModuleHelper.IsLoadPort(x.destMod)
                && !_qeWaitCoolingLLs.Contains(x.nextMod))
                { _qeWaitCoolingLLs.Enqueue(x.nextMod); }

            });

            // Keys are copied to a list because writing to the dictionary while enumerating its
            // key collection would throw.
            foreach (var key in _loadportControlJobDic.Keys.ToList())
            {
                _loadportControlJobDic[key] = null;
            }

            foreach (var kv in _preLotCleanMarks)
                kv.Value.Clear();

            foreach (var kv in _postLotCleanMarks)
                kv.Value.Clear();

            _lstWaferTasks.Clear();
            _qeWaitInWafers.Clear();

            _tmSchdActions.Clear();
            _curTmAction.Clear();
            _efemSchdActions.Clear();
            _curEfemAction.Clear();

            _lstControlJobs.Clear();
            _lstProcessJobs.Clear();

            LP1InUseRecipes.Clear();
            LP2InUseRecipes.Clear();
            LP3InUseRecipes.Clear();

            _qePollingJobs.Clear();

            _cycleState = RState.Idle;
        }

        public bool ManualReturnWafer(object[] objs)
        {
            // Expects objs[0] as a ModuleName and objs[1] as an int slot index. Wrong types make
            // the casts throw.
            var modName = (ModuleName)objs[0];
            int slotId = (int)objs[1];

            WaferInfo wafer = WaferManager.Instance.GetWafer(modName, slotId);

            // Queues the tracked WaferInfo in _qeReturnWafers.
            _qeReturnWafers.Enqueue(wafer);

            return true;
        }
       
        public RState CheckManualReturnWafer()
        {
            var hasWaferInPMCount = _dictModuleTask.Where(mod => ModuleHelper.IsPm(mod.Key) && WaferManager.Instance.CheckHasWafer(mod.Key, 0)).Count();
            var hasWaferInTMCount = WaferManager.Instance.CheckHasWafer(ModuleName.TMRobot, 0) || WaferManager.Instance.CheckHasWafer(ModuleName.TMRobot, 1) ? 1 : 0;
            //执行回片的时候，看有没有在PM里面的wafer
            for (int i = 0; i < _dictModuleTask.Count; i++)
            {
                var item = _dictModuleTask.ElementAt(i);
                if ((!ModuleHelper.IsLoadPort(item.Key)) && item.Value.Scheduler.IsInclude)
                {
                    // Slots examined per module: LLA and LLB use their configured slot numbers, TM
                    // and EFEM robots 2, and every other module 1.
                    var slotCount = ModuleHelper.IsLoadLock(item.Key) ? (item.Key == ModuleName.LLA ? _LLASlotNumber : _LLBSlotNumber) : ((ModuleHelper.IsTMRobot(item.Key) || ModuleHelper.IsEFEMRobot(item.Key)) ? 2 : 1);
                    for (int j = 0; j < slotCount; j++)
                    {
                        var wafer = WaferManager.Instance.GetWafer(item.Key, j);
                        //当wafer处于运动中 或者说wafer作为process job时
                        if (!wafer.IsEmpty)//找到PM里有wafer或者不是pm的所有空吸盘
                        {
                            
                        }
                    }
                }
            }
            // Whatever the wafer positions, the scheduler state is reset and Running is returned.
            Clear();
            return RState.Running;//不再走回wafer的流程了，执行ABORT操作之后流程要全部重新做
        }
        /// <summary>
        /// 所有的Wafer Return to Origin， 方便RunScript 调用ReturnWafer
        /// </summary>
        /// <returns></returns>
        public RState ReturnAllWafers()
        {
            // Each call does one step of returning wafers, and callers poll it until it reports
            // Idle.
            var waferexistCount = 0;

            //执行回片的时候，看有没有在PM里面的wafer
            for (int i = 0; i < _dictModuleTask.Count; i++)
            {
                var item = _dictModuleTask.ElementAt(i);
                if ((!ModuleHelper.IsLoadPort(item.Key)) && item.Value.Scheduler.IsInclude)
                {
                    // Same slot counts as in CheckManualReturnWafer. Load-port slots are not
                    // counted, so wafers already back in a carrier end the loop.
                    var slotCount = ModuleHelper.IsLoadLock(item.Key) ? (item.Key == ModuleName.LLA ? _LLASlotNumber : _LLBSlotNumber) : ((ModuleHelper.IsTMRobot(item.Key) || ModuleHelper.IsEFEMRobot(item.Key)) ? 2 : 1);
                    for (int j = 0; j < slotCount; j++)
                    {
                        var wafer = WaferManager.Instance.GetWafer(item.Key, j);
                        //当wafer处于运动中 或者说wafer作为process job时
                        if (!wafer.IsEmpty)//找到PM里有wafer或者不是pm的所有空吸盘
                        {
                            waferexistCount++;
                        }
                    }

                }
            }

            // Idle means no included module outside the load ports still holds a wafer.
            if (waferexistCount == 0)
                return RState.Idle;

            // Cools only the load lock at the head of the queue, and only when its task is idle
            // and neither robot has reserved it. For example, if LLA is first but reserved by the
            // TM robot, this pass returns wafers instead and LLA stays at the head.
            if (_qeWaitCoolingLLs.Count > 0 && _dictModuleTask[_qeWaitCoolingLLs.First()].Scheduler.IsIdle
                && !IsLLReservedByEFEM(_qeWaitCoolingLLs.First()) && !IsLLReservedByTM(_qeWaitCoolingLLs.First()))
            {
                (_dictModuleTask[_qeWaitCoolingLLs.First()] as LoadlockTask).Cooling();
                // Dequeued only after Cooling is issued, so this pass ends with Running and no
                // wafers are moved.
                _qeWaitCoolingLLs.Dequeue();
                return RState.Running;
            }

            //先返回external中的片再返回Internal
            ReturnVacWafers();
            ReturnAtmWafers();

            return RState.Running;
        }
    }
}
