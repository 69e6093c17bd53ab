/*
 * Returns every wafer in the tool to its origin load port slot. CheckManualReturnWafer gates the
 * start and, on success, calls Clear and reports Running. ReturnAllWafers is then called
 * repeatedly until it reports End: each call queues ATM moves, then vacuum moves, then checks
 * which moves have arrived. Vacuum moves go into _movingItems and ATM moves into _efemMovingItems.
 * A new batch is queued only when its list is empty and its robot is not running, and
 * CheckReturnWafersArrived empties a list once all its targets are reached.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Torrozo.Core.Common;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.Util;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.Schedulers;
using MECF.Framework.Common.SubstrateTrackings;
using Venus_Core;
using Venus_RT.Scheduler;
using Venus_RT.Modules.Schedulers;
using Torrozo.Sorter.Common;

namespace Venus_RT.Modules
{
    partial class AutoCycle : ICycle
    {
        public RState CheckManualReturnWafer()
        {
            // A busy TM robot fails the check only when a PM or the TM robot still holds a wafer;
            // a busy robot with nothing to return is accepted.
            if (!(_tmRobot.IsIdle) && ((GetPMWaferExistence().Item1 + GetTMRobotWaferCount()) > 0))
            {
                LOG.Write(eEvent.ERR_ROUTINE, ModuleName.TMRobot, "The TM Robot is not ready for return wafer.");
                return RState.Failed;
            }

            if (!_efemRobot.IsIdle)
            {
                LOG.Write(eEvent.ERR_ROUTINE, ModuleName.EFEM, "The EFEM Robot is not ready for return wafer.");
                return RState.Failed;
            }

            //检查vac，该回的回不去就不让收片
            foreach (var mod in _vacSchedulers.Concat(_atmSchedulers))
            {
                // Load ports are skipped because wafers there need no return.
                if (ModuleHelper.IsLoadPort(mod.Key))
                    continue;
                // Slots to scan: load locks use their configured slot counts, the TM and EFEM
                // robots use 2 (one per hand), and any other module uses 1, e.g. an aligner scans
                // only slot 0.
                int size = ModuleHelper.IsLoadLock(mod.Key)
                             ? mod.Key == ModuleName.LoadLockA ? _LLASlotNumber : _LLBSlotNumber
                             : ModuleHelper.IsTMRobot(mod.Key) || ModuleHelper.IsEFEMRobot(mod.Key) ? 2 : 1;
                for (int i = 0; i < size; i++)
                {
                    WaferInfo tWafer = WaferManager.Instance.GetWafer(mod.Key, i);
                    if (tWafer.IsEmpty)
                        continue;
                    // Only modules that actually hold a wafer must be idle; empty modules may be
                    // busy.
                    if (!(mod.Value.IsIdle))
                    {
                        LOG.Write(eEvent.ERR_ROUTINE, mod.Key, $"{mod.Key} is not ready for return wafer.");
                        return RState.Failed;
                    }

                    // The wafer's OriginStation is cast to a ModuleName and looked up in
                    // _atmSchedulers, so the origin must be an ATM scheduler key.
                    ModuleName lpName = (ModuleName)tWafer.OriginStation;
                    var lp = _atmSchedulers[lpName];
                    if (!lp.IsAvailable)
                    {
                        LOG.Write(eEvent.ERR_ROUTINE, lpName, $"The destination Loadport {lpName} is not ready for return wafer.");
                        return RState.Failed;
                    }
                }
            }

            // Clear runs only after every check has passed, so a failed check leaves the cycle
            // state untouched.
            Clear();
            return RState.Running;
        }

        public RState ReturnAllWafers()
        {
            var llAString = GetLLProcessStatusCount(ModuleName.LoadLockA);
            var llBString = GetLLProcessStatusCount(ModuleName.LoadLockB);
            // Item3 is used as the count of empty slots, so slots minus Item3 gives the wafers
            // held, e.g. 4 slots with Item3 = 3 means 1 wafer.
            var llWaferCnt = (_LLASlotNumber - llAString.Item3) + (_LLBSlotNumber - llBString.Item3);
            // End is returned only when PMs, load locks, TM robot, ATM inner modules and EFEM
            // robot together hold zero wafers.
            if ((GetPMWaferExistence().Item1 + llWaferCnt + GetTMRobotWaferCount() + GetAtmInerWaferCount() + GetEfemRoborWaferCount()) == 0)
            {
                Clear();
                return RState.End;
            }
            // ATM moves are queued before vacuum moves, and each side acts only if its own robot
            // is free.
            ReturnAtmWafers();
            ReturnVacWafers();

            // Arrival checks run on every call so finished batches are released for the next call.
            CheckReturnWafersArrived();

            return RState.Running;
        }

        private void ReturnVacWafers()
        {
            // A new vacuum batch is planned only when no earlier batch is still in _movingItems.
            if (_tmRobot.IsAvailable && (_tmRobot.RobotStatus != RState.Running) && (_movingItems.Count == 0))
            {
                var tmWaferCnt = GetTMRobotWaferCount();
                if ((tmWaferCnt > 0) || (GetPMWaferExistence().Item1 > 0))
                {
                    var stringALLSlotStatus = GetLLProcessStatusCount(ModuleName.LoadLockA);
                    var stringBLLSlotStatus = GetLLProcessStatusCount(ModuleName.LoadLockB);
                    // LL-A wins if it is ready with a free slot and either LL-B is not ready, LL-B
                    // is not at vacuum with equal free slots, or LL-A has more free slots. For
                    // example, with 2 free in LL-A and 1 in LL-B, both ready, LL-A is chosen. With
                    // equal free slots and LL-B at vacuum, LL-B is chosen.
                    if (IsLoadReadyForTM(ModuleName.LoadLockA) && (stringALLSlotStatus.Item3 > 0) &&
                        (!(IsLoadReadyForTM(ModuleName.LoadLockB)) ||
                        ((!(_vacSchedulers[ModuleName.LoadLockB].IsVac) && (stringALLSlotStatus.Item3.Equals(stringBLLSlotStatus.Item3))) ||
                        stringALLSlotStatus.Item3 > stringBLLSlotStatus.Item3)))
                    {//LL-A ready; LL-B not ready, or LL-A preferred
                        // Wafers already on the TM robot are placed before any PM wafer is picked.
                        if (tmWaferCnt > 0)
                            ReturnTMRobotWafersToLL(ModuleName.LoadLockA);
                        else
                            ReturnPMWafersToLL(ModuleName.LoadLockA);
                    }
                    else if (IsLoadReadyForTM(ModuleName.LoadLockB) && (stringBLLSlotStatus.Item3 > 0))
                    {//LL-B ready
                        if (tmWaferCnt > 0)
                            ReturnTMRobotWafersToLL(ModuleName.LoadLockB);
                        else
                            ReturnPMWafersToLL(ModuleName.LoadLockB);
                    }
                }

                // The robot task runs even when nothing new was queued this call.
                RuningTMRobotTask();
            }
        }
        
        private void ReturnAtmWafers()
        {
            if (_efemRobot.IsAvailable && (_efemRobot.RobotStatus != RState.Running) && (_efemMovingItems.Count == 0))
            {
                // Aligners count only if available and holding a wafer in slot 0.
                var alignerHoldWafers = _atmSchedulers.Where(x => ModuleHelper.IsAligner(x.Key) && x.Value.IsAvailable
                                                                && WaferManager.Instance.CheckHasWafer(x.Key, 0)).Select(k => k.Key).ToDictionary(v => v, v => _atmSchedulers[v]);
                // A load lock can be unloaded when it is ready for an EFEM manual move and its
                // first two status counts sum above zero.
                var lpCanUnLoad = _vacSchedulers.Where(x => ModuleHelper.IsLoadLock(x.Key) && IsLoadLockReadyForEFEMManualMove(x.Key) &&
                                                            ((GetLLProcessStatusCount(x.Key).Item1 + GetLLProcessStatusCount(x.Key).Item2) > 0)).Select(k => k.Key).ToDictionary(v => v, v => _vacSchedulers[v]);
                // Priority is EFEM robot wafers first, then aligner wafers, then load lock wafers;
                // only one source kind is handled per call.
                if (GetEfemRoborWaferCount() > 0)
                {//efem robot has wafer
                    // Each hand's wafer goes straight to its OriginStation and OriginSlot, using
                    // hand index i as both slot and hand.
                    for (int i = 0; i < 2; i++)
                    {
                        WaferInfo wfInfo = WaferManager.Instance.GetWafer(ModuleName.EFEM, i);
                        if (!(wfInfo.IsEmpty))
                            _efemMovingItems.Add(new MoveItem(ModuleName.EFEM, i, (ModuleName)wfInfo.OriginStation,
                                                        wfInfo.OriginSlot, (Hand)i, ModuleName.System));
                    }
                }
                else if (alignerHoldWafers.Count > 0)
                {//aligner hold wafer
                    foreach (var item in alignerHoldWafers)
                    {
                        WaferInfo wfInfo = WaferManager.Instance.GetWafer(item.Key, 0);
                        // A free hand result of Hand.Both skips this wafer.
                        Hand freeHand = GetEFEMRobotFreeHand();
                        if (!(wfInfo.IsEmpty) && (freeHand != Hand.Both))
                            _efemMovingItems.Add(new MoveItem(item.Key, 0, ModuleName.EFEM,
                                                        (int)freeHand, freeHand, ModuleName.System));
                    }
                }
                else if (lpCanUnLoad.Count > 0)
                {//LLA/B can unload
                    // When both load locks qualify, LL-B is chosen only if its Item3 is strictly
                    // smaller than LL-A's; otherwise LL-A is chosen. For example, LL-A with 1 free
                    // and LL-B with 3 free gives LL-A.
                    ModuleName returnModLL = lpCanUnLoad.First().Key;
                    if (lpCanUnLoad.Count > 1)
                    {
                        if (GetLLProcessStatusCount(ModuleName.LoadLockB).Item3 < GetLLProcessStatusCount(ModuleName.LoadLockA).Item3)
                            returnModLL = ModuleName.LoadLockB;
                        else
                            returnModLL = ModuleName.LoadLockA;
                    }
                    int llSize = returnModLL == ModuleName.LoadLockA ? _LLASlotNumber : _LLBSlotNumber;
                    for (int i = 0; i < llSize; i++)
                    {
                        WaferInfo wfInfo = WaferManager.Instance.GetWafer(returnModLL, i);
                        Hand freeHand = GetEFEMRobotFreeHand();
                        if (!(wfInfo.IsEmpty) && (freeHand != Hand.Both))
                            _efemMovingItems.Add(new MoveItem(returnModLL, i, ModuleName.EFEM,
                                                        (int)freeHand, freeHand, ModuleName.System));
                    }
                }
                RuningEFEMRobotTask();
            }
        }

        /// <summary>
        /// Slots from GetModuleValidSlots are taken in queue order; only idle PMs holding a wafer
        /// in slot 0 are picked, and picking stops once _movingItems holds 2 items or the slots run
        /// out.
        /// </summary>
        private void ReturnPMWafersToLL(ModuleName ll)
        {
            var slotQueue = GetModuleValidSlots(ll);
            foreach (var item in _vacSchedulers)
            {
                if (ModuleHelper.IsPm(item.Key) && item.Value.IsIdle && WaferManager.Instance.CheckHasWafer(item.Key, 0)
                    && (slotQueue.Count > 0))
                {
                    _movingItems.Add(new MoveItem(item.Key, 0, ll, slotQueue.Dequeue(), Hand.Both, ModuleName.System));
                    if (_movingItems.Count >= 2)
                        break;
                }
            }
        }

        /// <summary>
        /// Hand j's wafer goes to the next valid slot; it is skipped if the load lock has no valid
        /// slot left.
        /// </summary>
        private void ReturnTMRobotWafersToLL(ModuleName ll)
        {
            var slotQueue = GetModuleValidSlots(ll);
            for (int j = 0; j < 2; j++)
            {
                if (WaferManager.Instance.CheckHasWafer(ModuleName.TMRobot, j) && (slotQueue.Count > 0))
                {
                    _movingItems.Add(new MoveItem(ModuleName.TMRobot, j, ll, slotQueue.Dequeue(), (Hand)j, ModuleName.System));
                }
            }
        }

        private void CheckReturnWafersArrived()
        {
            // The TM robot is appended so targets on the robot itself are also checked.
            foreach (var mod in _vacSchedulers.Append(new KeyValuePair<ModuleName, SchedulerModule>(ModuleName.TMRobot, _tmRobot)))
            {
                // ToArray takes a snapshot because matching targets are removed inside the loop.
                foreach (var tar in _vacWaferTargets.Where(item => item.Key.Module == mod.Key).ToArray())
                {
                    WaferInfo wfInfo = WaferManager.Instance.GetWafer(tar.Key.Module, tar.Key.Slot);
                    if (!(wfInfo.IsEmpty))
                    {
                        Guid wfId = wfInfo.InnerId;
                        // A target counts as reached when its slot holds a wafer with the expected
                        // InnerId and the TM robot is not running.
                        if ((wfId.ToString().Length >= 10) && (wfInfo.InnerId == tar.Value) &&
                            (_tmRobot.RobotStatus != RState.Running))
                        {
                            _vacWaferTargets.Remove(tar.Key);
                        }
                    }
                }
                // A load lock not reserved by the TM and available is reset to Idle on every pass.
                if (ModuleHelper.IsLoadLock(mod.Key) && !IsLoadLockReservedByTM(mod.Key) && mod.Value.IsAvailable)
                    _vacModules[mod.Key].MovingStatus = MovingStatus.Idle;
            }

            // The trigger is fed true only when every vacuum target is reached and the TM robot is
            // not running; its Q output decides whether the batch is released.
            _vacMoveFinishTrig.CLK = (_vacWaferTargets.Count == 0) && (_tmRobot.RobotStatus != RState.Running);
            if (_vacMoveFinishTrig.Q)
            {
                // Source and destination modules still marked Moving are set Idle; TM robot
                // entries are skipped when looking them up in _vacModules.
                foreach (var item in _movingItems)
                {
                    if (!ModuleHelper.IsTMRobot(item.DestinationModule) &&
                        (_vacModules[item.DestinationModule].MovingStatus == MovingStatus.Moving))
                        _vacModules[item.DestinationModule].MovingStatus = MovingStatus.Idle;
                    if (!ModuleHelper.IsTMRobot(item.SourceModule) &&
                        (_vacModules[item.SourceModule].MovingStatus == MovingStatus.Moving))
                        _vacModules[item.SourceModule].MovingStatus = MovingStatus.Idle;
                }
                // Emptying _movingItems lets ReturnVacWafers plan the next batch.
                _movingItems.Clear();
            }

            foreach (var mod in _atmSchedulers.Append(new KeyValuePair<ModuleName, SchedulerModule>(ModuleName.EFEM, _efemRobot)))
            {
                foreach (var tar in _atmWaferTargets.Where(item => item.Key.Module == mod.Key).ToArray())
                {
                    WaferInfo wfInfo = WaferManager.Instance.GetWafer(tar.Key.Module, tar.Key.Slot);
                    if (!(wfInfo.IsEmpty))
                    {
                        Guid wfId = wfInfo.InnerId;
                        if ((wfId.ToString().Length >= 10) && (wfInfo.InnerId == tar.Value) &&
                            (_efemRobot.RobotStatus != RState.Running))
                        {
                            // WaferArrived is reported only for ATM modules that are neither load
                            // ports nor the EFEM robot.
                            if (!ModuleHelper.IsLoadPort(tar.Key.Module) && !ModuleHelper.IsEFEMRobot(tar.Key.Module))
                                _atmSchedulers[tar.Key.Module].WaferArrived(tar.Key.Slot);
                            _atmWaferTargets.Remove(tar.Key);

                            // An aligner that received a wafer is marked WaitAlign.
                            if (ModuleHelper.IsAligner(tar.Key.Module))
                                _atmModules[tar.Key.Module].MovingStatus = MovingStatus.WaitAlign;
                        }
                    }
                }
                if (ModuleHelper.IsLoadLock(mod.Key) && !IsLoadLockReservedByEFEM(mod.Key) && mod.Value.IsAvailable)
                    _vacModules[mod.Key].MovingStatus = MovingStatus.Idle;
            }

            // The ATM batch is released only when all its targets are reached, the EFEM robot is
            // not running and the batch is not empty; load lock sources are set Idle first.
            if ((_atmWaferTargets.Count == 0) && (_efemRobot.RobotStatus != RState.Running) && (_efemMovingItems.Count > 0))
            {
                foreach (var item in _efemMovingItems)
                {
                    if (ModuleHelper.IsLoadLock(item.Module))
                        _vacModules[item.Module].MovingStatus = MovingStatus.Idle;
                }
                _efemMovingItems.Clear();
            }
        }
    }
}
