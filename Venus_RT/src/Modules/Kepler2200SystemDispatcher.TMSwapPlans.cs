/*
 * Plans the TM robot's swap moves among the two loadlocks, the process modules and the robot's two
 * arms for the Kepler2200 dispatcher. The methods read shared state: per-module readiness and
 * schedulers in _dictModuleTask, wafer positions and destinations in _lstWaferTasks, and the arm
 * options. Plans are lists of MoveItem. Placements into a loadlock come first, then picks from it
 * onto robot arms. Free arms are worked out after the placements, so an arm emptied by a placement
 * can take a pick in the same swap. RoutingTMSwapActions then writes a chosen plan back onto the
 * wafer tasks by routing each source wafer to its destination.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.Util;
using Torrozo.Sorter.Common;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.Jobs;
using MECF.Framework.Common.Schedulers;
using MECF.Framework.Common.SubstrateTrackings;
using Venus_Core;

namespace Venus_RT.Modules
{
    partial class Kepler2200SystemDispatcher : ICycle
    {
        /// <summary>
        /// Returns how long until the wafer's next module can take it: the PM's TimeToReady for a
        /// PM-bound wafer sitting in a loadlock or on the robot, or a loadlock's TimeToReady for a
        /// load-port-bound wafer sitting in a PM or on the robot. Any other case gets a large value
        /// that ranks after every real readiness time.
        /// </summary>
        private int TimeForNextModuleReady(WaferTask task)
        {
            #region can return wafer to pm and pm is ready
            // Only wafers coming from a loadlock or the robot are timed against their PM; a
            // PM-bound wafer elsewhere falls through to the large value.
            if (ModuleHelper.IsPm(task.destMod))
            {
                if (ModuleHelper.IsLoadLock(task.currentMod) || ModuleHelper.IsTMRobot(task.currentMod))
                {
                    //IF PM RDY, cool wafer can go to PM
                    return _dictModuleTask[task.destMod].TimeToReady;
                }
            }
            #endregion

            #region can return wafer to lp
            var ll1ready = GetLLReadyInOutSlots(ModuleName.LLA);
            var ll2ready = GetLLReadyInOutSlots(ModuleName.LLB);
            // A returning wafer is timed by the loadlock its in/out path sends wafers out through,
            // and only while that loadlock reports at least one Item3 slot.
            if (ModuleHelper.IsLoadPort(task.destMod))
            {
                if (ModuleHelper.IsPm(task.currentMod) || ModuleHelper.IsTMRobot(task.currentMod))
                {
                    switch (task.llInOutPath)
                    {
                        // Both paths end with B as the out loadlock, so only LLB is checked; the
                        // next group ends with A and checks only LLA.
                        case SequenceLLInOutPath.AInBOut:
                        case SequenceLLInOutPath.BInBOut:
                            if (ll2ready.Item3.Count > 0)
                            {
                                return _dictModuleTask[ModuleName.LLB].TimeToReady;
                            }
                            break;
                        case SequenceLLInOutPath.BInAOut:
                        case SequenceLLInOutPath.AInAOut:
                            if (ll1ready.Item3.Count > 0)
                            {
                                return _dictModuleTask[ModuleName.LLA].TimeToReady;
                            }
                            break;
                        // With DInDOut either loadlock can take the wafer. When both have Item3
                        // slots the sooner one counts, e.g. LLA 5 and LLB 3 gives 3; otherwise
                        // whichever one has a slot.
                        case SequenceLLInOutPath.DInDOut:
                            if (ll1ready.Item3.Count > 0 && ll2ready.Item3.Count > 0)
                            {
                                if (_dictModuleTask[ModuleName.LLA].TimeToReady == _dictModuleTask[ModuleName.LLB].TimeToReady)
                                {
                                    return _dictModuleTask[ModuleName.LLA].TimeToReady;
                                }
                                else
                                {
                                    return Math.Min(_dictModuleTask[ModuleName.LLA].TimeToReady, _dictModuleTask[ModuleName.LLB].TimeToReady);
                                }
                            }
                            else if (ll1ready.Item3.Count > 0)
                            {
                                return _dictModuleTask[ModuleName.LLA].TimeToReady;
                            }
                            else if (ll2ready.Item3.Count > 0)
                            {
                                return _dictModuleTask[ModuleName.LLB].TimeToReady;
                            }
                            break;
                    }
                }
            }
            #endregion

            // int.MaxValue / 2 stays large while leaving room to add to it without overflowing
            // int.
            return int.MaxValue / 2;
        }

        /// <summary>
        /// Lists the robot arms that can take a pick in the swap being built, given the wafers on
        /// the robot and the moves planned so far. The arm index doubles as both the Hand value and
        /// the robot slot number.
        /// </summary>
        private List<Hand> GetTMValidFreeHands(List<WaferTask> robotWafers, List<MoveItem> swapActions)
        {
            List<Hand> tmFreeHands = new List<Hand>();
            for (int i = 0; i < 2; i++)
            {
                // Option 0 allows both arms; option 1 or 2 allows only arm 0 or arm 1
                // respectively.
                if (_tmRobotSingleArmOption == 0 || _tmRobotSingleArmOption == i + 1)
                {
                    // An arm counts as free if it holds no wafer, or if its wafer is already
                    // planned to leave from that slot. Example: a wafer on slot 0 with a planned
                    // TMRobot slot 0 to LL move makes arm 0 free. An arm that is already the
                    // target of a planned move is never listed.
                    if (!robotWafers.Exists(wafer => wafer.currentSlot == i) ||
                        (robotWafers.Exists(wafer => wafer.currentSlot == i) && swapActions.Exists(item => item.SourceModule == ModuleName.TMRobot && item.SourceSlot == i)))
                    {
                        if (!swapActions.Exists(item => item.DestinationModule == ModuleName.TMRobot && item.DestinationSlot == i))
                        {
                            tmFreeHands.Add((Hand)i);
                        }
                    }
                }
            }
            // With both arms free and priority arm 1, Hand 1 comes first, so callers using
            // validHands[0] pick with it first.
            if (tmFreeHands.Count == 2 && _tmRobotPriorityArm == 1)
            {
                tmFreeHands.Reverse();
            }
            return tmFreeHands;
        }

        /// <summary>
        /// Builds the swap plan for one loadlock, or for the better of LLA and LLB when ll is NA.
        /// The plan drops cooled robot wafers into the loadlock and picks loadlock wafers whose PM
        /// is nearly ready. It returns the chosen loadlock and its moves.
        /// </summary>
        private (ModuleName, List<MoveItem>) FindBestLLSwapPlan(ModuleName ll, List<WaferTask> robotWafers)
        {
            ModuleName llResult = ll == ModuleName.NA ? ModuleName.NA : ll;
            List<ModuleName> toCheckLL;
            if (ll != ModuleName.NA)
            {
                toCheckLL = new List<ModuleName> { ll };
            }
            else
            {
                toCheckLL = new List<ModuleName>
                {
                    ModuleName.LLA,
                    ModuleName.LLB
                };
            }
            List<MoveItem> swapActions = new List<MoveItem>();
            Dictionary<ModuleName, List<MoveItem>> llswapActions = new Dictionary<ModuleName, List<MoveItem>>();

            foreach (var loadlock in toCheckLL)
            {
                llswapActions[loadlock] = new List<MoveItem>();
                // A loadlock reserved by the EFEM gets an empty move list, so it can never be
                // chosen below.
                if (!IsLLReservedByEFEM(loadlock))
                {
                    #region put robot wafers to a ll
                    var llInfoTask = GetLLReadyInOutSlots(loadlock);
                    foreach (WaferTask wafer in robotWafers)
                    {
                        // Robot wafers are placed only when the loadlock is ready now. Each
                        // accepted wafer takes the next Item3 slot in order. Example: with two
                        // Item3 slots and three eligible wafers, only the first two get a move.
                        if (_dictModuleTask[loadlock].TimeToReady == 0)
                        {
                            //TM Robot to LoadLock cool down wafer
                            if (!IsLLReservedByEFEM(loadlock) && CanWaferGotoLL(wafer, loadlock) &&
                                llInfoTask.Item3.Count > llswapActions[loadlock].Count)
                            {
                                // The robot wafer leaves from its own slot, using the hand of the
                                // same index.
                                llswapActions[loadlock].Add(
                                    new MoveItem(ModuleName.TMRobot, wafer.currentSlot, loadlock,
                                        llInfoTask.Item3[llswapActions[loadlock].Count],
                                        (Hand)wafer.currentSlot, ModuleName.NA)
                                );
                            }
                        }
                    }
                    #endregion

                    #region level3 priority 2  PM ready can go to LL
                    // A loadlock wafer is picked only if its destination is ready within 20. index
                    // counts the arms used for picks so far.
                    int prePickTime = 20;
                    int index = 0;
                    // Free hands are computed after the placements above, so arms emptied by them
                    // can take picks.
                    var validHands = GetTMValidFreeHands(robotWafers, llswapActions[loadlock]);
                    foreach (var slot in llInfoTask.Item1)
                    {
                        WaferTask wafer = _lstWaferTasks.Find(task =>
                            task.currentMod == loadlock && task.currentSlot == slot);
                        if (wafer == null)
                        {
                            continue;
                        }

                        if (_dictModuleTask[wafer.destMod].TimeToReady <= prePickTime)
                        {
                            if (!_dictModuleTask[wafer.destMod].Scheduler.IsOnline ||
                                validHands.Count <= index)
                            {
                                // An offline destination scheduler skips the wafer. So does a case
                                // where every valid hand has already been used.
                                continue;
                            }
                            else if (_lstWaferTasks.Exists(task => task.currentMod == wafer.destMod))
                            {
                                //PM target has wafer
                                if (validHands.Count == 2 && index == 0)
                                {
                                    //2 free hands
                                    //do a swap since there are other LL wafer can visit the PM
                                    if (_dictModuleTask.Count(mod =>
                                        ModuleHelper.IsPm(mod.Key) && mod.Value.TimeToReady < prePickTime &&
                                        Singleton<WaferManager>.Instance.CheckNoWafer(mod.Key, 0)) == 0
                                        || llInfoTask.Item1.Count == 1 /*最后一片lc wafer*/)
                                    {
                                        // The destination still holds a wafer, so this pick needs
                                        // both hands free and must be the first pick, leaving the
                                        // second arm for the PM swap. It happens only if no PM is
                                        // empty and ready within 20, or if this loadlock has just
                                        // one wafer to pick. After it the loop stops.
                                        llswapActions[loadlock].Add(new MoveItem(loadlock, slot,
                                            ModuleName.TMRobot, (int)validHands[index],
                                            validHands[index], ModuleName.NA));
                                        index++;
                                        break;
                                    }
                                }
                                // Otherwise a wafer whose PM is occupied stays in the loadlock.
                                continue;
                            }

                            // The picked wafer goes to the robot slot numbered like the hand. The
                            // loop stops once every valid hand is used.
                            llswapActions[loadlock].Add(new MoveItem(loadlock, slot, ModuleName.TMRobot,
                                (int)validHands[index], validHands[index], ModuleName.NA));
                            index++;
                            if (validHands.Count <= index)
                            {
                                break;
                            }
                        }
                    }
                    #endregion
                }
            }

            // Only loadlocks with at least one planned move compete.
            var loadlockValidActions = llswapActions.Where(item => item.Value.Count > 0)
                .ToDictionary(k => k.Key, v => v.Value);
            if (loadlockValidActions.Count == 1)
            {
                llResult = loadlockValidActions.First().Key;
                swapActions = loadlockValidActions.First().Value;
            }
            else if (loadlockValidActions.Count == 2)
            {
                // With both loadlocks in play, each scores its move count plus 2 when its
                // scheduler IsVac. Example: LLA with 2 moves scores 2, and a vacuum LLB with 1
                // move scores 3, so LLB wins.
                var sortDict = loadlockValidActions.OrderByDescending(item =>
                    item.Value.Count + (_dictModuleTask[item.Key].Scheduler.IsVac ? 2 : 0)).ToDictionary(k => k.Key,
                    v => v.Value);
                llResult = sortDict.First().Key;
                swapActions = sortDict.First().Value;
            }

            // If no loadlock has moves, the result is the requested ll (NA when none was given)
            // with an empty list.
            return (llResult, swapActions);
        }

        /// <summary>
        /// Plans returning processed wafers from PMs through a loadlock using the given free hands.
        /// It returns the PM wafers to fetch, the chosen loadlock, and the moves that place those
        /// wafers from the robot into the loadlock and pick loadlock wafers onto the same hands.
        /// </summary>
        private (List<WaferTask>, ModuleName, List<MoveItem>) FindBestReturnWafersPlan(Hand[] freeHands)
        {
            Dictionary<ModuleName, List<WaferTask>> llSwapWafers = new Dictionary<ModuleName, List<WaferTask>>();
            Dictionary<ModuleName, List<MoveItem>> llSwapActions = new Dictionary<ModuleName, List<MoveItem>>();
            Dictionary<ModuleName, int> llSwapTime = new Dictionary<ModuleName, int>();

            var toCheckLL = new List<ModuleName>
            {
                ModuleName.LLA,
                ModuleName.LLB
            };
            foreach (var ll in toCheckLL)
            {
                var infoTask = GetLLReadyInOutSlots(ll);
                llSwapWafers[ll] = new List<WaferTask>();
                llSwapActions[ll] = new List<MoveItem>();
                llSwapTime[ll] = 0;
                if (!IsLLReservedByEFEM(ll))
                {
                    // Candidates are wafers in a PM, bound for a load port, not moving, whose PM
                    // is ready within 2 and that may enter this loadlock. At most as many are
                    // taken as there are free hands and Item3 slots, e.g. 2 hands and 1 slot gives
                    // 1.
                    var waferTasks = _lstWaferTasks
                        .Where(wafer => ModuleHelper.IsPm(wafer.currentMod) && 
                                        ModuleHelper.IsLoadPort(wafer.destMod) &&
                                        wafer.movingStatus == RState.End &&
                                        _dictModuleTask[wafer.currentMod].TimeToReady <= 2 &&
                                        CanWaferGotoLL(wafer, ll))
                        .Take(Math.Min(freeHands.Length, infoTask.Item3.Count))
                        .ToList();
                    // llSwapActions[ll] was just created empty, so prePickTime is 0 here. The
                    // loadlock must be ready now, and loadlock wafers are picked only when their
                    // destination is ready now.
                    int prePickTime = 10 * llSwapActions[ll].Count;
                    int hIndex = 0;

                    if (_dictModuleTask[ll].TimeToReady <= prePickTime)
                    {
                        foreach (var wafer in waferTasks)
                        {
                            if (hIndex < freeHands.Length)
                            {
                                llSwapWafers[ll].Add(wafer);
                                // The move starts from the robot because the PM wafer is expected
                                // to be on freeHands[hIndex] by then. It fills Item3 slots in the
                                // same order as the hands.
                                llSwapActions[ll].Add(new MoveItem(ModuleName.TMRobot, (int)freeHands[hIndex], ll,
                                    infoTask.Item3[hIndex],
                                    freeHands[hIndex], ModuleName.NA));
                                hIndex++;
                            }
                        }

                        int llIndex = 0;
                        hIndex = 0;
                        // Picks reuse the same hands from index 0, since each hand has just
                        // emptied into the loadlock.
                        foreach (var slot in infoTask.Item1)
                        {
                            WaferTask wafer =
                                _lstWaferTasks.Find(task => task.currentMod == ll && task.currentSlot == slot);
                            if (wafer == null)
                            {
                                continue;
                            }

                            if (_dictModuleTask[wafer.destMod].TimeToReady <= prePickTime)
                            {
                                if (!_dictModuleTask[wafer.destMod].Scheduler.IsOnline ||
                                    freeHands.Length <= llIndex)
                                {
                                    // Unlike the other plan, the loop keeps scanning when hands
                                    // run out; every further wafer is skipped here.
                                    continue;
                                }
                                else if (_lstWaferTasks.Exists(task => task.currentMod == wafer.destMod))
                                {
                                    //PM target has wafer
                                    if (freeHands.Length == 2 && llIndex == 0)
                                    {
                                        //2 free hands
                                        //do a swap since there are other LL wafer can visit the PM
                                        if (_dictModuleTask.Count(mod =>
                                            ModuleHelper.IsPm(mod.Key) && mod.Value.TimeToReady <= prePickTime &&
                                            Singleton<WaferManager>.Instance.CheckNoWafer(mod.Key, 0)) == 0
                                            || infoTask.Item1.Count == 1 /*最后一片lc wafer*/)
                                        {
                                            // Same rule as in FindBestLLSwapPlan: with the
                                            // destination occupied, take a single pick only when
                                            // two hands are free, no empty PM is ready, or this is
                                            // the loadlock's last wafer.
                                            llSwapActions[ll].Add(new MoveItem(ll, slot, ModuleName.TMRobot,
                                                (int)freeHands[llIndex],
                                                freeHands[llIndex], ModuleName.NA));
                                            llIndex++;
                                            break;
                                        }
                                    }

                                    continue;
                                }

                                llSwapActions[ll].Add(new MoveItem(ll, slot, ModuleName.TMRobot,
                                    (int)freeHands[llIndex],
                                    freeHands[llIndex], ModuleName.NA));
                                llIndex++;
                            }
                        }

                        // The score weights returned wafers double and adds 2 for a vacuum
                        // loadlock that receives any. Example: 2 returns, 2 placements and 1 pick
                        // score 2*2+3 = 7, or 9 when IsVac.
                        llSwapTime[ll] = llSwapWafers[ll].Count * 2 + llSwapActions[ll].Count +
                                         (_dictModuleTask[ll].Scheduler.IsVac && llSwapWafers[ll].Count > 0 ? 2 : 0);
                    }
                }
            }

            // The highest-scoring loadlock is returned even when its lists are empty, e.g. both
            // scoring 0.
            ModuleName targetLL = llSwapTime.OrderByDescending(v => v.Value).First().Key;
            return (llSwapWafers[targetLL], targetLL, llSwapActions[targetLL]);
        }

        /// <summary>
        /// Picks the loadlock in lls that can best serve the given PM wafers under fixed slot
        /// assignment. It returns NA when no loadlock scores above 0.
        /// </summary>
        private ModuleName FindTheBestMovePathWithFixSlot(IEnumerable<KeyValuePair<ModuleName, ModuleTask>> lls,
                    List<WaferTask> pmWafers)
        {
            Dictionary<ModuleName, int> llpostscores = new Dictionary<ModuleName, int>();
            foreach (var ll in lls)
            {
                var infoTask = GetLLFixedReadyInOutSlots(ll.Key);
                // Score is the number of PM wafers allowed into this loadlock, capped at its fixed
                // Item3 slot count, plus its Item4 count. Example: 3 allowed wafers, 2 Item3 slots
                // and 1 Item4 entry score 3.
                llpostscores[ll.Key] = Math.Min(pmWafers.Where(wt => CanWaferGotoLL(wt, ll.Key)).Count(),
                        GetLLFixedReadyInOutSlots(ll.Key).Item3.Count) + infoTask.Item4.Count;
            }
            // First throws when lls is empty, so callers must pass at least one loadlock.
            ModuleName targetLL = llpostscores.OrderByDescending(v => v.Value).First().Key;
            return llpostscores[targetLL] > 0 ? targetLL : ModuleName.NA;
        }

        /// <summary>
        /// Applies a plan in list order by routing the wafer at each move's source module and slot
        /// to the move's destination.
        /// </summary>
        private void RoutingTMSwapActions(List<MoveItem> actions)
        {
            foreach (var action in actions)
            {
                if (ModuleHelper.IsTMRobot(action.SourceModule))
                {
                    // Each action's source must currently hold a wafer task; Find returns null
                    // otherwise, and calling RouteTo on it throws.
                    _lstWaferTasks.Find(wafer =>
                        wafer.currentMod == ModuleName.TMRobot && wafer.currentSlot == action.SourceSlot)
                        .RouteTo(action.DestinationModule, action.DestinationSlot);
                }
                else
                {
                    _lstWaferTasks.Find(wafer => wafer.currentMod == action.SourceModule && wafer.currentSlot == action.SourceSlot)
                        .RouteTo(action.DestinationModule, action.DestinationSlot);
                }
            }
        }

    }
}
