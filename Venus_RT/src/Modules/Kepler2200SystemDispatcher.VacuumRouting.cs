/*
 * Plans the transfer-module robot's next moves for a layout with two loadlocks (LLA, LLB) and
 * several PMs, and queues each plan as a list of MoveItem on _tmSchdActions. The first split is on
 * LLInOutPath. LMM and EIL give the two loadlocks fixed in and out roles. Other paths are handled
 * by what the robot holds and by where its soonest-ready wafer is going. Decisions read shared
 * state: _lstWaferTasks, _dictModuleTask with each module's TimeToReady, HasWafer and scheduler
 * flags, the arm option and the priority arm. Some branches also change a WaferTask's destination
 * or route, or a wafer's process state, before any queued move runs. The method stops once it has
 * queued a plan, so at most one plan is added per call.
 */
using System;
using System.Collections.Generic;
using MECF.Framework.Common.Schedulers;
using MECF.Framework.Common.Equipment;
using Venus_Core;
using MECF.Framework.Common.Utilities;
using Torrozo.Core.Util;
using MECF.Framework.Common.DBCore;
using MECF.Framework.Common.Jobs;
using System.Data;
using System.Linq;
using MECF.Framework.Common.SubstrateTrackings;
using Torrozo.Core.Common;
using MECF.Framework.Common.CommonData;
using Torrozo.Core.RT.Log;
using MECF.Framework.Common.DataCenter;
using Torrozo.Sorter.Common;

namespace Venus_RT.Modules
{
    internal partial class Kepler2200SystemDispatcher : Torrozo.Core.RT.Routine.ICycle
    {
        /// <summary>
        /// Robot arms are addressed two ways: the Hand value and its int cast, which doubles as the
        /// robot slot number. A wafer on robot slot 0 is therefore moved with (Hand)0. PMs are
        /// always addressed at slot 0.
        /// </summary>
        private void Routing2SlotVacSystem()
        {
            // Sorting by TimeForNextModuleReady puts the wafer whose next module will be ready
            // soonest at index 0. Every later robotWafers[0] check therefore acts on the most
            // urgent wafer the robot holds.
            List<WaferTask> robotWafers = _lstWaferTasks.Where(wafer => ModuleHelper.IsTMRobot(wafer.currentMod)).OrderBy(wafer => TimeForNextModuleReady(wafer)).ToList();
            // freeArms lists the empty arms. Code below takes freeArms[0] as the arm that picks
            // and freeArms[1] as a second empty arm.
            var freeArms = GetTMFreeHand();

            // bCondTransferReady means the arms are in the state the arm option needs for a fresh
            // pick.
            bool bCondTransferReady = false;
            if (_tmRobotSingleArmOption == 0 && freeArms.Count == 2)//单独使用时都需要是空的
            {
                bCondTransferReady = true;
            }
            else if (_tmRobotSingleArmOption == 1 || _tmRobotSingleArmOption == 2)//有一个arm是空的
            {
                // With option 1 or 2, two free arms leave bCondTransferReady false, because
                // exactly one free arm is required.
                if (freeArms.Count == 1)
                {
                    bCondTransferReady = true;
                }
            }

            // LMM gives inLL = LLA and outLL = LLB. EIL swaps them, giving inLL = LLB and outLL =
            // LLA.
            if (LLInOutPath == SequenceLLInOutPath.LMM || LLInOutPath == SequenceLLInOutPath.EIL)
            {
                //内外切换，LMM是冲内切外，EIL是冲外切内
                ModuleName inLL = LLInOutPath == SequenceLLInOutPath.LMM ? ModuleName.LLA : ModuleName.LLB;
                ModuleName outLL = LLInOutPath == SequenceLLInOutPath.LMM ? ModuleName.LLB : ModuleName.LLA;

                var llaInOutSlots = GetLLReadyInOutSlots(inLL);
                var llbInOutSlots = GetLLReadyInOutSlots(outLL);
                // The as-casts assume both loadlock entries in _dictModuleTask are LoadlockTask
                // instances.
                LoadlockTask llInTask = _dictModuleTask[inLL] as LoadlockTask;
                LoadlockTask llOutTask = _dictModuleTask[outLL] as LoadlockTask;
                // With an empty robot, the order is: first try to start a wafer from inLL, then
                // empty a ready PM, then try the combined inner-to-outer switch.
                if (robotWafers.Count == 0)//TM没有wafer,DeadLock到waferLoop，WafOnRobot==0 Next
                {
                    // The pick from inLL is only planned when inLL will be ready for the robot
                    // within 10 and still has an in-idle slot.
                    if (llInTask.ReayForTMInTime(10) && llaInOutSlots.Item1.Count > 0)
                    {
                        List<MoveItem> actionList = new List<MoveItem>();

                        // These are the wafers currently sitting in the in-side loadlock. Their
                        // order in _lstWaferTasks decides which one wins ties below.
                        List<WaferTask> inLLWafers = _lstWaferTasks.FindAll(wt => wt.currentMod == inLL).ToList();
                        if (_tmRobotSingleArmOption == 0)//双手同时冲内切外的情况
                        {
                            // This fast path needs exactly two wafers in inLL, both arms free, and
                            // at least one destination whose scheduler is available. Otherwise
                            // control drops to the TimeToReady-based loop below.
                            if (inLLWafers.Count == 2 && (_dictModuleTask.Where(x => x.Key == inLLWafers[0].destMod).FirstOrDefault().Value.Scheduler.IsAvailable ||
                                _dictModuleTask.Where(x => x.Key == inLLWafers[1].destMod).FirstOrDefault().Value.Scheduler.IsAvailable) && bCondTransferReady)
                            {
                                // Preference order is: wafer 0 to an available, empty PM, then
                                // wafer 1 to an available, empty PM, then wafer 0 or wafer 1 to
                                // any available PM. Each choice queues only the pick, with System
                                // as the last argument.
                                if (_dictModuleTask.Where(x => x.Key == inLLWafers[0].destMod).FirstOrDefault().Value.Scheduler.IsAvailable)
                                {
                                    if (!_dictModuleTask.Where(x => x.Key == inLLWafers[0].destMod).FirstOrDefault().Value.HasWafer)
                                    {
                                        actionList.Add(new MoveItem(inLLWafers[0].currentMod, inLLWafers[0].currentSlot, ModuleName.TMRobot, (int)freeArms[0], freeArms[0], ModuleName.System));
                                        _tmSchdActions.Enqueue(actionList);
                                        return;
                                    }
                                }
                                if (_dictModuleTask.Where(x => x.Key == inLLWafers[1].destMod).FirstOrDefault().Value.Scheduler.IsAvailable)
                                {
                                    if (!_dictModuleTask.Where(x => x.Key == inLLWafers[1].destMod).FirstOrDefault().Value.HasWafer)
                                    {
                                        actionList.Add(new MoveItem(inLLWafers[1].currentMod, inLLWafers[1].currentSlot, ModuleName.TMRobot, (int)freeArms[0], freeArms[0], ModuleName.System));
                                        _tmSchdActions.Enqueue(actionList);
                                        return;
                                    }
                                }
                                // Reached when both available destinations already hold a wafer.
                                // The pick still goes ahead so the robot is loaded before the PM
                                // frees up.
                                if (_dictModuleTask.Where(x => x.Key == inLLWafers[0].destMod).FirstOrDefault().Value.Scheduler.IsAvailable)
                                {
                                    actionList.Add(new MoveItem(inLLWafers[0].currentMod, inLLWafers[0].currentSlot, ModuleName.TMRobot, (int)freeArms[0], freeArms[0], ModuleName.System));
                                    _tmSchdActions.Enqueue(actionList);
                                    return;
                                }
                                if (_dictModuleTask.Where(x => x.Key == inLLWafers[1].destMod).FirstOrDefault().Value.Scheduler.IsAvailable)
                                {
                                    actionList.Add(new MoveItem(inLLWafers[1].currentMod, inLLWafers[1].currentSlot, ModuleName.TMRobot, (int)freeArms[0], freeArms[0], ModuleName.System));
                                    _tmSchdActions.Enqueue(actionList);
                                    return;
                                }
                            }

                            // Wafers are tried in list order. The first whose destination PM will
                            // be ready sooner than _prePickFromLoadLock gets planned, and the
                            // method returns.
                            foreach (var startWafer in inLLWafers)
                            {
                                if (_dictModuleTask[startWafer.destMod].HasWafer == false && _dictModuleTask[startWafer.destMod].TimeToReady < _prePickFromLoadLock)//目标PM已经有了基板或者等待小于时间门限制
                                {
                                    if (_dictModuleTask[startWafer.destMod].TimeToReady > 5)//使用门限来减少TM的等待次数
                                    {
                                        // The last MoveItem argument names the destination PM only
                                        // when that PM still needs more than 5 time-to-ready.
                                        // Otherwise it is System. For example, TimeToReady 12
                                        // passes DestinationPM and TimeToReady 3 passes System.
                                        _tmSchdActions.Enqueue(new List<MoveItem>
                                        {
                                            //从LL到PM，使用准备好的arm，PostAction目标PM
                                            new MoveItem(startWafer.currentMod, startWafer.currentSlot, ModuleName.TMRobot,(int)freeArms[0], freeArms[0],startWafer.DestinationPM),
                                        });
                                    }
                                    else
                                    {
                                        _tmSchdActions.Enqueue(new List<MoveItem>
                                        {
                                            //从LL到PM，使用准备好的arm，PostAction目标PM
                                            new MoveItem(startWafer.currentMod, startWafer.currentSlot, ModuleName.TMRobot,(int)freeArms[0], freeArms[0],ModuleName.System),
                                        });
                                    }
                                    if (startWafer.processRecipe == "")//rp clean and loopback
                                    {
                                        // The loop-back place targets LLB slot 0, so it is only
                                        // planned while LLB holds no wafer. If LLB is occupied,
                                        // only the pick stays queued.
                                        if (!_dictModuleTask[ModuleName.LLB].HasWafer)
                                        {
                                            // Sending the wafer back to its source changes the
                                            // task's route before any move has run. Later routing
                                            // then treats it as an outbound wafer.
                                            startWafer.destMod = startWafer.sourceMod;
                                            startWafer.destSlot = startWafer.sourceSlot;
                                            // The wafer is still looked up at its loadlock slot,
                                            // because the queued pick has not executed yet.
                                            WaferManager.Instance.GetWafer(startWafer.currentMod, startWafer.currentSlot).ProcessState = EnumWaferProcessStatus.Inprocess;

                                            // 将RP Wafer放回到LoadLock2
                                            _tmSchdActions.Enqueue(new List<MoveItem>
                                        {
                                            new MoveItem(ModuleName.TMRobot,(int)freeArms[0], ModuleName.LLB,0, freeArms[0],ModuleName.System)
                                        });
                                        }
                                        // This returns even when LLB is occupied, so the wafer's
                                        // ordinary place step into the PM is never queued for an
                                        // empty-recipe wafer.
                                        return;
                                    }
                                    // A separate list is queued for the place into the empty
                                    // destination PM. The place uses the same arm as the pick, so
                                    // the two lists run in sequence.
                                    _tmSchdActions.Enqueue(new List<MoveItem>
                                    {
                                        //从LL到PM，使用准备好的arm，PostAction目标PM
                                        new MoveItem(ModuleName.TMRobot,(int)freeArms[0], startWafer.destMod,0, freeArms[0],ModuleName.System),
                                    });
                                    return;
                                }
                                else if(_dictModuleTask[startWafer.destMod].HasWafer && _dictModuleTask[startWafer.destMod].TimeToReady < _prePickFromLoadLock)
                                {
                                    if (_dictModuleTask[startWafer.destMod].TimeToReady > 5)//使用门限来减少TM的等待次数
                                    {
                                        _tmSchdActions.Enqueue(new List<MoveItem>
                                        {
                                            //从LL到PM，使用准备好的arm，PostAction目标PM
                                            new MoveItem(startWafer.currentMod, startWafer.currentSlot, ModuleName.TMRobot,(int)freeArms[0], freeArms[0],startWafer.DestinationPM),
                                        });
                                        // The destination module is passed through DestinationPM
                                        // here, unlike the single-arm branch, which passes
                                        // destMod.
                                        return;
                                    }
                                    _tmSchdActions.Enqueue(new List<MoveItem>
                                        {
                                            //从LL到PM，使用准备好的arm，PostAction目标PM
                                            new MoveItem(startWafer.currentMod, startWafer.currentSlot, ModuleName.TMRobot,(int)freeArms[0], freeArms[0],ModuleName.System),
                                        });
                                    return;
                                }
                            }
                        }
                        else//单手臂切内外情况下
                        {
                            // Single-arm mode handles only a destination PM that is empty and
                            // ready within _prePickFromLoadLock. A destination that still holds a
                            // wafer plans nothing here, and control continues to the PM-unload
                            // logic below.
                            foreach (var startWafer in inLLWafers)
                            {
                                if (_dictModuleTask[startWafer.destMod].HasWafer == false && _dictModuleTask[startWafer.destMod].TimeToReady < _prePickFromLoadLock)//目标PM已经有了基板或者等待小于时间门限制
                                {
                                    if (_dictModuleTask[startWafer.destMod].TimeToReady > 5)//使用门限来减少TM的等待次数
                                    {
                                        // The source is given as inLL rather than
                                        // startWafer.currentMod. The two are equal because
                                        // inLLWafers was filtered on currentMod == inLL.
                                        _tmSchdActions.Enqueue(new List<MoveItem>
                                        {
                                            //从LL到PM，使用准备好的arm，PostAction目标PM
                                            new MoveItem(inLL, startWafer.currentSlot, ModuleName.TMRobot,(int)freeArms[0], freeArms[0],startWafer.destMod),
                                        });
                                    }
                                    else
                                    {
                                        _tmSchdActions.Enqueue(new List<MoveItem>
                                        {
                                            //从LL到PM，使用准备好的arm，PostAction目标PM
                                            new MoveItem(inLL, startWafer.currentSlot, ModuleName.TMRobot,(int)freeArms[0], freeArms[0],ModuleName.System),
                                        });
                                    }
                                    // Only a pick is queued in single-arm mode. The place into the
                                    // PM is planned on a later call, once the robot holds the
                                    // wafer.
                                    return;
                                }
                            }
                        }
                    }

                    // A pending clean task anywhere blocks both unloading PMs and the
                    // inner-to-outer switch below.
                    if (bCondTransferReady && !HasPendingCleanTask())
                    {
                        // The candidate PMs are online, hold a wafer, and will be ready sooner
                        // than _prePickFromLoadLock. They are sorted so the PM ready soonest comes
                        // first.
                        var readyOutPMs = _dictModuleTask.Where(mod => ModuleHelper.IsPm(mod.Key) && mod.Value.Scheduler.IsOnline && mod.Value.HasWafer
                        && mod.Value.TimeToReady < _prePickFromLoadLock)
                            .OrderBy(mod => mod.Value.TimeToReady).ToList();

                        foreach (var pm in readyOutPMs)
                        {
                            // In dual-arm mode a PM is only unloaded when no wafer task is heading
                            // to it, which keeps the swap path free for PMs with an incoming
                            // wafer. Other arm options unload regardless.
                            if (_lstWaferTasks.Where(x => x.destMod == pm.Key).Count() == 0 || _tmRobotSingleArmOption != 0)
                            {
                                int target = 0;
                                // Dual-arm mode picks with the arm opposite the priority arm. For
                                // example, _tmRobotPriorityArm 0 gives target 1. Option 1 always
                                // uses arm 0, and option 2 always uses arm 1.
                                switch (_tmRobotSingleArmOption)
                                {
                                    case 0:
                                        target = _tmRobotPriorityArm == 0 ? 1 : 0;
                                        break;
                                    case 1:
                                        target = 0;
                                        break;
                                    case 2:
                                        target = 1;
                                        break;
                                }
                                // This resolves to the same module as pm.Key, through the wafer
                                // task sitting in that PM.
                                ModuleName pmName = _lstWaferTasks.Where(x => x.currentMod == pm.Key).FirstOrDefault().currentMod;
                                _tmSchdActions.Enqueue(new List<MoveItem>()
                                {
                                    new MoveItem(pmName, 0 ,ModuleName.TMRobot,target ,(Hand)target, ModuleName.System),
                                });
                                return;
                            }
                        }


                        // The inner-to-outer switch runs only when no in-use, online PM is empty,
                        // inLL has an in-idle slot, and both arms are free.
                        if (_dictModuleTask.Where(mod => ModuleHelper.IsPm(mod.Key) && _usingPMs.Contains(mod.Key) && !mod.Value.HasWafer && mod.Value.Scheduler.IsOnline).Count() == 0
                            && llaInOutSlots.Item1.Count > 0 && freeArms.Count == 2)//内切外
                        {
                            if (readyOutPMs.Count > 0 && llInTask.ReayForTMInTime(5)
                                && _lstWaferTasks.Exists(wt => wt.currentMod == inLL && readyOutPMs.Exists(kv => kv.Key == wt.destMod)))
                            {

                                // The first choice is the inLL wafer bound for the soonest-ready
                                // PM. The fallback is any inLL wafer bound for a ready-out PM
                                // whose TimeToReady is under 5.
                                var llWafer = _lstWaferTasks.Find(wt => wt.currentMod == inLL && wt.destMod == readyOutPMs.First().Key);
                                if (llWafer == null)
                                {
                                    llWafer = _lstWaferTasks.Find(wt => wt.currentMod == inLL && readyOutPMs.Exists(pm => pm.Key == wt.destMod && pm.Value.TimeToReady < 5));
                                }
                                // Re-checks that the chosen wafer's destination is one of the
                                // ready-out PMs, so the PM exchange below targets a PM that is
                                // about to release its wafer.
                                if (llWafer != null && readyOutPMs.Where(x => x.Key == llWafer.destMod).Count() > 0)
                                {
                                    // The post-action choice follows the soonest-ready PM,
                                    // readyOutPMs.First(), not necessarily llWafer's own
                                    // destination.
                                    if (readyOutPMs.First().Value.TimeToReady > 5)
                                    {
                                        _tmSchdActions.Enqueue(new List<MoveItem>()
                                        {
                                            new MoveItem(inLL, llWafer.currentSlot ,ModuleName.TMRobot,(int)freeArms[0] ,freeArms[0],readyOutPMs.First().Key),
                                        });
                                    }
                                    else
                                    {
                                        _tmSchdActions.Enqueue(new List<MoveItem>()
                                        {
                                            new MoveItem(inLL, llWafer.currentSlot ,ModuleName.TMRobot,(int)freeArms[0] ,freeArms[0], ModuleName.System),
                                        });
                                    }

                                    //连续两步预动作
                                    List<MoveItem> tmEmptyHand = new List<MoveItem>()
                                    {
                                        new MoveItem(llWafer.destMod,0 ,ModuleName.TMRobot,(int)freeArms[1] ,freeArms[1], ModuleName.System),//Hand2 回 llWafer.destMod L48切换到I41,I41切换到i40
                                        new MoveItem(ModuleName.TMRobot,(int)freeArms[0],llWafer.destMod,0,freeArms[0], ModuleName.System)//Hand1 送切换到i40 
                                    };
                                    // This exchange list picks the PM's wafer onto freeArms[1],
                                    // then places the loadlock wafer from freeArms[0] into the
                                    // same PM. Together with the pick above, the robot carries one
                                    // wafer in and one out.
                                    _tmSchdActions.Enqueue(tmEmptyHand);
                                    // When outLL will be ready within 25 and has an out slot, the
                                    // wafer just taken from the PM on freeArms[1] is also queued
                                    // to go straight into outLL.
                                    if (llOutTask.ReayForTMInTime(25) && llbInOutSlots.Item3.Count > 0)//切换L3H Arm 提前切
                                    {
                                        _tmSchdActions.Enqueue(new List<MoveItem>
                                        {
                                            new MoveItem(ModuleName.TMRobot,(int)freeArms[1],outLL,llbInOutSlots.Item3[0],freeArms[1], ModuleName.System)
                                        });
                                    }
                                }
                            }
                            // This returns whether or not a switch was queued, so with no empty PM
                            // the empty-robot branch never falls further.
                            return;
                        }
                    }


                }
                else//TM里面有wafer
                {
                    // Only the most urgent robot wafer is checked for an empty recipe. It is sent
                    // back to LLB slot 0 when LLB is empty.
                    if (robotWafers[0].processRecipe == "")//rp clean and loopback
                    {
                        if (!_dictModuleTask[ModuleName.LLB].HasWafer)
                        {
                            robotWafers[0].destMod = robotWafers[0].sourceMod;
                            robotWafers[0].destSlot = robotWafers[0].sourceSlot;
                            // Marking the wafer Inprocess happens while it is still on the robot,
                            // before the queued place runs.
                            WaferManager.Instance.GetWafer(robotWafers[0].currentMod, robotWafers[0].currentSlot).ProcessState = EnumWaferProcessStatus.Inprocess;

                            // 将RP Wafer放回到LoadLock2
                            _tmSchdActions.Enqueue(new List<MoveItem>
                                    {
                                        new MoveItem(ModuleName.TMRobot,robotWafers[0].currentSlot, ModuleName.LLB,0, (Hand)robotWafers[0].currentSlot,ModuleName.System)
                                    });
                        }
                        // The early return means no other robot wafer is routed on a call where
                        // the most urgent one has an empty recipe, even if LLB is occupied.
                        return;
                    }
                    // Dual-arm outbound case: with every online PM occupied and the urgent wafer
                    // bound for a load port, it goes to outLL.
                    if (_tmRobotSingleArmOption == 0 && !HasPendingCleanTask())// 对外传递情况
                    {
                        if (_dictModuleTask.Where(mod => ModuleHelper.IsPm(mod.Key) && mod.Value.HasWafer == false && mod.Value.Scheduler.IsOnline).Count() == 0 &&
                            ModuleHelper.IsLoadPort(robotWafers[0].destMod))
                        {
                            if (llOutTask.ReayForTMInTime(10) && llbInOutSlots.Item3.Count > 0)
                            {
                                _tmSchdActions.Enqueue(new List<MoveItem>
                                {
                                    new MoveItem(ModuleName.TMRobot,robotWafers[0].currentSlot,outLL, llbInOutSlots.Item3[0],(Hand)robotWafers[0].currentSlot, ModuleName.System)
                                });
                            }

                            // Returning here holds the robot wafer until outLL is ready, rather
                            // than trying PM moves for other robot wafers.
                            return;
                        }
                    }

                    //放到外侧LL1时触发放片并直接取PM的流程
                    //1、放片
                    //2、判断其他PM
                    foreach (var robotWafer in robotWafers)
                    {
                        if (ModuleHelper.IsPm(robotWafer.destMod))
                        {
                            //1、判断PM是否准备好
                            if (_dictModuleTask[robotWafer.destMod].TimeToReady < 5)//PM准备好，马上放进去
                            {
                                //检查PM是否有片，如果有，先取出
                                WaferTask pmSideWafer = _lstWaferTasks.Find(wt => wt.currentMod == robotWafer.destMod);

                                if (_dictModuleTask[robotWafer.destMod].HasWafer == true && pmSideWafer != null)//1、PM里面的wafer可能处于SIP中，不可取片(RV报警）；2、PM里面的wafer需要清洁，不动作
                                {
                                    // The swap is skipped when no arm is free to receive the PM
                                    // wafer, when that wafer still has a wafer-to-wafer clean
                                    // recipe, or when the PM has a pending clean. The loop then
                                    // moves on to the next robot wafer.
                                    if (freeArms.Count <= 0 || !string.IsNullOrWhiteSpace(pmSideWafer.wtwCleanRecipe) || ((PMTask)_dictModuleTask[pmSideWafer.currentMod]).HasPendingCleanTask == true)
                                        continue;
                                    // The swap is one list: pick the PM wafer onto a free arm,
                                    // then place the robot wafer into the PM from its own arm.
                                    List<MoveItem> tmSchdActionsSIP = new List<MoveItem>()
                                    {
                                        new MoveItem(robotWafer.destMod, 0, ModuleName.TMRobot, (int)freeArms[0],freeArms[0],ModuleName.System),
                                        new MoveItem(ModuleName.TMRobot, robotWafer.currentSlot ,robotWafer.destMod,0 ,(Hand)robotWafer.currentSlot, ModuleName.System),
                                    };
                                    _tmSchdActions.Enqueue(tmSchdActionsSIP);
                                    return;
                                }
                                else//PM内部没有wafer的情况，直接传输
                                {
                                    // This also covers a PM flagged HasWafer with no matching
                                    // wafer task, because pmSideWafer is then null.
                                    _tmSchdActions.Enqueue(new List<MoveItem>()
                                    {
                                        new MoveItem(ModuleName.TMRobot,robotWafer.currentSlot, robotWafer.destMod,0,(Hand)robotWafer.currentSlot, ModuleName.System),
                                    });
                                    return;
                                }
                            }
                            else if (_dictModuleTask[robotWafer.destMod].TimeToReady > 20 && freeArms.Count > 0 && llbInOutSlots.Item3.Count > 0)//TM可以在TTR>XX s的时候提前切换llbArmC来等待out侧比较快完成的PM。
                            {
                                // While the robot wafer's PM is far from ready, the free arm is
                                // used to take an outbound wafer from another nearly ready PM into
                                // outLL.
                                if (llOutTask.ReayForTMInTime(10) == true) //判断LLb InOut LLb == inIdle/1/1
                                {
                                    // The outbound candidate is the first task sitting in a PM and
                                    // bound for a load port. It is planned only if its PM will be
                                    // ready within 5.
                                    if (_lstWaferTasks.Count(wt => ModuleHelper.IsPm(wt.currentMod) && ModuleHelper.IsLoadPort(wt.destMod)) > 0)
                                    {
                                        var outPmSideWafer = _lstWaferTasks.Find(wt => ModuleHelper.IsPm(wt.currentMod) && ModuleHelper.IsLoadPort(wt.destMod));
                                        if (outPmSideWafer != null && _dictModuleTask[outPmSideWafer.currentMod].TimeToReady < 5)
                                        {
                                            // The pick and the place into outLL are queued as two
                                            // lists and run in order with the same free arm.
                                            _tmSchdActions.Enqueue(new List<MoveItem>
                                            {
                                                //先取片
                                                new MoveItem(outPmSideWafer.currentMod, 0 ,ModuleName.TMRobot,(int)freeArms[0] ,freeArms[0], ModuleName.System),
                                            });
                                            _tmSchdActions.Enqueue(new List<MoveItem>
                                            {
                                                // C -> B
                                                new MoveItem(ModuleName.TMRobot,(int)freeArms[0], outLL,llbInOutSlots.Item3[0],freeArms[0], ModuleName.System),
                                            });
                                            return;
                                        }
                                    }
                                }

                                // A PM that will be ready after more than 20 moves on to the next
                                // robot wafer when no outbound pick fits. PMs with TimeToReady
                                // from 5 to 20 also fall through to the next wafer.
                                continue;
                            }
                        }
                        else//LL1一次搬送片到LP1/2
                        {
                            // A robot wafer not bound for a PM is placed into outLL's first out
                            // slot once outLL will be ready within 5.
                            if (llOutTask.ReayForTMInTime(5) == true && llbInOutSlots.Item3.Count > 0)
                            {
                                _tmSchdActions.Enqueue(new List<MoveItem>
                                {
                                    new MoveItem(ModuleName.TMRobot,robotWafer.currentSlot, outLL,llbInOutSlots.Item3[0],(Hand)robotWafer.currentSlot, ModuleName.System),
                                });
                                return;
                            }

                        }
                    }
                }
            }
            else if (robotWafers.Count == 0)
            {
                // Outside LMM/EIL with an empty robot, dual-arm mode first empties PMs, then feeds
                // PMs from LLA, then from LLB.
                if (_tmRobotSingleArmOption == 0)
                {
                    // A PM qualifies when no task is heading to it from anywhere except a load
                    // port. Wafers still in a load port do not hold the PM, while wafers in a
                    // loadlock or on the robot do.
                    foreach (var readyPM in _dictModuleTask.Where(x => ModuleHelper.IsPm(x.Key) && x.Value.Scheduler.IsOnline && x.Value.HasWafer
                        && _lstWaferTasks.Where(waferTask => waferTask.destMod == x.Key && !ModuleHelper.IsLoadPort(waferTask.currentMod)).Count() == 0))
                    {
                        int target = 0;
                        // Inside this branch the option is 0, so target is always the arm opposite
                        // _tmRobotPriorityArm.
                        switch (_tmRobotSingleArmOption)
                        {
                            case 0:
                                target = _tmRobotPriorityArm == 0 ? 1 : 0;
                                break;
                            case 1:
                                target = 0;
                                break;
                            case 2:
                                target = 1;
                                break;
                        }
                        _tmSchdActions.Enqueue(new List<MoveItem>()
                        {
                            new MoveItem(readyPM.Key, 0 ,ModuleName.TMRobot,target ,(Hand)target, ModuleName.System),
                        });
                        return;
                    }

                    // Both loadlocks are scanned for wafers bound for a PM. All LLA candidates are
                    // tried before any LLB candidate.
                    var llaWafers = _lstWaferTasks.Where(x => x.currentMod == ModuleName.LLA && ModuleHelper.IsPm(x.destMod));
                    var llbWafers = _lstWaferTasks.Where(x => x.currentMod == ModuleName.LLB && ModuleHelper.IsPm(x.destMod));

                    foreach (var llaWafer in llaWafers)
                    {
                        ModuleName pmName = llaWafer.destMod;
                        var pmTask = _dictModuleTask.Where(x => x.Key == pmName).FirstOrDefault();
                        // In dual-arm mode the destination PM may still hold a wafer. Vacuum is
                        // required on LLA unless the system runs in ATM mode.
                        if (pmTask.Value.TimeToReady < _prePickFromLoadLock && (_dictModuleTask[ModuleName.LLA].Scheduler.IsVac || RouteManager.IsATMMode))
                        {
                            // The threshold here is 0, not 5. Any PM not yet ready gets its name
                            // as the post action, and a PM with TimeToReady 0 gets System.
                            if (pmTask.Value.TimeToReady > 0)
                            {
                                _tmSchdActions.Enqueue(new List<MoveItem>
                                {
                                    new MoveItem(ModuleName.LLA, llaWafer.currentSlot, ModuleName.TMRobot,(int)freeArms[0], freeArms[0], pmName),
                                });
                                return;
                            }
                            _tmSchdActions.Enqueue(new List<MoveItem>
                            {
                                new MoveItem(ModuleName.LLA, llaWafer.currentSlot, ModuleName.TMRobot,(int)freeArms[0], freeArms[0], ModuleName.System),
                            });
                            return;
                        }
                    }

                    foreach (var llbWafer in llbWafers)
                    {
                        ModuleName pmName = llbWafer.destMod;
                        var pmTask = _dictModuleTask.Where(x => x.Key == pmName).FirstOrDefault();
                        // Same rule as the LLA loop, checked against LLB's vacuum state.
                        if (pmTask.Value.TimeToReady < _prePickFromLoadLock && (_dictModuleTask[ModuleName.LLB].Scheduler.IsVac || RouteManager.IsATMMode))
                        {
                            if (pmTask.Value.TimeToReady > 0)
                            {
                                _tmSchdActions.Enqueue(new List<MoveItem>
                                {
                                    new MoveItem(ModuleName.LLB, llbWafer.currentSlot, ModuleName.TMRobot,(int)freeArms[0], freeArms[0], pmName),
                                });
                                return;
                            }
                            _tmSchdActions.Enqueue(new List<MoveItem>
                            {
                                new MoveItem(ModuleName.LLB, llbWafer.currentSlot, ModuleName.TMRobot,(int)freeArms[0], freeArms[0], ModuleName.System),
                            });
                            return;
                        }
                    }
                }
                else
                {
                    // Single-arm mode feeds only empty PMs. It needs the loadlock under vacuum,
                    // with no ATM-mode bypass, and unloads a PM only when no loadlock wafer can be
                    // started.
                    var llaWafers = _lstWaferTasks.Where(x => x.currentMod == ModuleName.LLA && ModuleHelper.IsPm(x.destMod));
                    var llbWafers = _lstWaferTasks.Where(x => x.currentMod == ModuleName.LLB && ModuleHelper.IsPm(x.destMod));

                    foreach (var llaWafer in llaWafers)
                    {
                        if (!_dictModuleTask[llaWafer.destMod].HasWafer && _dictModuleTask[llaWafer.destMod].TimeToReady < _prePickFromLoadLock && _dictModuleTask[ModuleName.LLA].Scheduler.IsVac)
                        {
                            // Same 5 threshold as the LMM/EIL branch. TimeToReady 7 passes the PM
                            // name, and TimeToReady 4 passes System.
                            if (_dictModuleTask[llaWafer.destMod].TimeToReady > 5)//使用门限来减少TM的等待次数
                            {
                                _tmSchdActions.Enqueue(new List<MoveItem>
                                {
                                    new MoveItem(ModuleName.LLA, llaWafer.currentSlot, ModuleName.TMRobot,(int)freeArms[0], freeArms[0], llaWafer.destMod),
                                });
                                return;
                            }
                            _tmSchdActions.Enqueue(new List<MoveItem>
                            {
                                new MoveItem(ModuleName.LLA, llaWafer.currentSlot, ModuleName.TMRobot,(int)freeArms[0], freeArms[0], ModuleName.System),
                            });
                            return;
                        }
                    }

                    foreach (var llbWafer in llbWafers)
                    {
                        if (!_dictModuleTask[llbWafer.destMod].HasWafer && _dictModuleTask[llbWafer.destMod].TimeToReady < _prePickFromLoadLock && _dictModuleTask[ModuleName.LLB].Scheduler.IsVac)
                        {
                            if (_dictModuleTask[llbWafer.destMod].TimeToReady > 5)//使用门限来减少TM的等待次数
                            {
                                _tmSchdActions.Enqueue(new List<MoveItem>
                                {
                                    new MoveItem(ModuleName.LLB, llbWafer.currentSlot, ModuleName.TMRobot,(int)freeArms[0], freeArms[0], llbWafer.destMod),
                                });
                                return;
                            }
                            _tmSchdActions.Enqueue(new List<MoveItem>
                            {
                                new MoveItem(ModuleName.LLB, llbWafer.currentSlot, ModuleName.TMRobot,(int)freeArms[0], freeArms[0], ModuleName.System),
                            });
                            return;
                        }
                    }

                    // Only PMs with TimeToReady exactly 0 are unload candidates, so every entry
                    // shares the same TimeToReady.
                    var readyPMs = _dictModuleTask.Where(mod => ModuleHelper.IsPm(mod.Key) && mod.Value.Scheduler.IsOnline && mod.Value.HasWafer && mod.Value.TimeToReady == 0)
                        .OrderBy(mod => mod.Value.TimeToReady).ToList();
                    if (readyPMs.Count > 0)
                    {
                        ModuleName pickPM = readyPMs.First().Key;
                        // With several ready PMs, the one whose resident wafer has the largest
                        // elapseTime wins. For example, elapseTime 30 and 45 choose the second PM.
                        // Ties keep the earlier PM, and if no value exceeds 0 the first entry
                        // stays.
                        if (readyPMs.Count > 1)
                        {
                            //取等待时间最长的PM
                            int longestTime = 0;
                            readyPMs.ForEach(x =>
                            {
                                // Each ready PM is expected to have a matching wafer task, because
                                // elapseTime is read from FirstOrDefault without a null check.
                                int elapseTime = _lstWaferTasks.Where(y => y.currentMod == x.Key).FirstOrDefault().elapseTime;
                                if (elapseTime > longestTime)
                                {
                                    pickPM = x.Key;
                                    longestTime = elapseTime;
                                }
                            });
                        }
                        _tmSchdActions.Enqueue(new List<MoveItem>
                        {
                            new MoveItem(pickPM, 0, ModuleName.TMRobot,(int)freeArms[0], freeArms[0], ModuleName.System),
                        });
                        return;
                    }
                }
            }
            else if (ModuleHelper.IsPm(robotWafers[0].destMod))//TM到PM的片
            {
                //list:save actions
                List<MoveItem> actionList = new List<MoveItem>();
                // The outbound wafer must be idle, either ARRIVED or INIT, sitting in the robot
                // wafer's destination PM, and bound for a load port.
                var outWafer = _lstWaferTasks.Find(wafer =>
                {
                    if (wafer.movingStatus != RState.ARRIVED && wafer.movingStatus != RState.INIT)
                        return false;
                    else
                        return wafer.currentMod == robotWafers[0].destMod && ModuleHelper.IsLoadPort(wafer.destMod);
                });
                // A swap is only planned in dual-arm mode. With another arm option and an occupied
                // PM, nothing is queued on this call.
                if (outWafer != null && _tmRobotSingleArmOption == 0)
                {
                    //outWafer.currentSlot -> 1- robotWafers[0].currentSlot
                    int slot = 1 - robotWafers[0].currentSlot;
                    // RouteTo records the new location on the task before the queued pick runs, so
                    // a later call already sees the wafer on the robot.
                    outWafer.RouteTo(ModuleName.TMRobot, slot);
                    actionList.Add(new MoveItem(outWafer.currentMod, 0, ModuleName.TMRobot, slot, (Hand)slot, ModuleName.System));
                    // The robot wafer is placed into the PM only when the outbound wafer has no
                    // wafer-to-wafer clean recipe and the PM has no pending clean. Otherwise only
                    // the unload is queued.
                    if (string.IsNullOrWhiteSpace(outWafer.wtwCleanRecipe) && ((PMTask)_dictModuleTask[robotWafers[0].destMod]).HasPendingCleanTask == false)
                    {
                        actionList.Add(new MoveItem(ModuleName.TMRobot, robotWafers[0].currentSlot, outWafer.currentMod, 0, (Hand)robotWafers[0].currentSlot, ModuleName.System));
                    }

                    _tmSchdActions.Enqueue(actionList);
                }
                else if (!_lstWaferTasks.Exists(wafer => wafer.currentMod == robotWafers[0].destMod))
                {
                    // The direct place applies only when no task occupies the destination PM. The
                    // task is routed to the PM before the move executes.
                    robotWafers[0].RouteTo(robotWafers[0].destMod, 0);
                    actionList.Add(new MoveItem(ModuleName.TMRobot, robotWafers[0].currentSlot, robotWafers[0].destMod, 0, (Hand)robotWafers[0].currentSlot, ModuleName.System));
                    _tmSchdActions.Enqueue(actionList);
                }

            }
            else if (ModuleHelper.IsLoadPort(robotWafers[0].destMod))
            {
                // EOL is tried in three steps: place into a loadlock with exactly one out-idle and
                // one out slot, else choose a loadlock by idle and vacuum state, else choose by
                // which inbound wafer's PM is ready first.
                if (robotWafers[0].llInOutPath == SequenceLLInOutPath.EOL)//单block EOL不需要解除block反而放不进去
                {
                    (List<int> inIdle, List<int> outIdle, List<int> outLoc) llaInOutSlots = GetLLReadyInOutSlots(ModuleName.LLA);
                    (List<int> inIdle, List<int> outIdle, List<int> outLoc) llbInOutSlots = GetLLReadyInOutSlots(ModuleName.LLB);
                    // The first step needs a loadlock with exactly one out-idle slot, exactly one
                    // out slot, and ready within 5.
                    if ((llaInOutSlots.outIdle.Count == 1 && llaInOutSlots.outLoc.Count == 1 && ((LoadlockTask)_dictModuleTask[ModuleName.LLA]).ReayForTMInTime(5)) ||
                        (GetLLReadyInOutSlots(ModuleName.LLB).Item2.Count == 1 && llbInOutSlots.outLoc.Count == 1 && ((LoadlockTask)_dictModuleTask[ModuleName.LLB]).ReayForTMInTime(5)))
                    {
                        ModuleName llModule = ModuleName.System;
                        // LLA wins when both qualify. The LLB branch skips the readiness re-check
                        // because the condition above already holds for LLB whenever LLA's part is
                        // false.
                        if (llaInOutSlots.outIdle.Count == 1 && llaInOutSlots.outLoc.Count == 1 && ((LoadlockTask)_dictModuleTask[ModuleName.LLA]).ReayForTMInTime(5))
                        {
                            llModule = ModuleName.LLA;
                        }
                        else if (llbInOutSlots.outIdle.Count == 1 && llbInOutSlots.outLoc.Count == 1)
                        {
                            llModule = ModuleName.LLB;
                        }
                        if (ModuleHelper.IsLoadLock(llModule))
                        {
                            List<MoveItem> llaActionList = new List<MoveItem>();
                            llaActionList.Add(new MoveItem(ModuleName.TMRobot, robotWafers[0].currentSlot, llModule, GetLLReadyInOutSlots(llModule).Item3.First(), (Hand)robotWafers[0].currentSlot, ModuleName.System));
                            _tmSchdActions.Enqueue(llaActionList);
                        }
                        return;
                    }

                    ModuleName llModule2 = ModuleName.System;//此时是内部LL到外侧的LP1/2
                    // In dual-arm mode a loadlock only needs to be idle and under vacuum. ATM mode
                    // alone selects LLA.
                    if (_tmRobotSingleArmOption == 0)
                    {
                        if ((_dictModuleTask[ModuleName.LLA].Scheduler.IsIdle && _dictModuleTask[ModuleName.LLA].Scheduler.IsVac) || RouteManager.IsATMMode)
                        {
                            llModule2 = ModuleName.LLA;
                        }
                        else if ((_dictModuleTask[ModuleName.LLB].Scheduler.IsIdle && _dictModuleTask[ModuleName.LLB].Scheduler.IsVac) || RouteManager.IsATMMode)
                        {
                            llModule2 = ModuleName.LLB;
                        }
                    }
                    else
                    {
                        // Because && binds tighter than ||, ATM mode selects LLA on its own.
                        // Otherwise the loadlock must be idle, under vacuum, and have an out slot.
                        if (_dictModuleTask[ModuleName.LLA].Scheduler.IsIdle && _dictModuleTask[ModuleName.LLA].Scheduler.IsVac
                            && llaInOutSlots.outLoc.Count > 0 || RouteManager.IsATMMode)
                        {
                            llModule2 = ModuleName.LLA;
                        }
                        else if (_dictModuleTask[ModuleName.LLB].Scheduler.IsIdle && _dictModuleTask[ModuleName.LLB].Scheduler.IsVac
                            && llbInOutSlots.outLoc.Count > 0 || RouteManager.IsATMMode)
                        {
                            llModule2 = ModuleName.LLB;
                        }
                    }

                    // When both loadlocks have an in-idle slot, the choice is overridden even if
                    // the chosen loadlock was not selected above.
                    if (llaInOutSlots.inIdle.Count >= 1 && llbInOutSlots.inIdle.Count >= 1)
                    {
                        WaferTask waferInLLa = _lstWaferTasks.FirstOrDefault(x => x.currentMod == ModuleName.LLA && x.currentSlot == llaInOutSlots.inIdle.First());
                        WaferTask waferInLLb = _lstWaferTasks.FirstOrDefault(x => x.currentMod == ModuleName.LLB && x.currentSlot == llbInOutSlots.inIdle.First());
                        // The loadlock whose first in-idle wafer's PM is ready sooner wins, and
                        // ties go to LLA. For example, PM TimeToReady 8 for LLA against 12 for LLB
                        // selects LLA.
                        if (_dictModuleTask[waferInLLa.destMod].TimeToReady <= _dictModuleTask[waferInLLb.destMod].TimeToReady)
                        {
                            llModule2 = ModuleName.LLA;
                        }
                        else
                        {
                            llModule2 = ModuleName.LLB;
                        }
                    }
                    if (ModuleHelper.IsLoadLock(llModule2))
                    {
                        //1.LP到LL的时候如果block模式，只有外侧LL的内部有空余slot，则将外侧LL的片放入内侧
                        //2.LP到LL没有block模式，做到有余量则有余量
                        List<MoveItem> llactionList = new List<MoveItem>();
                        // Dual-arm mode picks an inbound wafer onto the free arm first, then drops
                        // the robot wafer into the slot just vacated. Without such a pick it falls
                        // back to the out slot.
                        if (_tmRobotSingleArmOption == 0)
                        {
                            bool bLL2ArmAConsumed = false;
                            if (GetLLReadyInOutSlots(llModule2).Item1.Count > 0)
                            {
                                // The inbound wafer is taken from the loadlock's first in-idle
                                // slot. It is picked only if its PM will be ready within
                                // _prePickFromLoadLock.
                                WaferTask waferInLLb = _lstWaferTasks.FirstOrDefault(x => x.currentMod == llModule2 && x.currentSlot == GetLLReadyInOutSlots(llModule2).Item1.First());
                                if (_dictModuleTask[waferInLLb.destMod].TimeToReady < _prePickFromLoadLock)
                                {
                                    llactionList.Add(new MoveItem(llModule2, GetLLReadyInOutSlots(llModule2).Item1.First(), ModuleName.TMRobot, (int)freeArms[0], freeArms[0], ModuleName.System));
                                    bLL2ArmAConsumed = true;
                                }
                            }
                            if (bLL2ArmAConsumed == true)
                            {
                                // GetLLReadyInOutSlots is called again here but returns the same
                                // first in-idle slot, because the queued pick has not run yet. The
                                // place lands in the slot being emptied.
                                llactionList.Add(new MoveItem(ModuleName.TMRobot, robotWafers[0].currentSlot, llModule2, GetLLReadyInOutSlots(llModule2).Item1.First(), (Hand)robotWafers[0].currentSlot, ModuleName.System));
                            }
                            else if (GetLLReadyInOutSlots(llModule2).Item3.Count > 0)
                            {
                                llactionList.Add(new MoveItem(ModuleName.TMRobot, robotWafers[0].currentSlot, llModule2, GetLLReadyInOutSlots(llModule2).Item3.First(), (Hand)robotWafers[0].currentSlot, ModuleName.System));
                            }
                        }
                        else
                        {
                            bool bLL2ArmBConsumed = false;
                            // The other arm options place first into the out slot. Only after that
                            // do they pick an inbound wafer onto the same robot slot, since a
                            // single arm must be emptied before it can take a wafer.
                            if (GetLLReadyInOutSlots(llModule2).Item3.Count > 0)
                            {
                                llactionList.Add(new MoveItem(ModuleName.TMRobot, robotWafers[0].currentSlot, llModule2, GetLLReadyInOutSlots(llModule2).Item3.First(), (Hand)robotWafers[0].currentSlot, ModuleName.System));
                                bLL2ArmBConsumed = true;

                            }
                            if (GetLLReadyInOutSlots(llModule2).Item1.Count > 0 && bLL2ArmBConsumed == true)
                            {
                                // This pick reuses the robot slot and hand that just released the
                                // outbound wafer.
                                llactionList.Add(new MoveItem(llModule2, GetLLReadyInOutSlots(llModule2).Item1.First(), ModuleName.TMRobot, robotWafers[0].currentSlot, (Hand)robotWafers[0].currentSlot, ModuleName.System));
                            }
                        }
                        //放入外LL
                        if (llactionList.Count > 0)
                            _tmSchdActions.Enqueue(llactionList);

                        // Once a loadlock is chosen, the method returns even when no action could
                        // be formed.
                        return;
                    }
                }
                else
                {
                    // An OIL wafer goes to LLA. Every other non-EOL path goes to LLB.
                    ModuleName llModuleName = robotWafers[0].llInOutPath == SequenceLLInOutPath.OIL ? ModuleName.LLA : ModuleName.LLB;
                    (List<int> inIdle, List<int> outIdle, List<int> outLoc) llInOutSlots = GetLLReadyInOutSlots(llModuleName);
                    // In ATM mode the vacuum check is skipped, but the one out-idle and one out
                    // slot state is still required.
                    if (llInOutSlots.outIdle.Count == 1 && llInOutSlots.outLoc.Count == 1 && (_dictModuleTask[llModuleName].Scheduler.IsVac || RouteManager.IsATMMode))
                    {
                        List<MoveItem> llActionList = new List<MoveItem>();
                        llActionList.Add(new MoveItem(ModuleName.TMRobot, robotWafers[0].currentSlot, llModuleName, GetLLReadyInOutSlots(llModuleName).Item3.First(), (Hand)robotWafers[0].currentSlot, ModuleName.System));
                        _tmSchdActions.Enqueue(llActionList);
                        return;
                    }

                    // If the single out-idle and out-slot shortcut does not apply, the loadlock
                    // still needs vacuum, or ATM mode, before any exchange is planned.
                    if (_dictModuleTask[llModuleName].Scheduler.IsVac || RouteManager.IsATMMode)
                    {
                        List<MoveItem> llactionList = new List<MoveItem>();
                        if (_tmRobotSingleArmOption == 0)
                        {
                            bool bLLArmAConsumed = false;
                            if (llInOutSlots.inIdle.Count > 0)
                            {
                                // The inbound wafer's destination is read from the task in the
                                // first in-idle slot, which assumes such a task exists.
                                ModuleName destPM = _lstWaferTasks.Where(x => x.currentMod == llModuleName && x.currentSlot == llInOutSlots.inIdle[0]).FirstOrDefault().destMod;
                                // The inbound pick uses a fixed threshold of 15, not
                                // _prePickFromLoadLock, and needs the destination to be a PM.
                                if (ModuleHelper.IsPm(destPM) && _dictModuleTask[destPM].TimeToReady < 15)
                                {
                                    llactionList.Add(new MoveItem(llModuleName, llInOutSlots.inIdle.First(), ModuleName.TMRobot, (int)freeArms[0], freeArms[0], ModuleName.System));
                                    bLLArmAConsumed = true;
                                }
                            }
                            if (bLLArmAConsumed == true)
                            {
                                // The robot wafer goes into the in-idle slot freed by the pick
                                // just queued.
                                llactionList.Add(new MoveItem(ModuleName.TMRobot, robotWafers[0].currentSlot, llModuleName, llInOutSlots.inIdle.First(), (Hand)robotWafers[0].currentSlot, ModuleName.System));
                            }
                            else if (GetLLReadyInOutSlots(llModuleName).Item3.Count > 0)
                            {
                                // The out-slot count is re-read through GetLLReadyInOutSlots, but
                                // the slot placed into comes from the earlier llInOutSlots
                                // snapshot.
                                llactionList.Add(new MoveItem(ModuleName.TMRobot, robotWafers[0].currentSlot, llModuleName, llInOutSlots.outLoc.First(), (Hand)robotWafers[0].currentSlot, ModuleName.System));
                            }
                        }
                        else
                        {
                            bool bLLArmBConsumed = false;
                            if (llInOutSlots.outLoc.Count > 0)
                            {
                                llactionList.Add(new MoveItem(ModuleName.TMRobot, robotWafers[0].currentSlot, llModuleName, llInOutSlots.outLoc.First(), (Hand)robotWafers[0].currentSlot, ModuleName.System));
                                bLLArmBConsumed = true;
                            }
                            if (llInOutSlots.inIdle.Count > 0 && bLLArmBConsumed == true)
                            {
                                llactionList.Add(new MoveItem(llModuleName, llInOutSlots.inIdle.First(), ModuleName.TMRobot, robotWafers[0].currentSlot, (Hand)robotWafers[0].currentSlot, ModuleName.System));
                            }
                        }
                        //放入外LL
                        if (llactionList.Count > 0)
                        {
                            // Returning only when something was queued lets an empty plan end the
                            // method without queuing anything.
                            _tmSchdActions.Enqueue(llactionList);
                            return;
                        }
                    }
                }
            }
        }
    }
}
