/*
 * Runs a process module's status machine that mixes wafer processing with chamber clean recipes.
 * InvokePreJobClean and InvokePostJobClean queue job cleans. A wafer-to-wafer clean comes from the
 * departing wafer's recipe, and an idle clean is requested from the scheduler when nothing is
 * queued. Run moves Wait statuses to Start by starting work on the PM scheduler, then to a running
 * status once the scheduler is busy. When the scheduler is idle again, Run returns to Idle or
 * moves on to the next queued clean. Clean recipe fields are cleared when a clean finishes or
 * fails to start, and the done checks depend on that.
 */
using Torrozo.Core.RT.Log;
using Torrozo.Core.Util;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.SubstrateTrackings;
using System.Collections.Generic;
using System.Linq;
using Venus_Core;
using Venus_RT.Scheduler;

namespace Venus_RT.Modules
{
    public class PMTask : ModuleTask
    {
        private enum CleanType
        {
            IdleClean,
            PreJobClean,
            PostJobClean,
            WTWClean
        }
        private WaferTask _wafer;
        /// <summary>
        /// Queue order decides which job clean runs next. Recipe names live in single fields, so a
        /// second Invoke of the same kind overwrites the recipe but adds another queue entry.
        /// </summary>
        private Queue<CleanType> _pendingCleanTask = new Queue<CleanType>();
        private string _preJobCleanRecipe;
        private string _postJobCleanRecipe;
        private string _wtwCleanRecipe;

        public override int TimeToReady
        {
            get
            {
                // An offline PM reports int.MaxValue / 2 regardless of status, the same value used
                // for every not-ready case below.
                if (!Scheduler.IsOnline)
                    return int.MaxValue / 2;

                switch (Status)
                {
                    case ModuleStatus.Idle:
                    case ModuleStatus.Processing:
                    case ModuleStatus.IdleClean:
                    case ModuleStatus.PreJobClean:
                        {
                            // Rounded like the load lock: a scheduler TimeToReady of 2400 gives
                            // 2900/1000 = 2.
                            return Scheduler.IsAvailable ? 0 : (Scheduler.TimeToReady + 500) / 1000;
                        }
                    case ModuleStatus.PostJobClean:
                    case ModuleStatus.WTWClean:
                        {
                            // A post-job or WTW clean counts as nearly ready only when no further
                            // clean is queued; otherwise it reports the not-ready value.
                            if (_pendingCleanTask.Count == 0)
                            {
                                return Scheduler.IsAvailable ? 0 : (Scheduler.TimeToReady + 500) / 1000;
                            }
                            return int.MaxValue / 2;
                        }
                }
                // Wait and Start statuses, and any other status not listed, report not ready.
                return int.MaxValue / 2;
            }
        }
        public bool HasPendingCleanTask => _pendingCleanTask.Count > 0;

        public PMTask(ModuleName pm) : base(pm)
        {
        }

        private SchedulerPM _pmScheduler => Scheduler as SchedulerPM;
        public override RState Run()
        {
            // With the scheduler idle, finished work is closed out and waiting work is started;
            // with it busy, only Start statuses are confirmed.
            if (Scheduler.IsIdle)
            {
                switch (Status)
                {
                    case ModuleStatus.Idle:
                        {
                            // Cleans are considered only when slot 0 holds no wafer and the
                            // scheduler is online.
                            if (WaferManager.Instance.CheckNoWafer(Module, 0) && Scheduler.IsOnline)
                            {
                                if (_pendingCleanTask.Count > 0)
                                {
                                    var cleanType = _pendingCleanTask.Dequeue();
                                    // A dequeued entry whose recipe is blank is dropped with the
                                    // status left Idle, so the next pass looks at the following
                                    // entry.
                                    if (cleanType == CleanType.PostJobClean && !string.IsNullOrWhiteSpace(_postJobCleanRecipe))
                                    {
                                        Status = ModuleStatus.WaitPostJobClean;
                                    }
                                    else if (cleanType == CleanType.PreJobClean && !string.IsNullOrWhiteSpace(_preJobCleanRecipe))
                                    {
                                        Status = ModuleStatus.WaitPreJobClean;
                                    }
                                }
                                else if (_pmScheduler.RunIdleCleanTask())
                                {
                                    Status = ModuleStatus.StartIdleClean;
                                }
                            }
                        }
                        break;
                    case ModuleStatus.WaitProcess:
                        {
                            // Raises the scheduler's wafer-arrived event with CTC slot 0 as source
                            // and this PM slot 0 as destination. The task then waits in
                            // StartProcess for the scheduler to become busy.
                            Scheduler.EventWaferArrived?.Invoke(this, new WaferMoveArgs(ModuleName.CTC, 0, Module, 0));
                            Status = ModuleStatus.StartProcess;
                        }
                        break;
                    case ModuleStatus.WaitPreJobClean:
                        {
                            if (WaferManager.Instance.CheckNoWafer(Module, 0))
                            {
                                // A failed start logs an error, returns to Idle and clears the
                                // recipe. Once no PreJobClean entry is queued, IsPreJobCleanDone
                                // then reports true.
                                if (_pmScheduler.RunJobCleanTask(_preJobCleanRecipe))
                                {
                                    Status = ModuleStatus.StartPreJobClean;
                                }
                                else
                                {
                                    LOG.Write(eEvent.EVENT_ERROR, Module, $"Run Prejob clean recipe" + _preJobCleanRecipe + " failed");
                                    Status = ModuleStatus.Idle;
                                    _preJobCleanRecipe = string.Empty;
                                }
                            }
                        }
                        break;
                    case ModuleStatus.WaitPostJobClean:
                        {
                            if (WaferManager.Instance.CheckNoWafer(Module, 0))
                            {
                                // Same start-or-give-up handling as the pre-job clean, applied to
                                // the post-job recipe.
                                if (_pmScheduler.RunJobCleanTask(_postJobCleanRecipe))
                                {
                                    Status = ModuleStatus.StartPostJobClean;
                                }
                                else
                                {
                                    LOG.Write(eEvent.EVENT_ERROR, Module, $"Run Postjob clean recipe" + _postJobCleanRecipe + " failed");
                                    Status = ModuleStatus.Idle;
                                    _postJobCleanRecipe = string.Empty;
                                }
                            }
                        }
                        break;
                    case ModuleStatus.WaitWTWClean:
                        {
                            if (WaferManager.Instance.CheckNoWafer(Module, 0))
                            {
                                // Same handling for the wafer-to-wafer recipe taken from the last
                                // departing wafer.
                                if (_pmScheduler.RunJobCleanTask(_wtwCleanRecipe))
                                {
                                    Status = ModuleStatus.StartWTWClean;
                                }
                                else
                                {
                                    LOG.Write(eEvent.EVENT_ERROR, Module, $"Run WTW Wafer clean recipe" + _wtwCleanRecipe + " failed");
                                    Status = ModuleStatus.Idle;
                                    _wtwCleanRecipe = string.Empty;
                                }
                            }
                        }
                        break;
                    case ModuleStatus.Processing:
                        {
                            var wafer = WaferManager.Instance.GetWafer(Module, 0);
                            // Processing ends when the wafer record in slot 0 is marked Processed.
                            // _wafer.Return then points the wafer's destination back to its source
                            // slot and marks its moving state Ended.
                            if (!wafer.IsEmpty && wafer.ProcessState == Torrozo.Core.Common.EnumWaferProcessStatus.Processed)
                            {
                                _wafer.Return();
                                Status = ModuleStatus.Idle;
                            }
                        }
                        break;
                    case ModuleStatus.PreJobClean:
                        // Clearing the recipe here is what lets IsPreJobCleanDone report true once
                        // the queue holds no PreJobClean entry.
                        _preJobCleanRecipe = string.Empty;
                        Status = ModuleStatus.Idle;
                        break;
                    case ModuleStatus.PostJobClean:
                        _postJobCleanRecipe = string.Empty;
                        // After a post-job clean, only a queued pre-job clean with a recipe
                        // follows; any other dequeued entry is dropped and the PM goes Idle.
                        if (_pendingCleanTask.Count > 0)
                        {
                            var cleanType = _pendingCleanTask.Dequeue();
                            if (cleanType == CleanType.PreJobClean && !string.IsNullOrWhiteSpace(_preJobCleanRecipe))
                            {
                                Status = ModuleStatus.WaitPreJobClean;
                            }
                            else
                            {
                                Status = ModuleStatus.Idle;
                            }
                        }
                        else
                        {
                            Status = ModuleStatus.Idle;
                        }
                        break;
                    case ModuleStatus.WTWClean:
                        // After a WTW clean, the next queued job clean with a recipe follows. The
                        // WTW recipe is cleared on either path.
                        if (_pendingCleanTask.Count > 0)
                        {
                            var cleanType = _pendingCleanTask.Dequeue();
                            if (cleanType == CleanType.PostJobClean && !string.IsNullOrWhiteSpace(_postJobCleanRecipe))
                            {
                                Status = ModuleStatus.WaitPostJobClean;
                            }
                            else if (cleanType == CleanType.PreJobClean && !string.IsNullOrWhiteSpace(_preJobCleanRecipe))
                            {
                                Status = ModuleStatus.WaitPreJobClean;
                            }
                        }
                        else
                        {
                            Status = ModuleStatus.Idle;
                        }
                        _wtwCleanRecipe = string.Empty;
                        break;
                    case ModuleStatus.IdleClean:
                        Status = ModuleStatus.Idle;
                        break;
                    case ModuleStatus.StartProcess:
                        {
                            // In ATM mode StartProcess moves to Processing while the scheduler is
                            // still idle, without waiting for it to report busy.
                            if(RouteManager.IsATMMode)
                            {
                                Status = ModuleStatus.Processing;
                            }                            
                        }
                        break;
                }
            }
            else
            {
                // A busy scheduler confirms that the action started by the matching Wait step is
                // now running.
                switch (Status)
                {
                    case ModuleStatus.StartProcess:
                        Status = ModuleStatus.Processing;
                        break;
                    case ModuleStatus.StartIdleClean:
                        Status = ModuleStatus.IdleClean;
                        break;
                    case ModuleStatus.StartPreJobClean:
                        Status = ModuleStatus.PreJobClean;
                        break;
                    case ModuleStatus.StartPostJobClean:
                        Status = ModuleStatus.PostJobClean;
                        break;
                    case ModuleStatus.StartWTWClean:
                        Status = ModuleStatus.WTWClean;
                        break;
                }
            }

            return RState.Running;
        }

        public override void WaferArrived(WaferTask wafer, int slot)
        {
            _wafer = wafer;
            // WaitProcess makes the next idle-scheduler Run raise the arrival event and begin
            // processing.
            Status = ModuleStatus.WaitProcess;
        }

        public override void WaferLeaved(WaferTask wafer, int slot)
        {
            // A WTW clean is chosen when the departing wafer has a WTW recipe and the queue head
            // is not PostJobClean. For example, with queue [PostJobClean], a recipe set and a WTW
            // recipe present, the post-job clean is taken and the WTW clean is skipped.
            if (!string.IsNullOrWhiteSpace(_wafer.wtwCleanRecipe.Trim()) &&
                (_pendingCleanTask.Count == 0 || _pendingCleanTask.First() != CleanType.PostJobClean))
            {
                Status = ModuleStatus.WaitWTWClean;
                _wtwCleanRecipe = _wafer.wtwCleanRecipe;
            }
            else
            {
                if (_pendingCleanTask.Count > 0)
                {
                    var cleanType = _pendingCleanTask.Dequeue();
                    if (cleanType == CleanType.PostJobClean && !string.IsNullOrWhiteSpace(_postJobCleanRecipe))
                    {
                        Status = ModuleStatus.WaitPostJobClean;
                    }
                    else if (cleanType == CleanType.PreJobClean && !string.IsNullOrWhiteSpace(_preJobCleanRecipe))
                    {
                        Status = ModuleStatus.WaitPreJobClean;
                    }
                }
            }
            _wafer = null;
        }

        public void InvokePreJobClean(string preJobClean)
        {
            // Each call overwrites the stored recipe and enqueues one more PreJobClean entry.
            this._preJobCleanRecipe = preJobClean;
            _pendingCleanTask.Enqueue(CleanType.PreJobClean);
        }

        public bool IsPreJobCleanDone()
        {
            // Done means no PreJobClean entry is still queued and the recipe has been cleared by
            // completion or by a failed start.
            return !_pendingCleanTask.Contains(CleanType.PreJobClean) && string.IsNullOrWhiteSpace(_preJobCleanRecipe);
        }

        public void InvokePostJobClean(string postJobClean)
        {
            this._postJobCleanRecipe = postJobClean;
            _pendingCleanTask.Enqueue(CleanType.PostJobClean);
        }

        public bool IsPostJobCleanDone()
        {
            // Same rule as the pre-job check, using the post-job queue entries and recipe.
            return !_pendingCleanTask.Contains(CleanType.PostJobClean) && string.IsNullOrWhiteSpace(_postJobCleanRecipe);
        }
    }
}
