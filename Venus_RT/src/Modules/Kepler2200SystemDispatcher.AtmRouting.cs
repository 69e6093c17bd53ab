/*
 * Plans the moves of the atmospheric (EFEM) robot between the wafer-in queue, the Aligner and the
 * two load locks. Each plan is queued into _efemSchdActions as one or more lists of MoveItem, in
 * the order they are meant to run. RoutingATMWafers is the entry point: it runs whatever is
 * already queued or in progress, and it plans new moves only when both are empty and the robot
 * state is End. For the AtmToBoth and AtmToOut paths, Routing2SlotATMSystem orders the two load
 * locks and chooses between ForwardATMWafers, which brings the queue head onto a hand or through
 * the Aligner, and ExchangeWaferWithLL, which swaps wafers with a load lock. Both planners report
 * whether the queue is non-empty, and planning runs only when it starts empty, so true means new
 * moves were added.
 */
using Torrozo.Core.RT.Routine;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using Torrozo.Sorter.Common;
using MECF.Framework.Common.DBCore;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.Jobs;
using MECF.Framework.Common.Schedulers;
using MECF.Framework.Common.SubstrateTrackings;
using System;
using System.Collections.Generic;
using System.Linq;
using Venus_Core;

namespace Venus_RT.Modules
{
    internal partial class Kepler2200SystemDispatcher : ICycle
    {
        /// <summary>
        /// 将等待进入的Wafer取到EFEM机械手上，未对位的Wafer先放到Aligner上
        /// </summary>
        /// <param name="ll"></param>
        /// <returns></returns>
        private bool ForwardATMWafers(ModuleName ll)
        {
            //1-1 判断是否有Wafer等待进入
            if (_qeWaitInWafers.Count == 0)
            {
                return false;
            }

            GetLLReadyInOutSlots(ll);

            //1-2 EFEM机械手和Aligner上处于空闲状态的Wafer
            List<WaferTask> efemRobotMovings =
                _lstWaferTasks.Where(wt => (wt.movingStatus == RState.End || wt.movingStatus == RState.Ready) && (ModuleHelper.IsEFEMRobot(wt.currentMod) || ModuleHelper.IsAligner(wt.currentMod)))
                    .ToList();
            // Each free Hand is also cast to int and used as the robot slot number, so hand and
            // slot stay paired in every MoveItem.
            var freeHands = GetEFEMFreeHand();      // 获取机械手上为空的Hand
            // 取队列中第一片等待进入的Wafer
            WaferTask wafer = _lstWaferTasks.Find(wt => wt.waferId == _qeWaitInWafers.First());

            //1-3 前置条件
            if (freeHands.Count == 0 || wafer == null)
            {
                // Checked before indexing freeHands below. With no free hand nothing can be
                // picked, however many idle wafers the robot and Aligner hold; a null wafer means
                // the queue head has no task.
                return false;
            }

            //1-4 Wafer已经对位，直接取到EFEM机械手上
            if (wafer.IsAligned)
            {
                // An aligned wafer skips the Aligner: one single-move step into the first free
                // hand, after which it leaves the wait queue.
                _efemSchdActions.Enqueue(new List<MoveItem>
                    {
                        new MoveItem(wafer.currentMod, wafer.currentSlot, ModuleName.EfemRobot, (int)freeHands[0], (Hand)freeHands[0])
                    });
                _qeWaitInWafers.Dequeue();
            }
            //1-5 Wafer没有对位，并且机械手和Aligner上都没有Wafer：先取到机械手上，再放到Aligner上
            else if (efemRobotMovings.Count == 0)
            {
                // These are two separate steps, so the pick finishes before the same hand places
                // the wafer on Aligner slot 0.
                _efemSchdActions.Enqueue(new List<MoveItem>
                {
                    new MoveItem(wafer.currentMod, wafer.currentSlot, ModuleName.EfemRobot, (int)freeHands[0], freeHands[0])
                });

                // 将Arm的Wafer放置到Aligner上
                _efemSchdActions.Enqueue(new List<MoveItem>
                {
                    new MoveItem(ModuleName.EfemRobot, (int)freeHands[0], ModuleName.Aligner, 0, freeHands[0])
                });

                // 所有Wafer都是AtmFromOut路径时，记录Aligner和Wafer的目标LL
                if (_lstWaferTasks.All(x => x.llInOutPath == SequenceLLInOutPath.AtmFromOut))
                {
                    (_dictModuleTask[ModuleName.Aligner] as AlignerTask)._destLL = ll;
                    // DestinationLL is written only when every task follows AtmFromOut;
                    // ExchangeWaferWithLL later reads it back to choose the load lock.
                    wafer.DestinationLL = ll;
                }

                // 根据Wafer的路径确定用于计算对位角度的LL
                ModuleName ioToLL = ll;
                // AtmToBoth and AtmToBothSeq take the angle from LLA, AtmToOut and AtmFromBoth
                // from LLB, and any other path from the ll argument.
                if (wafer.llInOutPath == SequenceLLInOutPath.AtmToBoth || wafer.llInOutPath == SequenceLLInOutPath.AtmToBothSeq)
                {
                    ioToLL = ModuleName.LLA;
                }
                else if (wafer.llInOutPath == SequenceLLInOutPath.AtmToOut || wafer.llInOutPath == SequenceLLInOutPath.AtmFromBoth)
                {
                    ioToLL = ModuleName.LLB;
                }

                _qeWaitInWafers.Dequeue();

                int increasingAngle = SC.GetValue<int>($"EFEM.LoadLock.{ioToLL}IncreasingAngle");
                // Worked example: AlignAngle 350 plus IncreasingAngle 20 gives 370 % 360 = 10; in
                // C# a negative sum keeps its sign, so -10 stays -10.
                int angle = (SC.GetValue<int>($"EFEM.LoadLock.{ioToLL}AlignAngle") + increasingAngle) % 360;
                // The angle is stored against the wafer id when the moves are queued, before the
                // wafer reaches the Aligner.
                WaferDataRecorder.SetWaferAngle(wafer.waferId.ToString(), angle);
            }
            //1-6 Aligner上有Wafer并且机械手两只手都空闲：新Wafer取到一只手上，Aligner上的Wafer取到另一只手上，再把新Wafer放到Aligner上
            else if (_lstWaferTasks.Exists(wt => ModuleHelper.IsAligner(wt.currentMod)) && freeHands.Count == 2)
            {
                // This branch needs two free hands, because the Aligner must be emptied before the
                // new wafer can be placed on it.
                WaferTask facedWafer = _lstWaferTasks.Where(wt => ModuleHelper.IsAligner(wt.currentMod)).First();

                // The order matters: the new wafer goes onto freeHands[1], the Aligner wafer onto
                // freeHands[0], and only then does freeHands[1] place the new wafer on the
                // Aligner.
                _efemSchdActions.Enqueue(new List<MoveItem>
                {
                    new MoveItem(wafer.currentMod, wafer.currentSlot, ModuleName.EfemRobot, (int)freeHands[1], freeHands[1])
                });

                _efemSchdActions.Enqueue(new List<MoveItem>
                {
                    new MoveItem(ModuleName.Aligner, 0, ModuleName.EfemRobot, (int)freeHands[0], freeHands[0])
                });

                if (_lstWaferTasks.All(x => x.llInOutPath == SequenceLLInOutPath.AtmFromOut))
                {
                    (_dictModuleTask[ModuleName.Aligner] as AlignerTask)._destLL = facedWafer.DestinationLL;
                    wafer.DestinationLL = facedWafer.DestinationLL;
                }

                _efemSchdActions.Enqueue(new List<MoveItem>
                {
                    new MoveItem(ModuleName.EfemRobot, (int)freeHands[1], ModuleName.Aligner, 0, freeHands[1])
                });

                _qeWaitInWafers.Dequeue();

                ModuleName ioToLL = ll;
                if (wafer.llInOutPath == SequenceLLInOutPath.AtmToBoth || wafer.llInOutPath == SequenceLLInOutPath.AtmToBothSeq)
                {
                    ioToLL = ModuleName.LLA;
                }
                else if (wafer.llInOutPath == SequenceLLInOutPath.AtmToOut || wafer.llInOutPath == SequenceLLInOutPath.AtmFromBoth)
                {
                    ioToLL = ModuleName.LLB;
                }

                int increasingAngle = SC.GetValue<int>($"EFEM.LoadLock.{ioToLL}IncreasingAngle");
                int angle = (SC.GetValue<int>($"EFEM.LoadLock.{ioToLL}AlignAngle") + increasingAngle) % 360;
                WaferDataRecorder.SetWaferAngle(wafer.waferId.ToString(), angle);
            }

            // 如果有动作执行，则返回true，否则如果没有动作执行则返回false
            return _efemSchdActions.Count > 0;
        }

        /// <summary>
        /// efem robot Hand 和 ll 进行交换：已对位的Wafer放入LL，LL中待出的Wafer取出后送往目标位置
        /// </summary>
        /// <param name="ll"></param>
        private bool ExchangeWaferWithLL(ModuleName ll)
        {
            //1、若ll已经被TM预定，则不进行交换
            if (IsLLReservedByTM(ll))
            {
                return false;
            }

            // Item3 lists the slots that can take a wafer and Item2 the slots holding wafers ready
            // to come out; both are indexed by cursors below.
            var llSlots = GetLLReadyInOutSlots(ll);
            // 已对位，并且在EFEM机械手或Aligner上处于空闲状态的Wafer
            List<WaferTask> efemRobotMovings = _lstWaferTasks
                .Where(wafer => (wafer.movingStatus == RState.End || wafer.movingStatus == RState.Ready) && wafer.IsAligned && (ModuleHelper.IsEFEMRobot(wafer.currentMod) || ModuleHelper.IsAligner(wafer.currentMod)))
                .ToList();

            var freeHands = GetEFEMFreeHand();

            // 在线PM的数量
            int checkPMs = _usingPMs.Count(x => _dictModuleTask[x].Scheduler.IsOnline);

            // Every place into the load lock and every pick out of it is collected here and queued
            // as one step. aftHands lists the hands, in order, that will be empty for the picks.
            List<MoveItem> aftPmActions = new List<MoveItem>();
            List<Hand> aftHands = new List<Hand>();
            int i = 0;              // LL放入Slot的索引Index

            // ll里面至少有一个位置可以放入Wafer，并且EFEM Robot机械手有空闲的Hand
            if (llSlots.Item3.Count > 0 && freeHands.Count >= 1)
            {
                // Aligner上有一片已对位的Wafer
                if (efemRobotMovings.Count(wafer => ModuleHelper.IsAligner(wafer.currentMod)) == 1)
                {
                    // 机械手上没有已对位的Wafer，或者LL中可以放入的Slot不少于2个
                    if (efemRobotMovings.Count(wafer => ModuleHelper.IsEFEMRobot(wafer.currentMod)) == 0 || llSlots.Item3.Count >= 2)
                    {
                        WaferTask wafer = efemRobotMovings.Where(wt => ModuleHelper.IsAligner(wt.currentMod)).First();

                        // 所有Wafer都是AtmFromOut路径时，以Wafer记录的目标LL为准
                        if (_lstWaferTasks.All(x => x.llInOutPath == SequenceLLInOutPath.AtmFromOut))
                        {
                            // From here on ll is the wafer's recorded load lock, for the rest of
                            // the method, including the pick-out loop.
                            ll = wafer.DestinationLL;
                        }

                        if (CanWaferGotoLL(wafer, ll) && _dictModuleTask[ll].Scheduler.IsAtm == true)
                        {
                            // 双臂，或者Wafer数量不超过在线PM数量，或者机械手上没有Wafer
                            if (_tmRobotSingleArmOption == 0 || _lstWaferTasks.Count <= checkPMs ||
                                _lstWaferTasks.Count(x => ModuleHelper.IsEFEMRobot(x.currentMod)) == 0)
                            {
                                // The Aligner pick is queued at once as its own step, so it runs
                                // before the batch that places the wafer into the load lock.
                                wafer.RouteTo(ll, llSlots.Item3[i]);

                                // 第一步，先把Aligner中的Wafer取到Arm上
                                _efemSchdActions.Enqueue(new List<MoveItem>
                                {
                                    new MoveItem(wafer.currentMod, wafer.currentSlot, ModuleName.EfemRobot, (int)freeHands[0], freeHands[0])
                                });

                                // 第二步，将Arm上的Wafer放置到LL中
                                aftPmActions.Add(new MoveItem(ModuleName.EfemRobot, (int)freeHands[0], ll, llSlots.Item3[i], freeHands[0]));
                                // The hand that places this wafer is empty afterwards, so it is
                                // listed first for picking a wafer out.
                                aftHands.Add(freeHands[0]);
                                i++;
                            }
                        }
                    }
                }
            }

            // efem wafers
            var efemWafers = efemRobotMovings.Where(wafer => ModuleHelper.IsEFEMRobot(wafer.currentMod))
                .ToArray();
            // With exactly two idle aligned wafers under AtmFromOut, the first one's DestinationLL
            // decides the target.
            if (efemRobotMovings.Count == 2)
            {
                if (_lstWaferTasks.All(x => x.llInOutPath == SequenceLLInOutPath.AtmFromOut))
                {
                    ll = efemRobotMovings[0].DestinationLL;
                }
            }
            // Each wafer on the robot takes the next free slot while slots remain. Its robot slot
            // doubles as its hand, and that hand is listed once for the later picks.
            foreach (WaferTask wafer in efemWafers)
            {
                // 如果Wafer可以进入LL，并且LL中有位置可以放置
                if (CanWaferGotoLL(wafer, ll) && i < llSlots.Item3.Count && _dictModuleTask[ll].Scheduler.IsAtm == true)
                {
                    wafer.RouteTo(ll, llSlots.Item3[i]);
                    // 将Arm上的Wafer放置到LL中
                    aftPmActions.Add(new MoveItem(wafer.currentMod, wafer.currentSlot, ll, llSlots.Item3[i], (Hand)wafer.currentSlot));
                    if (!aftHands.Contains((Hand)wafer.currentSlot))
                    {
                        aftHands.Add((Hand)wafer.currentSlot);
                    }

                    i++;
                }
            }
            // 加入可用且上面没有Wafer的Hand
            if (!aftHands.Contains(Hand.A) && Singleton<WaferManager>.Instance.CheckNoWafer(ModuleName.EfemRobot, Hand.A) &&
                _efemRobotSingleArmOption != 2)
            {
                aftHands.Add(Hand.A);
            }
            if (!aftHands.Contains(Hand.B) && Singleton<WaferManager>.Instance.CheckNoWafer(ModuleName.EfemRobot, Hand.B) &&
                _efemRobotSingleArmOption != 1)
            {
                aftHands.Add(Hand.B);
            }

            // 从LL中取出等待出片的Wafer，再送到Wafer的目标位置
            i = 0;
            List<MoveItem> aftMoveAction = new List<MoveItem>();
            foreach (int slot in llSlots.Item2)
            {
                // The load lock must still be at atmosphere for each slot. A slot with no idle
                // wafer uses no hand, and slots beyond the available hands are left for a later
                // pass.
                if (i < aftHands.Count && (_dictModuleTask[ll] as LoadlockTask).Scheduler.IsAtm == true)
                {
                    WaferTask wafer = _lstWaferTasks.Find(wt =>
                        (wt.movingStatus == RState.End || wt.movingStatus == RState.Ready) &&
                        wt.currentMod == ll && wt.currentSlot == slot);
                    if (wafer != null)
                    {
                        // Each picked wafer is routed to its own destination module and slot.
                        wafer.RouteTo(wafer.destMod, wafer.destSlot);
                        // The pick comes from the slot where the wafer was found; the cursor
                        // counts only the hands used.
                        aftPmActions.Add(new MoveItem(ll, slot, ModuleName.EfemRobot, (int)aftHands[i], aftHands[i]));
                        // Deliveries are kept apart from the batch so that all picks finish before
                        // any wafer is carried away.
                        aftMoveAction.Add(new MoveItem(ModuleName.EfemRobot, (int)aftHands[i], wafer.destMod, wafer.destSlot, aftHands[i]));
                        i++;
                    }
                }
            }

            // Example: out wafers in LL slots 0 and 1, hands A and B empty: the batch holds pick
            // 0→A and pick 1→B, followed by two steps, A→destination and B→destination.
            if (aftPmActions.Count > 0)
            {
                _efemSchdActions.Enqueue(aftPmActions);
            }

            foreach(MoveItem action in aftMoveAction)
            {
                _efemSchdActions.Enqueue(new List<MoveItem>
                {
                    action
                });
            }

            // Planning runs only on an empty queue, so true means something was queued by this
            // call.
            return _efemSchdActions.Count > 0;                  // 只有有操作的时候返回TRUE
        }

        private void RoutingATMWafers()
        {
            // New moves are planned only when nothing is queued and nothing is running, so plans
            // never overlap.
            if (_efemSchdActions.Count > 0 || _curEfemAction.Count > 0)
            {
                RunSchdEFEMActions();
                return;
            }

            // Planning also waits until the robot state is End.
            if (_efemRobotStatus != RState.End)
            {
                return;
            }

            Routing2SlotATMSystem();
        }

        private void Routing2SlotATMSystem()
        {
            // EFEM机械手和Aligner上的Wafer数量
            int wfCount = _lstWaferTasks.Where(wafer => ModuleHelper.IsEFEMRobot(wafer.currentMod) || ModuleHelper.IsAligner(wafer.currentMod)).Count();
            List<WaferTask> efemRobotMovings = _lstWaferTasks.Where(wafer => ModuleHelper.IsEFEMRobot(wafer.currentMod)).ToList();

            //双臂还是单臂
            int efemRobotOptionArm = _efemRobotSingleArmOption == 0 ? 2 : 1;
            
            if (LLInOutPath == SequenceLLInOutPath.AtmToBoth || LLInOutPath == SequenceLLInOutPath.AtmToOut)
            {
                // AtmToBoth makes LLA the earlier lock and LLB the later one; AtmToOut swaps them.
                ModuleName earlierLL = LLInOutPath == SequenceLLInOutPath.AtmToBoth ? ModuleName.LLA : ModuleName.LLB;
                ModuleName laterLL = LLInOutPath == SequenceLLInOutPath.AtmToBoth ? ModuleName.LLB : ModuleName.LLA;
                var llMovings1 = GetLLReadyInOutSlots(earlierLL);
                var llMovings2 = GetLLReadyInOutSlots(laterLL);
                LoadlockTask task1 = _dictModuleTask[earlierLL] as LoadlockTask;
                LoadlockTask task2 = _dictModuleTask[laterLL] as LoadlockTask;
                bool progressAligning = _lstProcessJobs.Exists(pj => pj.State == EnumProcessJobState.Process &&
                                                                     IsSequenceNeedAlign(pj.Sequence));//是否需要Align

                // laterLL 有待出片的Wafer并且即将就绪，优先与laterLL交换
                if (llMovings2.Item2.Count > 0 && task2.ReayForEfemInTime(10)) //ll has out slot 
                {
                    if (ExchangeWaferWithLL(laterLL))
                    {
                        return;
                    }
                }

                if (progressAligning)
                {
                    // && binds before ||, so forwarding runs when robot and Aligner are empty, or
                    // when the earlier lock is ready within 20 and holds fewer wafers than
                    // min(arms, free slots). Example: two arms, two free slots, wfCount 1 gives 2
                    // > 1, so it forwards.
                    if ((wfCount == 0 || task1.ReayForEfemInTime(20) &&
                        Math.Min(efemRobotOptionArm, llMovings1.Item3.Count) > wfCount) &&
                        ForwardATMWafers(earlierLL))
                    {
                        return;
                    }
                }
                else if (task1.ReayForEfemInTime(20) && llMovings1.Item3.Count > efemRobotMovings.Count)
                {
                    // laterLL 明显晚于 earlierLL 就绪，或者 laterLL 放不下机械手上的Wafer
                    if (task2.TimeToReady - task1.TimeToReady > 10 || !task2.ReayForEfemInTime(30) ||
                        llMovings2.Item3.Count < efemRobotMovings.Count)
                    {
                        // Without aligning, forwarding goes to the earlier lock only if the later
                        // one is more than 10 behind, not ready within 30, or lacks room for the
                        // robot's wafers.
                        if (ForwardATMWafers(earlierLL))
                        {
                            return;
                        }
                    }
                }

                // earlierLL 即将就绪，并且机械手上的Wafer已经准备好或者没有等待进入的Wafer
                if (task1.ReayForEfemInTime(5) &&
                    (Math.Min(efemRobotOptionArm, llMovings1.Item3.Count) == wfCount || _qeWaitInWafers.Count == 0))
                {
                    // The method returns after this whether or not anything was queued.
                    ExchangeWaferWithLL(earlierLL);
                    return;
                }
            }

            else
            {
                // Other paths share one load lock for in and out and are planned separately.
                RoutingSameLLInOutATMSystem();
            }
        }
    }
}
