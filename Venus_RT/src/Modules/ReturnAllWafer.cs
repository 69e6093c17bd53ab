/*
 * Sends every wafer found in the listed modules back to its origin station and slot by running
 * ManualTransfer once per wafer, one after another. Start resets both robot schedulers, scans
 * installed and available modules in list order to build the return queue, and starts the first
 * move. Monitor forwards to ManualTransfer and starts the next move each time one ends. A failed
 * or timed-out move stops the whole return with Failed. The arm options come from the shared
 * ManualTransfer, as last read by its constructor or Start.
 */
using System.Collections.Generic;
using System.Threading;

using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using Torrozo.Sorter.Common;

using MECF.Framework.Common.Equipment;

using Venus_Core;
using Venus_RT.Modules.Schedulers;
using Venus_RT.Scheduler;
using MECF.Framework.Common.Schedulers;
using MECF.Framework.Common.SubstrateTrackings;

namespace Venus_RT.Modules
{
    public class ReturnAllWafer : IRoutine
    {
        private ManualTransfer _manualTransfer;
        private MoveItem _current_item;
        /// <summary>
        /// Scan order becomes queue order: wafers on the EFEM robot go back first and PM wafers
        /// last.
        /// </summary>
        private List<ModuleName> _moduleList = new List<ModuleName>
        {
             ModuleName.EFEMRobot,
             ModuleName.LPA,
             ModuleName.LPB,
             ModuleName.LLA,
             ModuleName.LLB,
             ModuleName.TMRobot,
             ModuleName.PMA,
             ModuleName.PMB,
             ModuleName.PMC,
             ModuleName.PMD,
        };
        private Queue<MoveItem> _returnTaskQueue = new Queue<MoveItem>();

        public ReturnAllWafer(ManualTransfer manualTransfer)
        {
            _manualTransfer = manualTransfer;
        }

        public RState Start(params object[] objs)
        {
            Singleton<TransferModule>.Instance.GetScheduler(ModuleName.TMRobot).ResetTask();
            Singleton<TransferModule>.Instance.GetScheduler(ModuleName.EFEMRobot).ResetTask();

            foreach (ModuleName module in _moduleList)
            {
                // A module that is not installed or not available is skipped entirely, so its
                // wafers stay where they are.
                if (!module.IsInstalled() || !Singleton<TransferModule>.Instance.GetScheduler(module).IsAvailable)
                {
                    continue;
                }
                if (module.IsEFEMRobot() || module.IsTMRobot()) // robot module
                {
                    // Only arms enabled by the robot's single-arm option are scanned: option 2
                    // skips slot 0 and option 1 skips slot 1.
                    if (_manualTransfer.GetSingleArmOption(module) != 2)
                    {
                        PushWaferToReturnQueqe(module, 0);
                    }

                    if (_manualTransfer.GetSingleArmOption(module) != 1)
                    {
                        PushWaferToReturnQueqe(module, 1);
                    }
                }
                else if (module.IsLoadLock()) // ll module
                {
                    // The load lock slot count comes from configuration; for example, a SlotNumber
                    // of 4 scans slots 0 to 3.
                    int slotNumber = SC.GetValue<int>($"{module}.SlotNumber");
                    for (int i = 0; i < slotNumber; ++i)
                    {
                        PushWaferToReturnQueqe(module, i);
                    }
                }
                else // other modules (LP)
                {
                    // Load ports are scanned at slot 0 only.
                    PushWaferToReturnQueqe(module, 0);
                }
            }
            // When no wafer needs returning, the routine reports Failed rather than End.
            if (_returnTaskQueue.Count == 0)
            {
                return RState.Failed;
            }
            _current_item = _returnTaskQueue.Dequeue();
            // ManualTransfer.Start receives only the modules and slots, so the hand stored in the
            // queued item is not passed on.
            _manualTransfer.Start(_current_item.SourceModule, _current_item.SourceSlot, _current_item.DestinationModule, _current_item.DestinationSlot);

            return RState.Running;
        }

        public RState Monitor()
        {
            // Each ManualTransfer End starts the next queued wafer in the same call, so Running is
            // returned until the last move ends.
            RState state = _manualTransfer.Monitor();
            if (state == RState.End)
            {
                if (_returnTaskQueue.Count > 0)
                {
                    _current_item = _returnTaskQueue.Dequeue();
                    _manualTransfer.Start(_current_item.SourceModule, _current_item.SourceSlot, _current_item.DestinationModule, _current_item.DestinationSlot);
                }
                else
                {
                    return RState.End;
                }
            }
            else if (state == RState.Timeout || state == RState.Failed)
            {
                // The message names the source module and slot of the wafer whose move failed.
                LOG.Write(eEvent.ERR_ROUTER, ModuleName.System, "Manual Transfer", $"Return Wafer {_current_item.SourceModule}{_current_item.SourceSlot} failed");
                return RState.Failed;
            }
            return RState.Running;
        }

        public void Abort()
        {
        }

        public void Clear()
        {
            // Drops the remaining returns and resets both robot schedulers' tasks.
            _returnTaskQueue.Clear();
            Singleton<TransferModule>.Instance.GetScheduler(ModuleName.TMRobot).ResetTask();
            Singleton<TransferModule>.Instance.GetScheduler(ModuleName.EFEMRobot).ResetTask();
        }

        private void PushWaferToReturnQueqe(ModuleName mod, int nSlot)
        {
            // An empty slot queues nothing; an occupied slot queues a move to the wafer's
            // OriginStation and OriginSlot.
            var waferInfo = Singleton<WaferManager>.Instance.GetWafer(mod, nSlot);
            if (!waferInfo.IsEmpty)
            {
                _returnTaskQueue.Enqueue(new MoveItem(mod, nSlot, (ModuleName)waferInfo.OriginStation, waferInfo.OriginSlot, Hand.ROBOT_A));
            }
        }
    }
}
