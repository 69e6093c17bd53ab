/*
 * Keeps the job lists and per-module scheduler state for automatic wafer transfer, and turns load
 * port slot sequences into control jobs and process jobs. CreateJob checks the request and the
 * carrier wafers. It then adds one control job and its process jobs to the shared lists and
 * records the job against its load port. Monitor drives the transfer only while _cycleState is
 * Running, calling prelude, driveAtmSystem, driveVacSystem and epilogue in that order on each
 * call. PauseJob and ResumeJob change both the job state and _cycleState. AbortJob removes a job
 * and its process jobs from the lists, while StopJob only marks the process jobs stopped.
 */
#region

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
using MECF.Framework.Common.DBCore;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.Jobs;
using MECF.Framework.Common.Schedulers;
using MECF.Framework.Common.SubstrateTrackings;
using Venus_Core;
using Venus_RT.Modules.Schedulers;
using Venus_RT.Scheduler;

#endregion

namespace Venus_RT.Modules
{
    partial class AutoCycle : ICycle
    {
        /// <summary>
        /// Gates Monitor. Here ResumeJob sets it to Running, and PauseJob sets it to Paused once no
        /// control job is Executing.
        /// </summary>
        private RState _cycleState;
        private int _efemRobotSingleArmOption;

        /// <summary>
        /// Process jobs point to their control job only through ControlJobName, so every lookup
        /// below scans _lstProcessJobs by that name.
        /// </summary>
        List<ControlJobInfo> _lstControlJobs = new List<ControlJobInfo>();
        List<ProcessJobInfo> _lstProcessJobs = new List<ProcessJobInfo>();

        private SchedulerFACallback _faCallback;
        private SchedulerDBCallback _dbCallback;
        /// <summary>
        /// Filled by InitModules in the constructor. CreateJob indexes this map with the load port
        /// name and casts the entry to SchedulerLoadPort, so a name with no entry throws
        /// KeyNotFoundException.
        /// </summary>
        private Dictionary<ModuleName, SchedulerModule> _atmSchedulers = new Dictionary<ModuleName, SchedulerModule>();
        private Dictionary<ModuleName, ModuleFlag> _atmModules = new Dictionary<ModuleName, ModuleFlag>();
        private Dictionary<ModuleName, SchedulerModule> _vacSchedulers = new Dictionary<ModuleName, SchedulerModule>();
        private Dictionary<ModuleName, ModuleFlag> _vacModules = new Dictionary<ModuleName, ModuleFlag>();

        /// <summary>
        /// These run as field initializers, so both robot schedulers are fetched from the
        /// TransferModule singleton before the constructor body runs.
        /// </summary>
        private SchedulerTMRobot _tmRobot = (SchedulerTMRobot)Singleton<TransferModule>.Instance.GetScheduler(ModuleName.TMRobot);
        private SchedulerEfemRobot _efemRobot = (SchedulerEfemRobot)Singleton<TransferModule>.Instance.GetScheduler(ModuleName.EfemRobot);

        private Dictionary<SlotItem, long> _vacReadyOutSlots = new Dictionary<SlotItem, long>();
        private Dictionary<SlotItem, long> _vacReadyInSlots = new Dictionary<SlotItem, long>();
        private Dictionary<SlotItem, long> _atmReadyOutSlots = new Dictionary<SlotItem, long>();
        private Dictionary<SlotItem, long> _atmReadyInSlots = new Dictionary<SlotItem, long>();
        /// <summary>
        /// Load lock slot indices start as 0..3 and the constructor trims them to the configured
        /// slot count. A count above 4 still leaves only 0..3.
        /// </summary>
        private List<int> _LLAInSlot = new List<int> { 0, 1, 2, 3 };
        private List<int> _LLAOutSlot = new List<int> { 0, 1, 2, 3 };
        private List<int> _LLBInSlot = new List<int> { 0, 1, 2, 3 };
        private List<int> _LLBOutSlot = new List<int> { 0, 1, 2, 3 };
        private int _LLASlotNumber = 4;
        private int _LLBSlotNumber = 4;

        private List<MoveItem> _movingItems = new List<MoveItem>();
        private List<MoveItem> _efemMovingItems = new List<MoveItem>();
        private Dictionary<SlotItem, Guid> _vacWaferTargets = new Dictionary<SlotItem, Guid>();
        private Dictionary<SlotItem, Guid> _atmWaferTargets = new Dictionary<SlotItem, Guid>();

        /// <summary>
        /// Rising-edge triggers, so a move-finished condition counts once when it turns true rather
        /// than on every poll.
        /// </summary>
        private R_TRIG _vacMoveFinishTrig = new R_TRIG();
        private R_TRIG _atmMoveFinishTrig = new R_TRIG();

        /// <summary>
        /// Per-load-port cycle tallies, keyed by module and cleared by Start.
        /// </summary>
        private Dictionary<ModuleName, int> _lpCycleWafer = new Dictionary<ModuleName, int>();
        private Dictionary<ModuleName, int> _lpCycleCount = new Dictionary<ModuleName, int>();

        private bool _isCycleMode;
        private int _cycleSetPoint;
        private int _cycledCount;
        private int _cycledWafer;
        private float _throughput;

        private Stopwatch _cycleWatch = new Stopwatch();

        private List<ModuleName> _waitPreCleanPMs = new List<ModuleName>();
        private List<ModuleName> _waitPostCleanPMs = new List<ModuleName>();
        private Dictionary<ModuleName, string> _waitWTWCleanPMs = new Dictionary<ModuleName, string>();

        private List<Guid> _lstReturnWafers = new List<Guid>();

        private SequenceLLInOutPath _LLInOutPath = SequenceLLInOutPath.ALL;
        public SequenceLLInOutPath LLInOutPath => _LLInOutPath;

        /// <summary>
        /// Holds the control job currently shown for each of LP1..LP3, or null when none. CreateJob
        /// sets the entry keyed by cj.Module and AbortJob clears it.
        /// </summary>
        private Dictionary<string, ControlJobInfo> _loadportControlJobDic = new Dictionary<string, ControlJobInfo>();

        public bool HasJobRunning => _lstControlJobs.Count > 0;
        public RState CycleState => _cycleState;

        public AutoCycle()
        {
            _faCallback = new SchedulerFACallback();
            _dbCallback = new SchedulerDBCallback();
            InitModules();
            // Example: with LLA.SlotNumber = 2, the RemoveAll calls below leave _LLAInSlot and
            // _LLAOutSlot as {0, 1}.
            _LLASlotNumber = SC.GetValue<int>("LLA.SlotNumber");
            _LLBSlotNumber = SC.GetValue<int>("LLB.SlotNumber");
            _LLAInSlot.RemoveAll(item => item >= _LLASlotNumber);
            _LLAOutSlot.RemoveAll(item => item >= _LLASlotNumber);
            _LLBInSlot.RemoveAll(item => item >= _LLBSlotNumber);
            _LLBOutSlot.RemoveAll(item => item >= _LLBSlotNumber);
            _efemRobotSingleArmOption = SC.GetValue<int>("EFEM.SingleArmOption"); 

            // These published values are read through lambdas, so readers always see the current
            // field value, not a snapshot taken here.
            DATA.Subscribe("Scheduler.CycledCount", () => _cycledCount, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe("Scheduler.CycledWafer", () => _cycledWafer, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe("Scheduler.CycleSetPoint", () => _cycleSetPoint, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe("Scheduler.Throughput", () => _throughput, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            // The list is copied with ToArray before converting, so each read builds a new list of
            // inner ids from the jobs present at that moment.
            DATA.Subscribe("Scheduler.PjIdList", () => Array.ConvertAll(_lstProcessJobs.ToArray(), x => x.InnerId.ToString()).ToList());
            DATA.Subscribe("Scheduler.PjNameList", () => Array.ConvertAll(_lstProcessJobs.ToArray(), x => x.LotName.ToString()).ToList());

            // Only LP1 to LP3 get an entry and a CurrentControlJob subscription.
            for (var i = 1; i <= 3; i++)
            {
                _loadportControlJobDic[$"LP{i}"] = null;
                // The lambda captures lpName, which is a fresh variable on each pass. Capturing i
                // instead would give every lambda the shared loop variable, whose value is 4 after
                // the loop, so each lambda would look up "LP4".
                var lpName = $"LP{i}";
                DATA.Subscribe($"{lpName}.CurrentControlJob", () => _loadportControlJobDic[lpName], SubscriptionAttribute.FLAG.IgnoreSaveDB);
            }
        }

        public RState Start(params object[] objs)
        {
            _isCycleMode = SC.GetValue<bool>("System.IsCycleMode");
            // When cycle mode is off the set point is 0.
            _cycleSetPoint = _isCycleMode ? SC.GetValue<int>("System.CycleCount") : 0;
            _cycledWafer = 0;
            _cycledCount = 0;
            _throughput = 0;
            // Stop pauses the stopwatch but keeps its elapsed time. Reset or Restart is what
            // clears it.
            _cycleWatch.Stop();
            _lpCycleWafer.Clear();
            _lpCycleCount.Clear();
            // Returns Running without assigning _cycleState, so Monitor's gate does not change
            // here.
            return RState.Running;
        }

        public RState Monitor()
        {
            if (_cycleState == RState.Running)
            {
                // The order is fixed: prelude first, then the ATM side, then the vacuum side, and
                // epilogue last on the same call.
                prelude();

                driveAtmSystem();

                driveVacSystem();

                epilogue();
            }
            return _cycleState;
        }

        public void Abort()
        {
        }

        public bool CreateJob(Dictionary<string, object> param, out string reason)
        {
            reason = "";

            // The cycle settings are read again here, so a job created after Start picks up the
            // current System.IsCycleMode and System.CycleCount.
            _isCycleMode = SC.GetValue<bool>("System.IsCycleMode");
            _cycleSetPoint = _isCycleMode ? SC.GetValue<int>("System.CycleCount") : 0;
            // The SlotSequence, JobId and Module keys must be present. The indexer throws for a
            // missing key, and the casts throw for the wrong type.
            var _sequence = (string[])param["SlotSequence"];
            string _jobId = (string)param["JobId"];
            string _ModuleName = (string)param["Module"];
            // Example: a blank JobId for module LP1 gives the job name "CJ_Local_LP1". The lot id
            // also defaults to this name.
            if (string.IsNullOrEmpty(_jobId))
            {
                _jobId = "CJ_Local_" + _ModuleName;
            }

            string lotId = _jobId;
            if (param.ContainsKey("LotId"))
            {
                lotId = (string)param["LotId"];
            }

            string preCleanRecipe = param.ContainsKey("PreCleanRecipeName") ? (string)param["PreCleanRecipeName"] : string.Empty;
            string postCleanRecipe = param.ContainsKey("PostCleanRecipeName") ? (string)param["PostCleanRecipeName"] : string.Empty;

            // There must be one sequence entry per load port slot, including blank entries for
            // slots that are not used.
            if (_sequence.Length != SC.GetValue<int>("EFEM.LoadPort.SlotNumber"))
            {
                reason = string.Format("slot sequence parameter not valid, length is {0}, should be {1}", _sequence.Length, SC.GetValue<int>("EFEM.LoadPort.SlotNumber"));
                LOG.Write(eEvent.ERR_SEQUENCE, ModuleName.System, reason);
                _faCallback.JobCreateFailed(_ModuleName, lotId, _jobId, "");
                return false;
            }

            if (!ModuleHelper.IsLoadPort(ModuleHelper.Converter(_ModuleName)))
            {
                reason = _ModuleName + " should be LoadPort";
                LOG.Write(eEvent.ERR_SEQUENCE, ModuleName.System, reason);
                _faCallback.JobCreateFailed(_ModuleName, lotId, _jobId, "");
                return false;
            }

            // Job names must be unique among the jobs still in _lstControlJobs. A removed job's
            // name can be used again.
            if (_lstControlJobs.Exists(x => x.Name == _jobId))
            {
                reason = _jobId + " already created";
                LOG.Write(eEvent.ERR_SEQUENCE, ModuleName.System, reason);
                _faCallback.JobCreateFailed(_ModuleName, lotId, _jobId, "");
                return false;
            }

            // Asks the load port's scheduler whether it can take a job before any wafer is
            // checked.
            if (!((SchedulerLoadPort)_atmSchedulers[ModuleHelper.Converter(_ModuleName)]).CheckReadyRunJob())
            {
                reason = _ModuleName + " not ready";
                LOG.Write(eEvent.ERR_SEQUENCE, ModuleName.System, reason);
                _faCallback.JobCreateFailed(_ModuleName, lotId, _jobId, "");
                return false;
            }

            var cj = new ControlJobInfo
            {
                Name = _jobId,
                Module = _ModuleName,
                LotName = lotId,
                LotInnerId = Guid.NewGuid(),
                LotWafers = new List<WaferInfo>(),
            };
            cj.SetState(EnumControlJobState.WaitingForStart);
            cj.JetState = EnumJetCtrlJobState.IDLE;
            cj.PreJobClean = preCleanRecipe;
            cj.PostJobClean = postCleanRecipe;
            cj.SequenceNameList = _sequence;
            cj.CarrierID = "";

            // Each map is keyed by the process job key. slotWaferSequence marks which slots use
            // the key, waferQueues lists those wafers in slot order, and sequenceList holds the
            // sequence text to resolve.
            var slotWaferSequence = new Dictionary<string, bool[]>();
            var waferQueues = new Dictionary<string, List<Tuple<ModuleName, int>>>();
            var sequenceList = new Dictionary<string, string>();
            // Example: slots 0 and 1 use "SeqA" and slot 2 uses "SeqB". With grouping on, the keys
            // are "SeqA" and "SeqB", giving two process jobs. With grouping off, the keys are "0",
            // "1" and "2", giving three.
            bool groupWaferBySequence = SC.GetValue<bool>("Scheduler.GroupWaferBySequence");
            for (int i = 0; i < SC.GetValue<int>("EFEM.LoadPort.SlotNumber"); i++)
            {
                // Slots whose entry is null, empty or whitespace are left out of the job.
                if (string.IsNullOrEmpty(_sequence[i]) || string.IsNullOrEmpty(_sequence[i].Trim())) { continue; }

                var sequenceName = groupWaferBySequence ? _sequence[i].Trim() : i.ToString();

                // With grouping, a later slot with the same trimmed name overwrites the stored
                // untrimmed text.
                sequenceList[sequenceName] = _sequence[i];

                if (!slotWaferSequence.ContainsKey(sequenceName))
                {
                    slotWaferSequence[sequenceName] = new bool[SC.GetValue<int>("EFEM.LoadPort.SlotNumber")];
                }
                if (!waferQueues.ContainsKey(sequenceName))
                {
                    waferQueues[sequenceName] = new List<Tuple<ModuleName, int>>();
                }

                slotWaferSequence[sequenceName][i] = true;

                // Each listed slot must hold a wafer whose status is Normal and whose process
                // state is Idle. The first slot that fails ends the whole creation.
                if (!Singleton<WaferManager>.Instance.CheckHasWafer(_ModuleName, i))
                {
                    reason = string.Format("job wafer: {0} slot {1} not in the carrier", _ModuleName, i + 1);
                    LOG.Write(eEvent.ERR_SEQUENCE, ModuleName.System, reason);
                    return false;
                }
                if (!Singleton<WaferManager>.Instance.CheckWafer(ModuleHelper.Converter(_ModuleName), i, WaferStatus.Normal))
                {
                    reason = string.Format("job wafer: {0} slot {1} status is {2}", _ModuleName, i + 1, Singleton<WaferManager>.Instance.GetWafer(ModuleHelper.Converter(_ModuleName), i).Status);
                    LOG.Write(eEvent.ERR_SEQUENCE, ModuleName.System, reason);
                    _faCallback.JobCreateFailed(_ModuleName, lotId, _jobId, "");
                    return false;
                }
                if (Singleton<WaferManager>.Instance.GetWafer(ModuleHelper.Converter(_ModuleName), i).ProcessState != EnumWaferProcessStatus.Idle)
                {
                    reason = string.Format("job wafer: {0} slot {1} process status is {2}", _ModuleName, i + 1, Singleton<WaferManager>.Instance.GetWafer(ModuleHelper.Converter(_ModuleName), i).ProcessState);
                    LOG.Write(eEvent.ERR_SEQUENCE, ModuleName.System, reason);
                    _faCallback.JobCreateFailed(_ModuleName, lotId, _jobId, "");
                    return false;
                }

                cj.LotWafers.Add(Singleton<WaferManager>.Instance.GetWafer(ModuleHelper.Converter(_ModuleName), i));
                // The wafer keeps the untrimmed sequence text, while the grouping key above is
                // trimmed.
                Singleton<WaferManager>.Instance.GetWafer(ModuleHelper.Converter(_ModuleName), i).SequenceName = _sequence[i];
                waferQueues[sequenceName].Add(Tuple.Create(ModuleHelper.Converter(_ModuleName), i));
                // Set on every assigned wafer, so the job ends up with the size of the last
                // assigned slot.
                cj.JobWaferSize = Singleton<WaferManager>.Instance.GetWafer(ModuleHelper.Converter(_ModuleName), i).Size;

                LOG.Write(eEvent.CommandOperate, ModuleName.System,
                    $"Assigned wafer job, wafer {_ModuleName}.{i + 1}, sequence: {_sequence[i]}");
            }

            // Fails when every entry was blank, since then no process job key exists.
            if (waferQueues.Count == 0)
            {
                reason = "job has not assign wafer";
                LOG.Write(eEvent.ERR_SEQUENCE, ModuleName.System, reason);
                _faCallback.JobCreateFailed(_ModuleName, lotId, _jobId, "");
                return false;
            }

            var jobs = new List<ProcessJobInfo>();
            // Process jobs are numbered from 1 in key insertion order, e.g. "CJ1_1" and "CJ1_2".
            var seqKey = slotWaferSequence.Keys.ToArray();
            for (var i = 0; i < seqKey.Length; i++)
            {
                var pj = new ProcessJobInfo
                {
                    Name = _jobId + "_" + (i + 1),
                    Sequence = SequenceInfoHelper.GetInfo(sequenceList[seqKey[i]]),
                };
                // SequenceInfoHelper returned null because the sequence name could not be
                // resolved, so creation stops here.
                if (pj.Sequence == null)
                {
                    reason = "invalid sequence[" + sequenceList[seqKey[i]] + "]";
                    return false;
                }
                pj.ControlJobName = cj.Name;
                pj.LotName = lotId;
                pj.SlotWafers = waferQueues[seqKey[i]];
                pj.SetState(EnumProcessJobState.WAITTING);

                List<ModuleName> unknown;
                // Checks that the sequence has a usable chamber. The reason text filled in here is
                // added to the log message.
                if (!CheckSequencePmReady(pj.Sequence, null, out unknown, out reason))
                {
                    LOG.Write(eEvent.ERR_SEQUENCE, ModuleName.System, "no valid chamber for the " + reason);
                    _faCallback.JobCreateFailed(_ModuleName, lotId, _jobId, "");
                    return false;
                }

                // Recipe files are checked only when RouteManager is not in ATM mode.
                if (!RouteManager.IsATMMode && !CheckSequenceRecipeFileValid(pj.Sequence, out reason))
                {
                    LOG.Write(eEvent.ERR_SEQUENCE, ModuleName.System, "recipe file not valid in the sequence, " + reason);
                    _faCallback.JobCreateFailed(_ModuleName, lotId, _jobId, "");
                    return false;
                }

                jobs.Add(pj);
            }

            // Nothing is added to the shared lists until every process job has passed its checks,
            // so a failed request leaves the lists unchanged.
            _dbCallback.LotUpdate(cj);

            foreach (var pj in jobs)
            {
                cj.ProcessJobNameList.Add(pj.Name);
                _lstProcessJobs.Add(pj);
            }

            _lstControlJobs.Add(cj);
            // Replaces any job recorded earlier for this load port.
            _loadportControlJobDic[cj.Module] = cj;
            // The FA layer is told about the new job together with its first process job in list
            // order.
            _faCallback.JobCreated(cj, GetFirstProcessJob(cj));
            return true;
        }

        /// <summary>
        /// Only Executing and Paused count as unfinished. An empty list, or jobs that are only
        /// WaitingForStart or Completed, give true.
        /// </summary>
        public bool CheckAllJobDone()
        {
            foreach (var cj in _lstControlJobs)
            {
                if (cj.State == EnumControlJobState.Executing || cj.State == EnumControlJobState.Paused)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Reports each Completed job only once, because BeenPosted is set when it is returned.
        /// Jobs are checked in list order and one is returned per call.
        /// </summary>
        public bool CheckJobJustDone(out string sJobName)
        {
            foreach (var cj in _lstControlJobs)
            {
                if (cj.State == EnumControlJobState.Completed)
                {
                    if (!cj.BeenPosted)
                    {
                        // Fields are joined with ';' and the times use the "T" format, long time.
                        sJobName = $"{cj.Module};{cj.JobWaferSize};{cj.LotName};{cj.LotWafers.Count};{cj.StartTime:T};{cj.EndTime:T}";
                        cj.BeenPosted = true;
                        return true;
                    }
                }
            }
            // The literal "NULL" is what the caller gets when there is nothing new to report.
            sJobName = "NULL";
            return false;
        }

        /// <summary>
        /// Returns the earliest process job in _lstProcessJobs that belongs to the control job, or
        /// null.
        /// </summary>
        public ProcessJobInfo GetFirstProcessJob(ControlJobInfo cj)
        {
            foreach (var job in _lstProcessJobs)
            {
                if (job.ControlJobName == cj.Name)
                {
                    return job;
                }
            }
            return null;
        }

        public bool AbortJob(string jobName, out string reason)
        {
            reason = "";
            var cj = _lstControlJobs.Find(x => x.Name == jobName);
            if (cj == null)
            {
                reason = "abort job rejected, not found job with id " + jobName;
                LOG.Write(eEvent.ERR_SEQUENCE, ModuleName.System, reason);
                return false;
            }

            List<ProcessJobInfo> pjs = new List<ProcessJobInfo>();
            foreach (var pj in _lstProcessJobs)
            {
                if (pj.ControlJobName == cj.Name)
                {
                    // Each matching process job is marked ABORTED. Its wafers lose their
                    // ProcessJob link and have NextSequenceStep reset to 0, so they no longer
                    // follow the job's sequence.
                    pj.SetState(EnumProcessJobState.ABORTED);

                    pjs.Add(pj);

                    // count is the number of the job's wafers not yet Completed. skiped stays 0
                    // and both are passed to JobDataRecorder.EndPJ.
                    var count = 0;
                    var skiped = 0;
                    var wafers = Singleton<WaferManager>.Instance.GetWaferByProcessJob(pj.Name);
                    foreach (var wafer in wafers)
                    {
                        wafer.ProcessJob = null;
                        wafer.NextSequenceStep = 0;
                        count += wafer.ProcessState != EnumWaferProcessStatus.Completed ? 1 : 0;
                    }

                    JobDataRecorder.EndPJ(pj.InnerId.ToString(), skiped, count);
                }
            }
            // The FA and DB callbacks run while the jobs are still in the lists, so
            // GetFirstProcessJob can still find the first process job.
            _faCallback.JobAborted(cj, GetFirstProcessJob(cj));

            _dbCallback.LotFinished(cj);

            // Removal happens after the loop, because removing from _lstProcessJobs inside the
            // foreach would throw InvalidOperationException.
            foreach (var pj in pjs)
            {
                _lstProcessJobs.Remove(pj);
            }
            _lstControlJobs.Remove(cj);
            // The entry is cleared only if this load port has one, so modules outside LP1..LP3 add
            // no key.
            if (_loadportControlJobDic.ContainsKey(cj.Module))
            {
                _loadportControlJobDic[cj.Module] = null;
            }
            return true;
        }

        public bool StopJob(string jobName, out string reason)
        {
            reason = "";
            var cj = _lstControlJobs.Find(x => x.Name == jobName);
            if (cj == null)
            {
                reason = "stop job rejected, not found job with id " + jobName;
                LOG.Write(eEvent.ERR_SEQUENCE, ModuleName.System, reason);
                return false;
            }

            // Unlike AbortJob, the control job and its process jobs stay in the lists and the
            // wafers keep their links. Only the process job states change to STOPPED.
            foreach (var pj in _lstProcessJobs)
            {
                if (pj.ControlJobName == cj.Name)
                {
                    pj.SetState(EnumProcessJobState.STOPPED);
                }
            }
            _faCallback.JobStopped(cj, GetFirstProcessJob(cj));

            _dbCallback.LotFinished(cj);
            return true;
        }

        public bool ResumeJob(string jobName, out string reason)
        {
            reason = "";
            var cj = _lstControlJobs.Find(x => x.Name == jobName);
            if (cj == null)
            {
                reason = "resume job rejected, not found job with id " + jobName;
                return false;
            }
            // Only a Paused job moves back to Executing. The callback and the cycle state change
            // below run whatever the job's state was.
            if (cj.State == EnumControlJobState.Paused)
            {
                cj.SetState(EnumControlJobState.Executing);
            }
            _faCallback.JobResumed(cj, GetFirstProcessJob(cj));
            // Sets Running for the whole cycle, so Monitor starts driving again on its next call.
            _cycleState = RState.Running;
            return true;
        }

        public bool PauseJob(string jobName, out string reason)
        {
            reason = "";
            var cj = _lstControlJobs.Find(x => x.Name == jobName);
            if (cj == null)
            {
                reason = "pause job rejected, not found job with id " + jobName;
                return false;
            }
            // Only an Executing job moves to Paused. Other states are left unchanged, but the
            // callback still fires.
            if (cj.State == EnumControlJobState.Executing)
            {
                cj.SetState(EnumControlJobState.Paused);
            }
            _faCallback.JobPaused(cj, GetFirstProcessJob(cj));

            // The cycle pauses only when no control job is still Executing, so pausing one of two
            // running jobs keeps Monitor driving the other.
            if (!_lstControlJobs.Exists(job => job.State == EnumControlJobState.Executing))
            {
                _cycleState = RState.Paused;
            }
            return true;
        }
    }
}
