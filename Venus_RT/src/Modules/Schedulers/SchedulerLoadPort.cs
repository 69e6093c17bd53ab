/*
 * Presents one load port to the scheduler, reading its state from the shared EFEM entity by port
 * name. Availability needs the EFEM idle, a carrier loaded on this port and no pending task. Pick
 * and place readiness combine the EFEM's transfer preparation with wafer presence tracked by the
 * wafer manager. Job start is passed on to the EFEM.
 */
using Torrozo.Core.Common;
using Torrozo.Core.Util;
using Torrozo.Sorter.Common;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.Schedulers;
using MECF.Framework.Common.SubstrateTrackings;
using Venus_RT.Scheduler;

namespace Venus_RT.Modules.Schedulers
{
    public class SchedulerLoadPort : SchedulerModule
    {
        private EfemEntity _entity;
        public SchedulerLoadPort(ModuleName module) : base(module.ToString())
        {
            _module = module.ToString();
            _entity = Singleton<RouteManager>.Instance.EFEM;
        }

        public override bool IsAvailable
        {
            // Online status is not part of this check, unlike the load lock's. Reading this
            // property can also clear a finished task through CheckTaskDone.
            get { return IsIdle && IsLoaded && CheckTaskDone(); }
        }
        public override bool IsOnline
        {
            get { return _entity.IsOnline; }
        }
        public override bool IsError
        {
            get { return _entity.IsError; }
        }
        public override bool IsIdle
        {
            get { return _entity.IsIdle; }
        }
        public bool IsLoaded
        {
            get { return _entity.EfemDevice[Module].IsLoaded; }
        }
        public string CarrierId
        {
            get { return _entity.LPCarrierId(ModuleHelper.Converter(_module)); }
        }

        public bool Load()
        {
            return true;
        }

        public bool Unload()
        {
            return true;
        }

        public bool Monitor()
        {
            return true;
        }

        public override bool IsReadyForPick(ModuleName robot, int slot, Hand blade)
        {
            // A pick needs the slot to hold a wafer; a place below needs it empty.
            return _entity.IsPrepareTransferReady(Module, EnumTransferType.Pick, slot) && WaferManager.Instance.CheckHasWafer(ModuleHelper.Converter(_module), slot);
        }

        public override bool IsReadyForPlace(ModuleName robot, int slot, Hand blade)
        {
            return _entity.IsPrepareTransferReady(Module, EnumTransferType.Place, slot) && WaferManager.Instance.CheckNoWafer(ModuleHelper.Converter(_module), slot);
        }

        public bool CheckTaskDone()
        {
            var result = false;
            // Only None and PrepareTransfer are handled; any other task leaves result false, so
            // the port stays unavailable.
            switch (_task)
            {
                case TaskType.None:
                    result = true;
                    break;
                case TaskType.PrepareTransfer:
                    // Preparation is judged by a pick check on slot 0.
                    result = _entity.IsPrepareTransferReady(Module, EnumTransferType.Pick, 0);
                    break;
            }

            // A finished task is logged once and reset to None, so later calls take the None
            // branch and return true without logging again.
            if (result && _task != TaskType.None)
            {
                LogTaskDone(_task);
                _task = TaskType.None;
            }

            return result;
        }

        internal bool CheckReadyRunJob()
        {
            return _entity.CheckReadyRunNewJob(Module);
        }

        internal bool CheckReadyTransfer()
        {
            return _entity.CheckReadyTransfer(Module);
        }
        internal bool CheckPlaced()
        {
            return _entity.CheckPlaced(Module);
        }

        public void NoteJobStart()
        {
            _entity.NoteJobStart(ModuleHelper.Converter(_module));
        }

        public void NoteJobComplete()
        {
        }
    }
}
