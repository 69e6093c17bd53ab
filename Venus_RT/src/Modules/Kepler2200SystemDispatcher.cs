/*
 * Implements a cycle scheduler (ICycle) for the Kepler2200 system. The constructor reads robot arm
 * options and load lock slot counts from system configuration, calls InitModules, and publishes
 * process job names and per-load-port job and cycle figures to the data center. Each published
 * lambda reads the field at query time, so it always reports the object currently held by that
 * field. Start refuses to run with duplicated wafers, rereads configuration, calls Clear and
 * resets the per-load-port counters. Monitor is then polled and drives RunWaferTask,
 * RunModuleTasks, RoutingATMWafers, RoutingVacWafers and epilogue in that order, returning
 * _cycleState.
 */
using Torrozo.Core.Common;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using MECF.Framework.Common;
using MECF.Framework.Common.CommonData;
using MECF.Framework.Common.DBCore;
using MECF.Framework.Common.Device.Bases;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.IOCore;
using MECF.Framework.Common.Jobs;
using MECF.Framework.Common.Schedulers;
using MECF.Framework.Common.SubstrateTrackings;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media.Effects;
using Venus_Core;
using Venus_RT.Devices;
using Venus_RT.Modules;
using Venus_RT.Scheduler;

namespace Venus_RT.Modules
{
    partial class Kepler2200SystemDispatcher : ICycle

    {
        private SchedulerFACallback _faCallback;
        private Venus_RT.Modules.Schedulers.SchedulerDBCallback _dbCallback;
        private int _efemRobotSingleArmOption;
        private int _tmRobotSingleArmOption;
        private int _tmRobotPriorityArm;
        public Kepler2200SystemDispatcher()
        {
            _faCallback = new SchedulerFACallback();
            _dbCallback = new Venus_RT.Modules.Schedulers.SchedulerDBCallback();
            _efemRobotSingleArmOption = SC.GetValue<int>("EFEM.SingleArmOption");
            _tmRobotSingleArmOption = SC.GetValue<int>("TM.SingleArmOption");
            // These assignments replace the initializer value of 4 on the readonly fields, which
            // C# permits only inside a constructor.
            _LLASlotNumber = SC.GetValue<int>("LLA.SlotNumber");
            _LLBSlotNumber = SC.GetValue<int>("LLB.SlotNumber");
            _tmRobotSingleArmOption = SC.GetValue<int>("TM.SingleArmOption");
            _tmRobotPriorityArm = SC.GetValue<int>("TM.TMRobotPriorityArm");
            // InitModules runs before any subscription, so the module task table that the robot
            // status properties read from is filled during construction.
            InitModules();
            // The job list is copied with ToArray before projecting, so the Select runs over a
            // snapshot rather than over _lstProcessJobs itself.
            DATA.Subscribe("Scheduler.PjIdList", () => _lstProcessJobs.ToArray().ToList().Select(x => x.InnerId.ToString()).ToList());
            DATA.Subscribe("Scheduler.PjNameList", () => _lstProcessJobs.ToArray().ToList().Select(x => x.LotName.ToString()).ToList());

            // Each iteration's lambdas capture their own lp, so each subscription reads its own
            // load port's entry. Seeding the control job entry with null means the key exists
            // before any job is assigned.
            foreach (ModuleName lp in new List<ModuleName> { ModuleName.LoadPort1, ModuleName.LoadPort2, ModuleName.LoadPort3 })
            {
                _loadportControlJobDic[lp.ToString()] = null;
                DATA.Subscribe(string.Format("{0}.CurrentControlJob", lp), () => _loadportControlJobDic[lp.ToString()], SubscriptionAttribute.FLAG.IgnoreSaveDB);
                // These lambdas read the dictionary field when queried. Start later replaces these
                // dictionaries with new instances, and the subscriptions then read the new ones
                // without re-subscribing.
                DATA.Subscribe(string.Format("{0}.CycledCount", lp), () => _lpCycleCount[lp], SubscriptionAttribute.FLAG.IgnoreSaveDB);
                DATA.Subscribe(string.Format("{0}.CycledWafer", lp), () => _lpCycleWafer[lp], SubscriptionAttribute.FLAG.IgnoreSaveDB);
                DATA.Subscribe(string.Format("{0}.CycleSetPoint", lp), () => _lpCycleSP[lp], SubscriptionAttribute.FLAG.IgnoreSaveDB);
                DATA.Subscribe(string.Format("{0}.Throughput", lp), () => _lpThroughput[lp], SubscriptionAttribute.FLAG.IgnoreSaveDB);
            }

            DATA.Subscribe("Scheduler.LP1.InUsingRecipe", () => LP1InUseRecipes);
            DATA.Subscribe("Scheduler.LP2.InUsingRecipe", () => LP2InUseRecipes);
            DATA.Subscribe("Scheduler.LP3.InUsingRecipe", () => LP3InUseRecipes);
            // Error interrupts are subscribed only in the DPS configuration. In any other
            // configuration ModuleErrorInterrupt is never attached here.
            if (RtInstance.ConfigType == ConfigType.DPS)
            {
                LOG.ModuleErrorInterrupt += ModuleErrorInterrupt;
            }
            // Every installed PM gets an end time one day before construction, so a lookup by any
            // installed PM key finds an entry even before that PM has finished a wafer.
            ModuleHelper.InstalledModules.ForEach(x => {
                if (ModuleHelper.IsPm(x)) {
                    _pmLastWaferEndTime.Add(x, DateTime.Now.AddDays(-1));
                }
            });
        }
        /// <summary>
        /// Reacts only when the reporting module appears in the PM list of some queued process
        /// job's sequence and the event is a PM or EFEM scrubber alarm. It then aborts routing for
        /// the whole system and logs a transfer stop naming the module. A module used by no process
        /// job is ignored, even for a scrubber alarm.
        /// </summary>
        private void ModuleErrorInterrupt(ModuleName pmname, Torrozo.Core.RT.Log.eEvent eEventid)
        {            
            List<ModuleName> modules = new List<ModuleName>();
            // PMs shared by several jobs are added more than once; this is harmless because the
            // list is used only for Contains.
            _lstProcessJobs.ForEach(x => x.Sequence.PMs.ForEach(m => modules.Add(m)));
            if (modules.Contains(pmname))
            {
                if (eEventid == eEvent.ERR_PM_SCRUBBER_ALARM || eEventid == eEvent.ERR_EFEM_SCRUBBER_ALARM) {
                    Singleton<RouteManager>.Instance.InvokeAbort(new object[] { ModuleName.System });
                    Torrozo.Core.RT.Log.LOG.Write(Torrozo.Core.RT.Log.eEvent.ERR_MODUEL_SET_TRANSFER_STOP, ModuleName.System, string.Format("{0} Scrubber Alarm ,Tranfer Stop", pmname));
                }
            }
        }

        private Dictionary<string, ControlJobInfo> _loadportControlJobDic = new Dictionary<string, ControlJobInfo>();
        /// <summary>
        /// Returns null in three cases: lp is not a load port, it has no entry, or its entry still
        /// holds the null seeded in the constructor.
        /// </summary>
        public ControlJobInfo GetLoadPortCurrentControlJob(ModuleName lp)
        {
            if (ModuleHelper.IsLoadPort(lp))
            {
                if (!_loadportControlJobDic.ContainsKey(lp.ToString()))
                {
                    return null;
                }
                else
                {
                    return _loadportControlJobDic[lp.ToString()];
                }
            }
            return null;
        }

        RState _cycleState;
        #region Running job
        /// <summary>
        /// control job control by stage
        /// </summary>
        List<ControlJobInfo> _lstControlJobs = new List<ControlJobInfo>();
        /// <summary>
        /// process job run by pm
        /// </summary>
        List<ProcessJobInfo> _lstProcessJobs = new List<ProcessJobInfo>();
        /// <summary>
        /// Holds control jobs in first-in, first-out order.
        /// </summary>
        Queue<ControlJobInfo> _qePollingJobs = new Queue<ControlJobInfo>();
        /// <summary>
        /// True while at least one control job is in the list, whatever its state.
        /// </summary>
        public bool HasJobRunning { get { return _lstControlJobs.Count > 0; } }
        #endregion

        #region Cycle Running wafer
        List<WaferTask> _lstWaferTasks = new List<WaferTask>();
        Dictionary<ModuleName, ModuleTask> _dictModuleTask = new Dictionary<ModuleName, ModuleTask>();
        Queue<WaferInfo> _qeReturnWafers = new Queue<WaferInfo>();
        // 用于指定缓存在LL A中的等待使用LLB Cooling的Wafer，此队列为先进先出队列
        Queue<Guid> _qeWaitInWafers = new Queue<Guid>();
        // 用于表达一个正在等待LLB冷却的LL模块，此队列为先进先出队列
        Queue<ModuleName> _qeWaitCoolingLLs = new Queue<ModuleName>();
        /// <summary>
        /// Each queued entry is one list of MoveItems for the EFEM robot; _curEfemAction holds the
        /// list currently being carried out. The TM queue and _curTmAction below pair up the same
        /// way.
        /// </summary>
        private Queue<List<MoveItem>> _efemSchdActions = new Queue<List<MoveItem>>();
        private Queue<List<MoveItem>> _tmSchdActions = new Queue<List<MoveItem>>();
        List<MoveItem> _curEfemAction = new List<MoveItem>();
        List<MoveItem> _curTmAction = new List<MoveItem>();
        /// <summary>
        /// Reads the robot state from the scheduler registered under ModuleName.Robot. The lookup
        /// needs InitModules to have added that key; otherwise the dictionary throws. The TM
        /// property reads the TMRobot key the same way.
        /// </summary>
        private RState _efemRobotStatus { get { return (_dictModuleTask[ModuleName.Robot].Scheduler as SchedulerEfemRobot).RobotStatus; } }
        private RState _tmRobotStatus { get { return (_dictModuleTask[ModuleName.TMRobot].Scheduler as Venus_RT.Modules.Schedulers.SchedulerTMRobot).RobotStatus; } }
        private readonly int _LLASlotNumber = 4;
        private readonly int _LLBSlotNumber = 4;
        Dictionary<ModuleName, int> _lpCycleWafer = new Dictionary<ModuleName, int>() {
            {ModuleName.LoadPort1,0},
            {ModuleName.LoadPort2,0},
            {ModuleName.LoadPort3,0}
        };
        Dictionary<ModuleName, int> _lpCycleCount = new Dictionary<ModuleName, int>()
        {
            {ModuleName.LoadPort1,0},
            {ModuleName.LoadPort2,0},
            {ModuleName.LoadPort3,0}
        };
        /// <summary>
        /// A cycle set point of 1 for each port is the default before any job sets it.
        /// </summary>
        Dictionary<ModuleName, int> _lpCycleSP = new Dictionary<ModuleName, int>()
        {
            {ModuleName.LoadPort1,1},
            {ModuleName.LoadPort2,1},
            {ModuleName.LoadPort3,1}
        };
        Dictionary<ModuleName, float> _lpThroughput = new Dictionary<ModuleName, float>() {
            {ModuleName.LoadPort1,0.0f},
            {ModuleName.LoadPort2,0.0f},
            {ModuleName.LoadPort3,0.0f}
        };
        /// <summary>
        /// One stopwatch per load port, separate from _cycleWatch, which times the whole schedule
        /// run.
        /// </summary>
        Dictionary<ModuleName, Stopwatch> _lpCycleWatch = new Dictionary<ModuleName, Stopwatch>()
        {
            {ModuleName.LoadPort1,new Stopwatch()},
            {ModuleName.LoadPort2,new Stopwatch()},
            {ModuleName.LoadPort3,new Stopwatch()}
        };
        Dictionary<ModuleName, List<Guid>> _preLotCleanMarks = new Dictionary<ModuleName, List<Guid>>();
        Dictionary<ModuleName, List<Guid>> _postLotCleanMarks = new Dictionary<ModuleName, List<Guid>>();
        #endregion
        #region Cycle common item
        //the cycle watch for schedule run time
        System.Diagnostics.Stopwatch _cycleWatch = new Stopwatch();
        SequenceLLInOutPath _LLInOutPath = SequenceLLInOutPath.InOut;
        List<ModuleName> _usingPMs = new List<ModuleName>();
        public SequenceLLInOutPath LLInOutPath => _LLInOutPath;
        public RState CycleState { get { return _cycleState; } }

        // 各个加载口正在使用的recipe，用于在Recipe Update检测来检查是否可以修改某个Recipe
        public List<string> LP1InUseRecipes = new List<string>();
        public List<string> LP2InUseRecipes = new List<string>();
        public List<string> LP3InUseRecipes = new List<string>();
        // 用于记录每个PM最后处理完成的Wafer的时间
        private Dictionary<ModuleName, DateTime> _pmLastWaferEndTime = new Dictionary<ModuleName, DateTime>();
        // 上一次提前预清洗等待的最大时间数量
        int _preCleanMaxIdleTime = 60;
        /// <summary>
        /// The value 40 is set here and nothing in this class changes it.
        /// </summary>
        private int _prePickFromLoadLock = 40;
        #endregion
        /// <summary>
        /// The duplicated-wafer check comes first. On failure it logs and returns Failed before any
        /// configuration or state is touched.
        /// </summary>
        public RState Start(params object[] objs)
        {
            if (Singleton<WaferManager>.Instance.HasDuplicatedWafer)
            {
                LOG.Write(eEvent.ERR_SCHEDULER_INIT, ModuleName.System, "System has dummy wafers, please verify all the wafer position, and delete the invalid wafer");
                return RState.Failed;
            }
            // Rereads the arm options, priority arm and pre-clean idle limit, so configuration
            // edits made since construction apply to this run. _preCleanMaxIdleTime keeps its
            // default of 60 only until this line runs.
            _efemRobotSingleArmOption = SC.GetValue<int>("EFEM.SingleArmOption");
            _tmRobotSingleArmOption = SC.GetValue<int>("TM.SingleArmOption");
            _tmRobotPriorityArm = SC.GetValue<int>("TM.TMRobotPriorityArm");
            _preCleanMaxIdleTime = SC.GetValue<int>("System.Job.PreCleanIdleMaxTime");
            // The schedule watch is stopped before Clear, so a watch from an earlier run is not
            // left counting into the new one.
            _cycleWatch.Stop();
            Clear();
            // The counters are replaced with new dictionaries rather than edited in place. Cycle
            // counts and throughput start again at zero, and set points return to 1 for every
            // port.
            _lpCycleWafer = new Dictionary<ModuleName, int>() {
            {ModuleName.LoadPort1,0},
            {ModuleName.LoadPort2,0},
            {ModuleName.LoadPort3,0}
            };
            _lpCycleCount = new Dictionary<ModuleName, int>()
        {
            {ModuleName.LoadPort1,0},
            {ModuleName.LoadPort2,0},
            {ModuleName.LoadPort3,0}
        };
            _lpCycleSP = new Dictionary<ModuleName, int>()
        {
            {ModuleName.LoadPort1,1},
            {ModuleName.LoadPort2,1},
            {ModuleName.LoadPort3,1}
        };
            _lpThroughput = new Dictionary<ModuleName, float>() {
            {ModuleName.LoadPort1,0.0f},
            {ModuleName.LoadPort2,0.0f},
            {ModuleName.LoadPort3,0.0f}
        };
            _lpCycleWatch = new Dictionary<ModuleName, Stopwatch>()
        {
            {ModuleName.LoadPort1,new Stopwatch()},
            {ModuleName.LoadPort2,new Stopwatch()},
            {ModuleName.LoadPort3,new Stopwatch()}
        };
            // Start reports Running as soon as the reset finishes; Monitor carries the run from
            // here.
            return RState.Running;
        }

        public RState Monitor()
        {
            // While any control job is in the Delete state, the whole scheduling pass is skipped
            // and Running is reported, so no wafer or robot work advances until that job leaves
            // the list.
            if (_lstControlJobs.Any(x => x.State == EnumControlJobState.Delete))
            {
                return RState.Running;
            }

            // The order matters: wafer tasks update first, then module tasks run, then atmospheric
            // and vacuum routing plan new moves, and epilogue runs last in the pass.
            RunWaferTask();
            RunModuleTasks();
            RoutingATMWafers();
            RoutingVacWafers();
            epilogue();

            return _cycleState;
        }   

        public void Abort()
        {
        }
    }
}
