/*
 * Read-only helpers for the dispatcher that answer placement questions about robot blades and
 * load-lock slots. They combine physical occupancy from WaferManager with the dispatcher's shared
 * state: the wafer task list _lstWaferTasks, the queued TM actions _tmSchdActions and the
 * per-module tasks in _dictModuleTask. A blade or slot counts as free only when it holds no wafer
 * and no task or queued action has claimed it. Apart from one warning log, none of these methods
 * changes any state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Torrozo.Core.Common;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using Torrozo.Sorter.Common;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.Jobs;
using MECF.Framework.Common.Schedulers;
using MECF.Framework.Common.SubstrateTrackings;
using Venus_Core;

namespace Venus_RT.Modules
{
    internal partial class Kepler2200SystemDispatcher : ICycle, IRoutine
    {
        /// <summary>
        /// True only when the given TM blade holds no wafer, no task currently sits on it, and no
        /// queued TM action touching the robot names that blade's index as its destination slot.
        /// </summary>
        private bool IsTMRobotArmNotReserved(Hand hand)
        {
            if (Singleton<WaferManager>.Instance.CheckHasWafer(ModuleName.TMRobot, (int)hand) ||
                _lstWaferTasks.Exists(wt => wt.currentMod == ModuleName.TMRobot && wt.currentSlot == (int)hand))
            {
                return false;
            }

            // _tmSchdActions is a sequence of action groups, so every action in every group is
            // checked.
            foreach (var actions in _tmSchdActions)
            {
                foreach (var action in actions)
                {
                    if (action.DestinationModule == ModuleName.TMRobot || action.SourceModule == ModuleName.TMRobot)
                    {
                        if (action.DestinationSlot == (int)hand)
                            return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Free TM blades, ordered so that the priority arm comes first: with _tmRobotPriorityArm 1
        /// and both blades empty, the result is [Blade2, Blade1]. Any priority value other than 0
        /// or 1 yields an empty list.
        /// </summary>
        private List<Hand> GetTMFreeHand()
        {
            var freeHands = new List<Hand>();

            if (_tmRobotPriorityArm == 0)
            {
                // A _tmRobotSingleArmOption of 2 excludes Blade1 and a value of 1 excludes Blade2,
                // so only one blade can be offered in those modes.
                if (Singleton<WaferManager>.Instance.CheckNoWafer(ModuleName.TMRobot, 0) && _tmRobotSingleArmOption != 2)
                    freeHands.Add(Hand.Blade1);

                if (Singleton<WaferManager>.Instance.CheckNoWafer(ModuleName.TMRobot, 1) && _tmRobotSingleArmOption != 1)
                    freeHands.Add(Hand.Blade2);
            }
            else if (_tmRobotPriorityArm == 1)
            {
                if (Singleton<WaferManager>.Instance.CheckNoWafer(ModuleName.TMRobot, 1) && _tmRobotSingleArmOption != 1)
                    freeHands.Add(Hand.Blade2);

                if (Singleton<WaferManager>.Instance.CheckNoWafer(ModuleName.TMRobot, 0) && _tmRobotSingleArmOption != 2)
                    freeHands.Add(Hand.Blade1);
            }

            return freeHands;
        }

        /// <summary>
        /// EFEM blade selection follows the same single-arm exclusions as the TM, but always in the
        /// fixed order Blade1, Blade2.
        /// </summary>
        private List<Hand> GetEFEMFreeHand()
        {
            var freeHands = new List<Hand>();

            if (Singleton<WaferManager>.Instance.CheckNoWafer(ModuleName.EfemRobot, 0) && _efemRobotSingleArmOption != 2)
                freeHands.Add(Hand.Blade1);

            if (Singleton<WaferManager>.Instance.CheckNoWafer(ModuleName.EfemRobot, 1) && _efemRobotSingleArmOption != 1)
                freeHands.Add(Hand.Blade2);

            return freeHands;
        }

        /// <summary>
        /// Decides whether a wafer may enter load lock ll, given its direction and its path
        /// letters. Wafers already in a PM or on the TM robot are travelling out; all others are
        /// travelling in.
        /// </summary>
        private bool CanWaferGotoLL(WaferTask task, ModuleName ll)
        {
            if (ModuleHelper.IsPm(task.currentMod) || ModuleHelper.IsTMRobot(task.currentMod))
            {
                // An outbound wafer whose destination is still a PM does not enter a load lock
                // here.
                if (ModuleHelper.IsPm(task.destMod))
                    return false;

                // Outbound mapping uses the "Out" letter of the path, e.g. AInBOut returns through
                // LLB. DInDOut accepts either load lock.
                switch (task.llInOutPath)
                {
                    case SequenceLLInOutPath.AOutBIn:
                    case SequenceLLInOutPath.AInAOut:
                        return ll == ModuleName.LLA;
                    case SequenceLLInOutPath.AInBOut:
                    case SequenceLLInOutPath.BInBOut:
                        return ll == ModuleName.LLB;
                    case SequenceLLInOutPath.DInDOut:
                        return true;
                    default:
                        return false;
                }
            }

            // An inbound wafer whose destination is a load port is not sent into a load lock by
            // this branch.
            if (ModuleHelper.IsLoadPort(task.destMod))
                return false;

            // Inbound mapping uses the "In" letter of the path, e.g. AInBOut enters through LLA.
            switch (task.llInOutPath)
            {
                case SequenceLLInOutPath.AInBOut:
                case SequenceLLInOutPath.AInAOut:
                    return ll == ModuleName.LLA;
                case SequenceLLInOutPath.AOutBIn:
                case SequenceLLInOutPath.BInBOut:
                    return ll == ModuleName.LLB;
                case SequenceLLInOutPath.DInDOut:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns (inSlots, outSlots, emptySlots) for one load lock. The slot count comes from
        /// _LLASlotNumber for LLA and from _LLBSlotNumber for any other module.
        /// </summary>
        private (List<int>, List<int>, List<int>) GetLLReadyInOutSlots(ModuleName ll)
        {
            var inSlots = new List<int>();
            var outSlots = new List<int>();
            var emptySlots = new List<int>();

            int slotNumber = ll == ModuleName.LLA ? _LLASlotNumber : _LLBSlotNumber;
            for (int slot = 0; slot < slotNumber; slot++)
            {
                if (Singleton<WaferManager>.Instance.CheckNoWafer(ll, slot))
                {
                    // An empty slot still counts as taken if any task is routed to it, sits in it
                    // or has it as its next stop.
                    if (!_lstWaferTasks.Exists(wafer =>
                            (wafer.routedMod == ll && wafer.routedSlot == slot) ||
                            (wafer.currentMod == ll && wafer.currentSlot == slot) ||
                            (wafer.nextMod == ll && wafer.nextSlot == slot)))
                    {
                        emptySlots.Add(slot);
                    }
                }

                if (Singleton<WaferManager>.Instance.CheckHasWafer(ll, slot))
                {
                    Guid waferId = Singleton<WaferManager>.Instance.GetWafer(ll, slot).InnerId;
                    var task = _lstWaferTasks.Find(wafer => wafer.waferId == waferId);
                    // Only wafers whose move has finished (RState.End) are classified; a wafer
                    // with no task, or one still moving, lands in no list.
                    if (task != null && task.movingStatus == RState.End)
                    {
                        // A PM-bound wafer is ready to go inward. Any other wafer is ready to
                        // leave only after its arrival ticks exceed llDelayTime*1000, e.g. 3 gives
                        // 3000.
                        if (ModuleHelper.IsPm(task.destMod))
                            inSlots.Add(slot);
                        else if (_dictModuleTask[ll].Scheduler.WaferArrivedTicks(slot) > task.llDelayTime * 1000)
                            outSlots.Add(slot);
                    }
                }
            }

            return (inSlots, outSlots, emptySlots);
        }

        /// <summary>
        /// Same classification as GetLLReadyInOutSlots, except that PM-bound wafers go into the
        /// fourth list. The first returned list is never filled here.
        /// </summary>
        private (List<int>, List<int>, List<int>, List<int>) GetLLFixedReadyInOutSlots(ModuleName ll)
        {
            var inSlots = new List<int>();
            var outSlots = new List<int>();
            var emptySlots = new List<int>();
            var fixedInSlots = new List<int>();

            int slotNumber = ll == ModuleName.LLA ? _LLASlotNumber : _LLBSlotNumber;
            for (int slot = 0; slot < slotNumber; slot++)
            {
                if (Singleton<WaferManager>.Instance.CheckNoWafer(ll, slot))
                {
                    if (!_lstWaferTasks.Exists(wafer =>
                            (wafer.routedMod == ll && wafer.routedSlot == slot) ||
                            (wafer.currentMod == ll && wafer.currentSlot == slot) ||
                            (wafer.nextMod == ll && wafer.nextSlot == slot)))
                    {
                        emptySlots.Add(slot);
                    }
                }

                if (Singleton<WaferManager>.Instance.CheckHasWafer(ll, slot))
                {
                    WaferInfo wafer = Singleton<WaferManager>.Instance.GetWafer(ll, slot);
                    // The task must match the wafer id and also place it at exactly this load lock
                    // and slot.
                    var task = _lstWaferTasks.Find(wt => wt.waferId == wafer.InnerId && wt.currentMod == ll && wt.currentSlot == slot);
                    if (task == null)
                    {
                        // The log uses a 1-based slot number, so slot 0 prints as ll.1.
                        LOG.Write(eEvent.WARN_ROUTER, ll, $"Routing trace: did not find inner task associated with {wafer.WaferOrigin} at {ll}.{slot + 1}");
                    }
                    else if (task.movingStatus == RState.End)
                    {
                        if (ModuleHelper.IsPm(task.destMod))
                            fixedInSlots.Add(slot);
                        else if (_dictModuleTask[ll].Scheduler.WaferArrivedTicks(slot) > task.llDelayTime * 1000)
                            outSlots.Add(slot);
                    }
                }
            }

            return (inSlots, outSlots, emptySlots, fixedInSlots);
        }

        /// <summary>
        /// Splits the slots into the wafers present and the empty slot indexes. A null WaferInfo
        /// counts as empty, and task reservations are not considered.
        /// </summary>
        private (List<WaferInfo>, List<int>) GetLLWaferExistance(ModuleName ll)
        {
            var wafers = new List<WaferInfo>();
            var emptySlots = new List<int>();

            int slotNumber = ll == ModuleName.LLA ? _LLASlotNumber : _LLBSlotNumber;
            for (int slot = 0; slot < slotNumber; slot++)
            {
                WaferInfo wafer = Singleton<WaferManager>.Instance.GetWafer(ll, slot);
                if (!(wafer is null) && !wafer.IsEmpty)
                    wafers.Add(wafer);
                else
                    emptySlots.Add(slot);
            }

            return (wafers, emptySlots);
        }

        /// <summary>
        /// Returns true when a wafer coming out toward a load port is, or soon will be, available
        /// to pair through this load lock.
        /// </summary>
        private bool NeedPairingForNexWafer(ModuleName moduleName)
        {
            // Outgoing means the wafer is bound for a load port and is currently in a PM or on the
            // TM robot.
            var outgoingWafers = _lstWaferTasks.Where(wt => ModuleHelper.IsLoadPort(wt.destMod) &&
                (ModuleHelper.IsPm(wt.currentMod) || ModuleHelper.IsTMRobot(wt.currentMod)));

            foreach (var wafer in outgoingWafers)
            {
                var path = _lstWaferTasks.Where(x => x.currentMod == wafer.currentMod).FirstOrDefault().llInOutPath;
                // The wafer counts unless its path ties it to the other load lock: BInBOut
                // excludes LLA, and AInAOut excludes LLB.
                if ((path != SequenceLLInOutPath.BInBOut || moduleName != ModuleName.LLA) &&
                    (path != SequenceLLInOutPath.AInAOut || moduleName != ModuleName.LLB))
                {
                    return true;
                }
            }

            // Online PMs holding a wafer are examined in ascending TimeToReady order.
            var busyPMs = _dictModuleTask
                .Where(mod => ModuleHelper.IsPm(mod.Key) && mod.Value.HasWafer && mod.Value.Scheduler.IsOnline)
                .OrderBy(mod => mod.Value.TimeToReady);

            foreach (var pm in busyPMs)
            {
                var task = _lstWaferTasks.Where(x => x.currentMod == pm.Key).FirstOrDefault();
                bool isBInBOut = task != null && task.llInOutPath == SequenceLLInOutPath.BInBOut;
                bool isAInAOut = task != null && task.llInOutPath == SequenceLLInOutPath.AInAOut;

                if (isBInBOut && moduleName == ModuleName.LLA)
                    continue;

                if (isAInAOut && moduleName == ModuleName.LLB)
                    continue;

                int maxWaitTime = SC.GetValue<int>("TM.MaxWaitTimePairingOutWafer");
                // If every task uses DInDOut, the configured limit is replaced by 20 per online PM
                // in _usingPMs, e.g. 3 online PMs gives 60. All() is also true when the task list
                // is empty.
                if (_lstWaferTasks.All(x => x.llInOutPath == SequenceLLInOutPath.DInDOut))
                    maxWaitTime = _usingPMs.Count(x => _dictModuleTask[x].Scheduler.IsOnline) * 20;

                // Any eligible PM that will be ready in less than the limit is enough to return
                // true.
                if (pm.Value.TimeToReady < maxWaitTime)
                    return true;
            }

            return false;
        }
    }
}
