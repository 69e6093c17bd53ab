/*
 * Schedules one process module for the router, using a start-then-poll pattern. Each start method
 * records which task is running, asks the PM entity to begin it and keeps the token the entity
 * returns. CheckTaskDone later polls that token and the module state, logs the task when it
 * finishes and clears it back to None. Only one task is tracked at a time, so a new start
 * overwrites the previous one. In ATM mode processing is replaced by a timed delay, and idle
 * cleaning runs once enough hours or wafers have passed, with its counters kept in system config.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Torrozo.Core.Common;
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.RecipeCenter;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using Torrozo.Sorter.Common;
using MECF.Framework.Common.DataCenter;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.Schedulers;
using MECF.Framework.Common.SubstrateTrackings;
using Venus_Core;
using Venus_RT.Devices;
using Venus_RT.Modules;
using Venus_RT.Modules.PMs;

namespace Venus_RT.Scheduler
{
    public class SchedulerPM : SchedulerModule
    {
        /// <summary>
        /// Values match the integer stored in the IdleClean.Option config item; any other value
        /// leaves RunIdleCleanTask doing nothing.
        /// </summary>
        enum IdleCleanOpt
        {
            TimeOpt = 1,
            WaferCountOpt
        }

        private PMEntity _entity;

        /// <summary>
        /// A module counts as available only when it is idle, included, online (or routing is not
        /// in auto mode) and its current task is finished. Reading it calls CheckTaskDone, which
        /// can log a finished task and reset it to None.
        /// </summary>
        public override bool IsAvailable
        {
            get
            {
                if (_entity.IsIdle && _entity.IsInclude)
                {
                    return (_entity.IsOnline || !RouteManager.Instance.IsAutoMode) && CheckTaskDone();
                }
                return false;
            }
        }

        public override bool IsOnline
        {
            get
            {
                return (_entity != null) && _entity.IsOnline;
            }
        }

        public override bool IsError => _entity.IsError;

        public override bool IsIdle => _entity.IsIdle;

        public override bool IsVac => _entity.IsVac;
        public override bool IsAtm => _entity.IsAtm;

        public override int TimeToReady
        {
            get
            {
                if (RouteManager.IsATMMode)
                {
                    // Remaining milliseconds of the simulated process, clamped at zero: with a 30
                    // s delay and 12,500 ms elapsed this gives 17,500, and past 30 s it gives 0.
                    int ret = _atmModePMDelayTime * 1000 - (int)_timerProcess.ElapsedMilliseconds;
                    return ret >= 0 ? ret : 0;
                }

                if (!this.IsOnline || !this.IsInclude)
                    return int.MaxValue / 2;

                return _entity.TimeToReady;
            }
        }

        public override bool IsInclude { get { return _entity.IsInclude; } }

        private ModuleName _taskRobot;
        private EnumTransferType _taskTransferType;
        private Hand _taskBlade;
        private int _taskSlot;
        private JetPMBase _pm;

        /// <summary>
        /// Token of the last request sent to the entity; the start methods treat a returned value
        /// of 268435441 as a failed request and return false.
        /// </summary>
        private int _entityTaskToken = 268435441;

        public TaskType Task => _task;
        public float Temperature => _entity.ChamberTemperature;

        public JetChamber ChamberType
        {
            get { return _entity.ChamberType; }
        }

        #region 1. Task Completion Time
        /// <summary>
        /// Times the ATM-mode delayed process; restarted in Process and read by TimeToReady and
        /// CheckTaskDone.
        /// </summary>
        Stopwatch _timerProcess = new Stopwatch();
        #endregion

        /// <summary>
        /// Looks up the PM entity and device for this chamber, hooks the wafer-arrived event so
        /// that an arriving wafer starts processing, and loads the idle-clean settings.
        /// </summary>
        public SchedulerPM(ModuleName chamber) : base(chamber.ToString())
        {
            _entity = RouteManager.Instance.GetPM(chamber);
            _pm = DEVICE.GetDevice<JetPMBase>(Module.ToString());

            EventWaferArrived += WaferArrived;

            LoadIdleCleanOpt();
        }

        public void InitClean()
        {
        }

        public override bool IsReadyForPick(ModuleName robot, int slot, Hand blade)
        {
            // Pick readiness needs both the entity's transfer readiness and a wafer in the slot;
            // place readiness below needs an empty slot instead.
            return _entity.IsPrepareTransferReady(robot, EnumTransferType.Pick, slot, blade) && WaferManager.Instance.CheckHasWafer(ModuleHelper.Converter(_module), slot);
        }

        public override bool IsReadyForPlace(ModuleName robot, int slot, Hand blade)
        {
            return _entity.IsPrepareTransferReady(robot, EnumTransferType.Place, slot, blade) && WaferManager.Instance.CheckNoWafer(ModuleHelper.Converter(_module), slot);
        }

        #region 2. 重载工作函数（Pick等）
        public bool IsTemperatureReady(float temp)
        {
            // True when chamber temperature is strictly within the configured tolerance of the
            // target; with tolerance 5 and target 100, 95.1 passes and 95 does not.
            return Math.Abs(Temperature - temp) < SC.GetValue<double>("System.MaxTemperatureToleranceTransferWafer");
        }

        /// <summary>
        /// Matches only a pending transfer preparation for the same robot, slot and transfer type;
        /// the blade is not compared.
        /// </summary>
        public bool IsPrepareTransfer(ModuleName robot, EnumTransferType type, int slot)
        {
            return _task == TaskType.PrepareTransfer && _taskRobot == robot && _taskSlot == slot && _taskTransferType == type;
        }

        /// <summary>
        /// Records the task parameters before invoking the entity so that CheckTaskDone can check
        /// readiness for the same robot, slot and type. The log shows slots one-based, so slot 0
        /// appears as slot 1.
        /// </summary>
        public override bool PrepareTransfer(ModuleName robot, EnumTransferType type, int slot)
        {
            _task = TaskType.PrepareTransfer;
            _taskRobot = robot;
            _taskSlot = slot;
            _taskTransferType = type;

            _entityTaskToken = _entity.InvokePrepareTransfer(robot, type, slot);

            LogTaskStart(_task, $"{robot} {type} slot {slot + 1}");

            return _entityTaskToken != 268435441;
        }

        /// <summary>
        /// Works like the three-argument form but also records the blade that CheckTaskDone checks,
        /// and passes a target temperature to the entity.
        /// </summary>
        public bool PrepareTransfer(ModuleName robot, EnumTransferType type, int slot, float temp, Hand blade)
        {
            _task = TaskType.PrepareTransfer;
            _taskRobot = robot;
            _taskSlot = slot;
            _taskBlade = blade;
            _taskTransferType = type;

            _entityTaskToken = _entity.InvokePrepareTransfer(robot, type, slot, temp);

            LogTaskStart(_task, $"{robot} {type} slot {slot + 1}");

            return _entityTaskToken != 268435441;
        }

        public bool PrepareTransfer(ModuleName robot, EnumTransferType type, int slot, float temp, Hand blade, WaferSize size)
        {
            _task = TaskType.PrepareTransfer;
            _taskRobot = robot;
            _taskSlot = slot;
            _taskBlade = blade;
            _taskTransferType = type;

            _entityTaskToken = _entity.InvokePrepareTransfer(robot, type, slot, temp, size);

            LogTaskStart(_task, $"{robot} {type} slot {slot + 1}, {size}");

            return _entityTaskToken != 268435441;
        }


        /// <summary>
        /// Stops waiting on the robot transfer first, then asks the entity to finish the transfer;
        /// the task is done as soon as the entity acknowledges the token.
        /// </summary>
        public override bool PostTransfer(ModuleName robot, EnumTransferType type, int slot)
        {
            StopWaitTransfer(robot);
            _task = TaskType.PostTransfer;
            _taskRobot = robot;
            _taskSlot = slot;
            _taskTransferType = type;

            _entityTaskToken = _entity.InvokePostTransfer(robot, type, slot);

            LogTaskStart(_task, $"{robot} {type} slot {slot + 1}");

            return _entityTaskToken != 268435441;
        }

        public override bool PostTransfer(ModuleName robot)
        {
            StopWaitTransfer(robot);
            _task = TaskType.PostTransfer;
            _taskRobot = robot;
            // Slot and transfer type come from the in-transfer values held by the base scheduler,
            // not from parameters.
            _taskSlot = _inTransferSlot;
            _taskTransferType = _inTransferType;

            _entityTaskToken = _entity.InvokePostTransfer(robot, _inTransferType, _inTransferSlot);

            LogTaskStart(_task, $"{robot} {_inTransferType} slot {_inTransferSlot + 1}");

            return _entityTaskToken != 268435441;
        }

        #region various process
        /// <summary>
        /// needWafer only feeds the log text. In ATM mode the entity is not called: the delay is
        /// read from config, the timer restarts and the wafer in slot 0 is marked in process, and
        /// CheckTaskDone decides completion by elapsed time.
        /// </summary>
        public override bool Process(string recipeName, bool isCleanRecipe, RecipeType recipeType, WaferInfo wafer)
        {
            bool needWafer = recipeType == RecipeType.Clean ? false : true;
            _task = TaskType.Process;
            LogTaskStart(TaskType.Process, $"recipe: {recipeName}, clean: {isCleanRecipe}, with wafer: {needWafer}");

            if (RouteManager.IsATMMode)
            {
                _atmModePMDelayTime = SC.GetValue<int>("System.ATMCyclePMDelayTime");
                _timerProcess.Restart();
                LOG.Write(eEvent.INFO_PM_PROCESS, Module, $"System run in ATM mode, process skipped, delay {_atmModePMDelayTime} seconds");
                WaferManager.Instance.UpdateWaferProcessStatus(Module, 0, EnumWaferProcessStatus.InProcess);

                return true;
            }

            // Clean recipes go to the entity's clean request with an empty second argument.
            // Production recipes use the wafer's origin, so wafer must not be null on that path.
            if (isCleanRecipe)
            {
                _entityTaskToken = _entity.InvokeClean(recipeName, "", RecipeType.Clean);
            }
            else
            {
                _entityTaskToken = _entity.InvokeProcess(recipeName, wafer.WaferOrigin, RecipeType.Process);
            }

            return _entityTaskToken != 268435441;
        }

        /// <summary>
        /// Stores the target so that CheckTaskDone requires both the entity's acknowledgement and
        /// the temperature being within tolerance of it.
        /// </summary>
        public override bool Preheating(float temperature)
        {
            _task = TaskType.Heating;
            _paramTemp = temperature;
            _entityTaskToken = _entity.InvokePreHeat(temperature);
            LogTaskStart(TaskType.Heating, $"preheat to {temperature}");

            return _entityTaskToken != 268435441;
        }

        #endregion
        /// <summary>
        /// Polls completion of the current task without blocking. A task found done is logged and
        /// reset to None, so later calls return true through the None case until a new task starts.
        /// </summary>
        public bool CheckTaskDone()
        {
            bool ret = false;
            switch (_task)
            {
                case TaskType.None:
                    ret = true;
                    break;
                case TaskType.PrepareTransfer:
                    // A ForceFinger transfer is checked for readiness as a Pick, using the
                    // recorded blade.
                    ret = _entity.CheckAcked(_entityTaskToken) && _entity.IsPrepareTransferReady(_taskRobot, _taskTransferType == EnumTransferType.ForceFinger ? EnumTransferType.Pick : _taskTransferType, _taskSlot, _taskBlade);
                    break;
                case TaskType.PostTransfer:
                    ret = _entity.CheckAcked(_entityTaskToken);
                    break;
                case TaskType.Heating:
                    ret = _entity.CheckAcked(_entityTaskToken) && IsTemperatureReady(_paramTemp);
                    break;
                case TaskType.Process:
                case TaskType.IdlePurgeProcess:
                case TaskType.IdleCleanProcess:
                case TaskType.PreJobProcess:
                case TaskType.CompleteJobProcess:
                    if (RouteManager.IsATMMode)
                    {
                        // In ATM mode a process finishes once the configured delay has passed and
                        // the entity is idle; the wafer in slot 0 is then marked complete.
                        ret = _timerProcess.ElapsedMilliseconds > _atmModePMDelayTime * 1000 && _entity.IsIdle;
                        if (ret)
                        {
                            WaferManager.Instance.UpdateWaferProcessStatus(Module, 0, EnumWaferProcessStatus.Complete);
                        }
                    }
                    else
                    {
                        ret = _entity.CheckAcked(_entityTaskToken) && _entity.IsIdle;
                    }
                    break;
                case TaskType.Pick:
                    break;
                case TaskType.Place:
                    break;
                case TaskType.PickAndPlace:
                    break;
                case TaskType.Preprocess:
                    break;
                case TaskType.PostProcess:
                    break;
            }

            if (ret && _task != TaskType.None)
            {
                LogTaskDone(_task, "");
                _task = TaskType.None;
            }

            return ret;
        }

        public bool Monitor()
        {
            return true;
        }

        public void SetPMAuto()
        {
            _entity.SetAuto();
        }

        /// <summary>
        /// Idle purge and the three clean helpers below all send the recipe as a clean request and
        /// differ only in the task type they record and log.
        /// </summary>
        public bool IdlePurgeProcess(string recipeName)
        {
            _task = TaskType.IdlePurgeProcess;
            _entityTaskToken = _entity.InvokeClean(recipeName, "", RecipeType.Clean);
            LogTaskStart(TaskType.IdlePurgeProcess, $"recipe: {recipeName}, clean: {false}, with wafer: {false}");

            return _entityTaskToken != 268435441;
        }

        public bool IdleCleanProcess(string recipeName)
        {
            _task = TaskType.IdleCleanProcess;
            _entityTaskToken = _entity.InvokeClean(recipeName, "", RecipeType.Clean);
            LogTaskStart(TaskType.IdleCleanProcess, $"recipe: {recipeName}, clean: {true}, with wafer: {false}");

            return _entityTaskToken != 268435441;
        }

        public void PreJobClean()
        {
        }

        public bool PreJobProcess(string recipeName)
        {
            _task = TaskType.PreJobProcess;
            _entityTaskToken = _entity.InvokeClean(recipeName, "", RecipeType.Clean);
            LogTaskStart(TaskType.PreJobProcess, $"recipe: {recipeName}, clean: {true}, with wafer: {false}");
            return _entityTaskToken != 268435441;
        }

        public bool CompleteJobProcess(string recipeName)
        {
            _task = TaskType.CompleteJobProcess;
            _entityTaskToken = _entity.InvokeClean(recipeName, "", RecipeType.Clean);
            LogTaskStart(TaskType.CompleteJobProcess, $"recipe: {recipeName}, clean: {true}, with wafer: {false}");

            return _entityTaskToken != 268435441;
        }
        #endregion
        //event handler
        private void WaferArrived(object sender, EventArgs e)
        {
            // Starts a production process for the wafer in slot 0, using the recipe its process
            // job's sequence names for this module. It logs an error and does nothing when the PM
            // is empty or the recipe name is empty.
            if (WaferManager.Instance.CheckHasWafer(Module, 0))
            {
                WaferInfo waferInfo = WaferManager.Instance.GetWafer(Module, 0);
                string recipeName = waferInfo.ProcessJob.Sequence.GetRecipe(Module);
                if (recipeName.Length <= 0)
                {
                    LOG.Write(eEvent.ERR_PM_SCHEDULER, Module, "Cannot run process as get recipe failed.");
                    return;
                }

                Process(recipeName, false, RecipeType.Process, waferInfo);

            }
            else
            {
                LOG.Write(eEvent.ERR_PM_SCHEDULER, Module, "Cannot run process as PM is empty");

            }
        }

        public override void ResetTask()
        {
            _entity.ResetRecipeTime();
            base.ResetTask();
        }
        #region Private clean
        /// <summary>
        /// Idle-clean state: the recipe name, the time of the last processed wafer or clean, the
        /// option with its hour and wafer-count set points, and the wafers processed since the last
        /// clean.
        /// </summary>
        string _idleCleanRecipe = "";
        DateTime _lastRunTime;

        int _idleCleanOpt;
        int _idleCleanHourSetPoint;

        int _idleCleanWaferSetPoint;
        int _idleCleanWaferCount;

        float _paramTemp;

        int _atmModePMDelayTime = 0;
        /// <summary>
        /// Reads the idle-clean settings from per-module config keys. A saved last-run time longer
        /// than 10 characters is parsed. A shorter or unparseable value is replaced by now and
        /// written back, so the hour count restarts from load time.
        /// </summary>
        void LoadIdleCleanOpt()
        {
            _idleCleanOpt = SC.GetValue<int>($"{Module}.IdleClean.Option");

            _idleCleanHourSetPoint = SC.GetValue<int>($"{Module}.IdleClean.IdleCleanTime");

            _idleCleanWaferSetPoint = SC.GetValue<int>($"{Module}.IdleClean.IdleCleanWaferCount");
            _idleCleanWaferCount = SC.GetValue<int>($"{Module}.IdleClean.WaferCountSinceLastClean");
            _idleCleanRecipe = SC.GetStringValue($"{Module}.IdleClean.IdleCleanRecipe");

            string strTime = SC.GetStringValue($"{Module}.IdleClean.LastRunTime");
            if (strTime.Length > 10)
            {
                try
                {
                    _lastRunTime = DateTime.Parse(strTime);
                }
                catch
                {
                    strTime = string.Empty;
                }
            }

            if (strTime.Length <= 10)
            {
                _lastRunTime = DateTime.Now;
                SC.SetItemValueFromString($"{Module}.IdleClean.LastRunTime", _lastRunTime.ToString());
            }

            // If the clean recipe file exists but does not load as a recipe, the idle-clean recipe
            // name is cleared; a missing file leaves the name as configured.
            string fullPath = Path.Combine("Recipes", Module.ToString(), "Clean", _idleCleanRecipe + ".rcp");
            if (File.Exists(fullPath))
            {
                string recipeContent = RecipeFileManager.Instance.LoadRecipeByPath(fullPath);
                if (Recipe.Load(recipeContent) == null)
                {
                    _idleCleanRecipe = string.Empty;
                }
            }
        }

        /// <summary>
        /// Runs once per finished wafer: moving the last-run time to now restarts the hour-based
        /// count, and the wafer count goes up by one.
        /// </summary>
        public void WaferProcessDone()
        {
            _lastRunTime = DateTime.Now;
            SC.SetItemValueFromString($"{Module}.IdleClean.LastRunTime", _lastRunTime.ToString());
            _idleCleanWaferCount++;
            // Written to the WaferCountSinceLastClean key, which LoadIdleCleanOpt reads back as
            // the running count.
            SC.SetItemValue($"{Module}.IdleClean.WaferCountSinceLastClean", _idleCleanWaferCount);
        }

        /// <summary>
        /// Restarts both idle-clean measures after a clean: the last-run time becomes now and the
        /// wafer count returns to 0, and both are saved to config.
        /// </summary>
        void ResetIdleCleanCounter()
        {
            _lastRunTime = DateTime.Now;
            SC.SetItemValueFromString($"{Module}.IdleClean.LastRunTime", _lastRunTime.ToString());
            _idleCleanWaferCount = 0;
            SC.SetItemValue($"{Module}.IdleClean.WaferCountSinceLastClean", _idleCleanWaferCount);
        }

        /// <summary>
        /// Starts the idle clean when the selected option's threshold is reached, and resets the
        /// counters right after starting it. With the time option, set point 4 and a last run 5
        /// hours ago, 5 &gt;= 4 so the clean runs; with the wafer option and set point 25, it runs
        /// once the count reaches 25.
        /// </summary>
        public bool RunIdleCleanTask()
        {
            if (_idleCleanOpt == (int)IdleCleanOpt.TimeOpt)
            {
                var span = DateTime.Now - _lastRunTime;
                if (span.TotalHours >= _idleCleanHourSetPoint)
                {
                    Process(_idleCleanRecipe, true, RecipeType.Clean, null);
                    ResetIdleCleanCounter();
                    return true;
                }
            }
            else if (_idleCleanOpt == (int)IdleCleanOpt.WaferCountOpt)
            {
                if (_idleCleanWaferCount >= _idleCleanWaferSetPoint)
                {
                    Process(_idleCleanRecipe, true, RecipeType.Clean, null);
                    ResetIdleCleanCounter();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Loads the named clean recipe from the module's Clean recipe folder. Empty content
        /// returns false without a log, and content that does not parse logs an error and returns
        /// false. Otherwise the clean is started through Process.
        /// </summary>
        public bool RunJobCleanTask(string jobCleanRecipe)
        {
            string fullPath = Path.Combine("Recipes", Module.ToString(), "Clean", jobCleanRecipe + ".rcp");
            string content = RecipeFileManager.Instance.LoadRecipeByPath(fullPath);
            if (content.Length == 0)
            {
                return false;
            }

            if (Recipe.Load(content) == null)
            {
                LOG.Write(eEvent.ERR_RECIPE_FILE_LOAD_FAIL, Module, "Loading clean recipe: " + fullPath + " failed");
                return false;
            }

            return Process(jobCleanRecipe, true, RecipeType.Clean, null);
        }

        #endregion
    }
}
