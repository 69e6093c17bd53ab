using Torrozo.Core.Common;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.Util;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.SubstrateTrackings;
using System;
using Venus_Core;
using Venus_RT.Scheduler;

namespace Venus_RT.Modules
{
    /// <summary>
    /// Base per-station task: turns its scheduler's state into a ModuleStatus and gives idle and
    /// busy timings for the routing.
    /// </summary>
    public class ModuleTask
    {
        /// <summary>
        /// counter of the idle time of the module
        /// </summary>
        protected DateTime _moduleTimer;
        /// <summary>
        /// Never set here, so BusyLastTime comes out negative (for example −12 after 12 s busy)
        /// unless a subclass sets this value.
        /// </summary>
        private int _currentActionTime = 0;

        /// <summary>
        /// whether current module is module available(Wafer allowed to enter)
        /// and no any remainning task, even no wafer and no schedule task
        /// </summary>
        public virtual bool IsIdle
        {
            get
            {
                return (Status == ModuleStatus.Idle);
            }
        }

        /// <summary>
        /// whether current module has wafer
        /// </summary>
        public virtual bool HasWafer
        {
            get
            {
                return WaferManager.Instance.CheckHasWafer(Module, 0);
            }
        }

        /// <summary>
        /// Idle time for following module task
        /// 0 for busy module
        /// </summary>
        public virtual int IdleTime
        {
            get
            {
                // _moduleTimer is only set in the constructor in this code, so this counts from
                // creation, not from the last status change.
                return (Status == ModuleStatus.Idle) ? (int)(DateTime.Now - _moduleTimer).TotalSeconds : 0;
            }
        }

        /// <summary>
        /// Busy time for following module task
        /// 0 for idle module
        /// </summary>
        public virtual int BusyTime
        {
            get { return (Status != ModuleStatus.Idle) ? (int)(DateTime.Now - _moduleTimer).TotalSeconds : 0; }
        }

        /// <summary>
        /// Busy time remaining for following module task
        /// 0 for idle module
        /// </summary>
        public virtual int BusyLastTime
        {
            get
            {
                if (Status == ModuleStatus.Idle)
                {
                    return 0;
                }

                return _currentActionTime - BusyTime;
            }
        }

        /// <summary>
        /// the time in seconds to ready before execute the first step of job,
        /// will not have ready status unless it's True
        /// </summary>
        public virtual int TimeToReady
        {
            // int.MaxValue / 2 stands for "not ready" and leaves room to add to it without
            // overflow.
            get { return Scheduler.IsAvailable ? 0 : int.MaxValue / 2; }
        }

        /// <summary>
        /// module name of current task
        /// </summary>
        public ModuleName Module { get; }

        /// <summary>
        /// Status of current task
        /// </summary>
        public ModuleStatus Status { get; set; }

        /// <summary>
        /// Scheduler of current module
        /// </summary>
        public SchedulerModule Scheduler { get; }

        /// <summary>
        /// Number of Wafer of current task can hold, available for LL, TM robot
        /// </summary>
        public virtual int SlotNum { get; protected set; }

        /// <summary>
        /// construct function of ModuleTask, which binds the scheduler of the module
        /// </summary>
        /// <param name="mod"></param>
        public ModuleTask(ModuleName mod)
        {
            Module = mod;
            Scheduler = TransferModule.Instance.GetScheduler(mod);
            SlotNum = 1;

            _moduleTimer = DateTime.Now;
        }

        /// <summary>
        /// routine function of current module
        /// </summary>
        /// <returns></returns>
        public virtual RState Run()
        {
            // The base task knows only Idle or Error; subclasses keep their own finer states.
            Status = Scheduler.IsAvailable ? ModuleStatus.Idle : ModuleStatus.Error;
            return RState.Running;
        }

        #region Run as wafer arrive and leave

        /// <summary>
        /// called by WTM when wafer arrive on current Module
        /// </summary>
        /// <param name="wafer">the wafer which will arrive</param>
        /// <param name="slot">target slot for the wafer to arrive</param>
        public virtual void WaferArrived(WaferTask wafer, int slot)
        {

        }

        /// <summary>
        /// called by WTM when wafer leave the current module
        /// </summary>
        /// <param name="wafer">the wafer which will leave</param>
        /// <param name="slot">current slot for the wafer leaving</param>
        public virtual void WaferLeaved(WaferTask wafer, int slot)
        {

        }
        #endregion

        public virtual void ResetTask()
        {
            
        }
    }
}
