/*
 * Holds the base scheduler model of one module and the event arguments that describe a wafer move.
 * A transfer starts with WaitTransfer, which sets the task to TransferTarget and saves the robot,
 * the transfer type and the slot. It ends with StopWaitTransfer, directly or through PostTransfer,
 * which clears the task and robot and stamps the saved slot's arrival time. Derived modules
 * override the readiness, processing and slot queries, whose base versions return true or empty
 * defaults.
 */
namespace Venus_RT.Scheduler
{
    using System;
    using System.Collections.Generic;

    using Torrozo.Core.RT.Log;
    using Torrozo.Core.Util;
    using Torrozo.Sorter.Common;

    using MECF.Framework.Common.Equipment;
    using MECF.Framework.Common.Schedulers;
    using MECF.Framework.Common.SubstrateTrackings;

    using Venus_Core;

    /// <summary>
    /// Names a move by source module and slot and by destination module and slot, for the arrival
    /// and leave handlers below.
    /// </summary>
    public class WaferMoveArgs : EventArgs
    {
        public ModuleName SrcModule { get; set; }
        public int SrcSlot { get; set; }

        public ModuleName DstModule { get; set; }
        public int DstSlot { get; set; }

        public WaferMoveArgs(ModuleName sourceModule, int sourceSlot, ModuleName dstModule, int dstSlot)
        {
            SrcModule = sourceModule;
            SrcSlot = sourceSlot;

            DstModule = dstModule;
            DstSlot = dstSlot;
        }
    }

    /// <summary>
    /// Base scheduler state for a module: its current task, the robot transfer it waits on, and
    /// per-slot wafer arrival times.
    /// </summary>
    public class SchedulerModule
    {
        public enum SlotStatus
        {
            ReadyIn,
            ReadOut,
            Busy
        }

        /// <summary>
        /// PrepareTransfer is fixed at 1 and each later member counts up by one, so Flip is 23; the
        /// base class itself only sets None and TransferTarget.
        /// </summary>
        public enum TaskType
        {
            None = 0,
            PrepareTransfer = 1,
            Pick,
            Place,
            PickAndPlace,
            PostTransfer,
            Preprocess,
            Process,
            PostProcess,
            IdlePurgeProcess,
            IdleCleanProcess,
            PreJobProcess,
            CompleteJobProcess,
            OpenCover,
            CloseCover,
            Load,
            Unload,
            Align,
            TransferTarget,
            Cooling,
            Heating,
            Map,
            Goto,
            Flip,
        }

        protected string _module;
        protected TaskType _task; // 当前模块的任务
        protected EnumTransferType _inTransferType;
        protected int _inTransferSlot;
        protected ModuleName _inProcessRobot;

        public EventHandler<WaferMoveArgs> EventWaferArrived;
        public EventHandler<WaferMoveArgs> EventWaferLeaved;

        /// <summary>
        /// Converts the stored name on every read rather than caching the result.
        /// </summary>
        public ModuleName Module => ModuleHelper.Converter(_module);


        /// <summary>
        /// These getter-only auto-properties have no setter, so in the base class they return false
        /// unless a subclass overrides them.
        /// </summary>
        public virtual bool IsAvailable { get; }
        public virtual bool IsOnline { get; }
        public virtual bool IsIdle { get; }
        public virtual bool IsError { get; }
        public virtual bool IsAtm => true;
        public virtual bool IsVac => false;

        public virtual bool IsInclude => true;

        public virtual Guid? LastPMWaferID { set; get; }

        /// <summary>
        /// Still returns the last slot after StopWaitTransfer, because that method does not clear
        /// it.
        /// </summary>
        public int InTransferSlot => _inTransferSlot;

        /// <summary>
        /// The public setter lets callers swap in a new dictionary, which drops the slots seeded in
        /// the constructor.
        /// </summary>
        public Dictionary<int, DateTime> WaferArriveTicks { get; set; }

        public SchedulerModule(string module)
        {
            _module = module;
            WaferArriveTicks = new Dictionary<int, DateTime>();
            // Only slots 0 to 3 are seeded; reading any other slot in WaferArrivedTicks throws
            // until WaferArrived or StopWaitTransfer sets it.
            WaferArriveTicks[1] = WaferArriveTicks[0] = WaferArriveTicks[2] = WaferArriveTicks[3] = DateTime.Now;
            LastPMWaferID = null;
        }

        /// <summary>
        /// Logs under ModuleName.System with the module name in the text, e.g. "Task start:PMA,
        /// TransferTarget, Note TMRobot in transfer".
        /// </summary>
        protected void LogTaskStart(TaskType cmd, string message)
        {
            LOG.Write(eEvent.EVENT_MODULE_STATUS, ModuleName.System, string.Format("Task start:{0}, {1}, {2}", _module, cmd, message));
        }

        protected void LogTaskDone(TaskType cmd, string message = "")
        {
            LOG.Write(eEvent.EVENT_MODULE_STATUS, ModuleName.System, string.Format("Task done:{0}, {1}, {2}", _module, cmd, message));
        }

        /// <summary>
        /// Leaves the saved robot untouched, but IsWaitTransfer still turns false because it also
        /// requires TransferTarget.
        /// </summary>
        public virtual void ResetTask()
        {
            _task = TaskType.None;
        }

        /// <summary>
        /// Records the robot and slot so StopWaitTransfer can timestamp the right slot.
        /// </summary>
        public bool WaitTransfer(ModuleName robot, EnumTransferType transferType, int slot)
        {
            // Overwrites any earlier task or transfer without checking it, and always returns
            // true.
            _task = TaskType.TransferTarget;
            _inProcessRobot = robot;
            _inTransferType = transferType;
            _inTransferSlot = slot;

            LogTaskStart(_task, string.Format("Note {0} in transfer", robot));
            return true;
        }

        /// <summary>
        /// Both overloads need the TransferTarget task and the same robot; the second also needs
        /// the same transfer type.
        /// </summary>
        public bool IsWaitTransfer(ModuleName robot)
        {
            return _task == TaskType.TransferTarget && _inProcessRobot == robot;
        }
        public bool IsWaitTransfer(ModuleName robot, EnumTransferType transferType)
        {
            return _task == TaskType.TransferTarget && _inProcessRobot == robot && _inTransferType == transferType;
        }

        /// <summary>
        /// Clears the transfer state whichever robot is passed and stamps the slot saved by
        /// WaitTransfer.
        /// </summary>
        public virtual bool StopWaitTransfer(ModuleName robot)
        {
            // Logs the task as it stands, which is None if no transfer was waiting.
            LogTaskDone(_task, string.Format("Note {0} transfer complete", robot));
            // ModuleName.System acts as the "no robot" value, so IsWaitTransfer for a real robot
            // fails afterwards.
            _inProcessRobot = ModuleName.System;
            _task = TaskType.None;

            // 记录Wafer进来时间
            WaferArriveTicks[_inTransferSlot] = DateTime.Now;
            return true;
        }

        /// <summary>
        /// HasWafer and NoWafer are separate WaferManager queries, one for the module's slot each.
        /// </summary>
        public bool HasWafer(int slot)
        {
            return Singleton<WaferManager>.Instance.CheckHasWafer(ModuleHelper.Converter(_module), slot);
        }

        public bool NoWafer(int slot)
        {
            return Singleton<WaferManager>.Instance.CheckNoWafer(ModuleHelper.Converter(_module), slot);
        }

        /// <summary>
        /// The base module is always ready; subclasses override these to gate robot moves.
        /// </summary>
        public virtual bool IsReadyForPick(ModuleName robot, int slot, Hand blade)
        {
            return true;
        }

        public virtual bool IsReadyForPlace(ModuleName robot, int slot, Hand blade)
        {
            return true;
        }

        public virtual bool PrepareTransfer(ModuleName robot, EnumTransferType type, int slot)
        {
            return true;
        }

        /// <summary>
        /// Both overloads ignore the type and slot passed in; the arrival stamp goes to the slot
        /// saved by WaitTransfer.
        /// </summary>
        public virtual bool PostTransfer(ModuleName robot, EnumTransferType type, int slot)
        {
            StopWaitTransfer(robot);
            return true;
        }

        public virtual bool PostTransfer(ModuleName robot)
        {
            StopWaitTransfer(robot);
            return true;
        }

        /// <summary>
        /// These base process steps do nothing and report success at once.
        /// </summary>
        public virtual bool Process(string recipeName, bool isCleanRecipe, RecipeType recipeType, WaferInfo wafer)
        {
            return true;
        }

        public virtual bool Cooling(int coolingTime)
        {
            return true;
        }

        public virtual bool Align(float time)
        {
            return true;
        }

        public virtual bool Align(ModuleName ll)
        {
            return true;
        }

        public virtual bool Preheating(float temperature)
        {
            return true;
        }

        /// <summary>
        /// A System module with slot -1 means there is no slot to offer.
        /// </summary>
        public virtual SlotItem GetReadyOutSlot()
        {
            return new SlotItem(ModuleName.System, -1);
        }

        public virtual SlotItem GetReadyInSlot()
        {
            return new SlotItem(ModuleName.System, -1);
        }

        /// <summary>
        /// int.MaxValue means not ready by default, so overrides with a real estimate sort ahead.
        /// </summary>
        public virtual int TimeToReady => int.MaxValue;

        /// <summary>
        /// Adds the key if the slot was not seeded, so later reads of that slot work.
        /// </summary>
        public virtual void WaferArrived(int slot)
        {
            WaferArriveTicks[slot] = DateTime.Now;
        }

        /// <summary>
        /// Milliseconds since the slot's last arrival, e.g. 1.5 s ago gives 1500.
        /// </summary>
        public virtual long WaferArrivedTicks(int slot)
        {
            // The cast drops the fraction, so 1500.7 ms elapsed gives 1500.
            return (long)(DateTime.Now - WaferArriveTicks[slot]).TotalMilliseconds;
        }
    }
}
