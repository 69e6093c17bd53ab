/*
 * Schedules the vacuum-side transfer robot for manual wafer return and PM clean routing.
 * RoutingVacWafers is the entry point. It lets queued or running robot actions finish first. When
 * the robot is idle, it tries to return the wafer at the head of _qeReturnWafers from its PM to a
 * loadlock slot, and otherwise falls back to normal two-slot vacuum routing. The two clean-task
 * checks report whether any online PM, or one given PM, has a pending clean.
 */
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.Util;
using MECF.Framework.Common.CommonData;
using MECF.Framework.Common.Device.Bases;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.RecipeCenter;
using System;
using System.Collections.Generic;
using System.Linq;
using Venus_Core;
using Torrozo.Core.RT.Fsm;
using System.Runtime.CompilerServices;
using Venus_RT.Modules;
using MECF.Framework.Common.DBCore;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Sorter.Common;
using System.Windows;
using MECF.Framework.Common.Schedulers;

namespace Venus_RT.Modules
{
    /// <summary>
    /// Smart scheduling for KEPLER 2200
    /// </summary>
    internal partial class Kepler2200SystemDispatcher : ICycle
    {
        #region 手动返片
        /// <summary>
        /// Returns true only after both robot moves are queued and the wafer leaves the return
        /// queue. On false the wafer stays at the head, so the next idle cycle retries it.
        /// </summary>
        private bool ManaulReturnPMWafer()
        {
            // Peek throws on an empty queue, so callers must first check that
            // _qeReturnWafers.Count is above zero.
            var waferInfo = _qeReturnWafers.Peek();

            // 1. 判断是否为PM
            if (ModuleHelper.IsPm((ModuleName)waferInfo.Station))
            {
                // 1. 判断Hand
                if (_lstWaferTasks.Count(wt => ModuleHelper.IsTMRobot(wt.currentMod)) == 0)
                {
                    // 当前TM的free Hand数量，有free手，则开始找放LL的位置。
                    var tmHands = GetTMValidFreeHands(_lstWaferTasks.Where(wt => ModuleHelper.IsTMRobot(wt.currentMod)).ToList(), new List<MoveItem>());

                    //  存不存在这个state的stateMachine     通常返片时存在。
                    var waferTask = _lstWaferTasks.Find(wt => (int)wt.currentMod == waferInfo.Station && wt.waferId == waferInfo.InnerId);

                    // 同时满足片存不存在这个state的stateMachine，且有free的hand， 则开始搬运。
                    if (waferTask != null && tmHands.Count > 0)
                    {
                        // Return() runs as soon as the task and a free hand are found, before any
                        // loadlock is checked.
                        waferTask.Return();

                        // 2. 找到可以放wafer到LL资源
                        var listLL = _dictModuleTask.Where(mod => ModuleHelper.IsLoadLock(mod.Key) && CanWaferGotoLL(waferTask, mod.Key)
                                                                            && GetLLReadyInOutSlots(mod.Key).Item3.Count > 0
                                                                            && !IsLLReservedByEFEM(mod.Key)
                                                                            );

                        // The first loadlock in the dictionary's enumeration order wins.
                        if (listLL.Count() > 0)
                        {
                            // Item3 is fetched again for the chosen loadlock, and its first listed
                            // slot becomes the place target.
                            var safeSlotLLWafer = GetLLReadyInOutSlots(listLL.First().Key).Item3;
                            var slot = safeSlotLLWafer.First();

                            // 3. 解析。【PM --> TM】 【TM --> LL】
                            var list1 = new List<MoveItem> { new MoveItem(waferTask.currentMod, 0, ModuleName.TMRobot, (int)tmHands.First(), tmHands.First(), ModuleName.System) };

                            // The same hand is used for both moves: the pick from the PM loads it,
                            // and this place empties it. The hand value cast to int serves as the
                            // robot slot.
                            var list2 = new List<MoveItem> { new MoveItem(ModuleName.TMRobot, (int)tmHands.First(), listLL.First().Key, slot, tmHands.First(), ModuleName.System) };

                            // These are enqueued pick first, then place, so the PM pick is queued
                            // ahead of the loadlock place.
                            _tmSchdActions.Enqueue(list1);
                            _tmSchdActions.Enqueue(list2);

                            // The wafer is dequeued only after its moves are queued.
                            _qeReturnWafers.Dequeue();

                            return true;
                        }
                    }
                }
            }
            return false;
        }

        #region Pm清腔房相关命令
        /// <summary>
        /// pm清腔房相关流程
        /// </summary>
        private void RoutingVacWafers()
        {
            //清腔PM优先级大于手动返片
            if (_tmSchdActions.Count > 0 || _curTmAction.Count > 0)
            {
                // Anything queued or in progress blocks new routing decisions until it is done.
                RunSchdTMActions();
            }
            else if (_tmRobotStatus == RState.Idle)
            {
                // The Count check short-circuits, so ManaulReturnPMWafer never peeks an empty
                // queue.
                if (_qeReturnWafers.Count > 0 && ManaulReturnPMWafer())
                {
                    return;
                }
                // This is reached when nothing is waiting to return or the return could not be
                // scheduled yet.
                Routing2SlotVacSystem();
            }
            return;
        }
        /// <summary>
        /// 判断是否有PM需要清腔房
        /// </summary>
        /// <returns></returns>
        private bool HasPendingCleanTask()
        {
            foreach (var keyModule in _dictModuleTask)
            {
                // Offline PMs are skipped. The cast expects every PM entry to be a PMTask.
                if (ModuleHelper.IsPm(keyModule.Key) && keyModule.Value.Scheduler.IsOnline &&
                    (keyModule.Value as PMTask).HasPendingCleanTask) {
                    return true;
                }
            }
            return false;
        }
        private bool PMHasPendingCleanTask(ModuleName pm)
        {
            // This looks up the given PM directly by key.
            ModuleTask mod = _dictModuleTask[pm];
            if (ModuleHelper.IsPm(mod.Module) && mod.Scheduler.IsOnline &&
                (mod as PMTask).HasPendingCleanTask)
            {
                return true;
            }
            return false;
        }
        #endregion
        #endregion
    }
}
