/*
 * Queues and dispatches wafer moves for the transfer-module robot. PostMoveItems and SendMoveItems
 * turn incoming MoveItem arrays into SchedulerItem commands (pick, place, swap and their PM forms)
 * held in _schedulerList. Each read of IsAvailable, when the TM entity is idle and either online
 * or outside auto mode, calls RunSchedulers. RunSchedulers checks the last posted command against
 * the wafer tracker, then dequeues and posts the next command to the TM entity, recording its
 * message id in _entityTaskToken. IsAvailable becomes true only once the queue is empty and the
 * last task is confirmed done; ResetTask drops both the queue and the token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Venus_RT.Scheduler;
using Torrozo.Sorter.Common;
using MECF.Framework.Common.Schedulers;
using Torrozo.Core.RT.Log;
using MECF.Framework.Common.Equipment;
using Torrozo.Core.Util;
using MECF.Framework.Common.SubstrateTrackings;
using Torrozo.Core.RT.SCCore;
using Venus_Core;

namespace Venus_RT.Modules.Schedulers
{
    public class SchedulerTMRobot : SchedulerModule
    {
        /// <summary>
        /// Sentinel meaning no command is outstanding; CheckTaskDone treats it as already done.
        /// </summary>
        private const int NoTaskToken = 268435441;

        TMEntity _entity;
        SchedulerItem _currentScheduler;
        /// <summary>
        /// Cached TM.SingleArmOption: 0 lets PostMoveItems try its combined swap patterns, 1 keeps
        /// FingerB out of SelectFreeHand and 2 keeps FingerA out. SelectFreeHand re-reads it, but
        /// PostMoveItems tests it for 0 before that re-read.
        /// </summary>
        int _singleArmOption;

        /// <summary>
        /// Message id of the command last posted to the TM entity, or NoTaskToken; CheckTaskDone
        /// switches on it to choose which wafer-presence test proves completion.
        /// </summary>
        public int _entityTaskToken = NoTaskToken;

        public SchedulerTMRobot()
            :base(ModuleName.TM.ToString())
        {
            _entity = Singleton<RouteManager>.Instance.TM;
            _singleArmOption = SC.GetValue<int>("TM.SingleArmOption");
        }

        /// <summary>
        /// FIFO of commands waiting to be posted; RunSchedulers takes one at a time and only after
        /// the previous one passes CheckTaskDone.
        /// </summary>
        private Queue<SchedulerItem> _schedulerList = new Queue<SchedulerItem>();

        public override bool IsAvailable
        {
            get 
            {
                if (_entity.IsIdle)
                {
                    if (_entity.IsOnline || !Singleton<RouteManager>.Instance.IsAutoMode)
                    {
                        // Reading this property dispatches the next queued command as a side
                        // effect, so polling it is what drives the queue forward.
                        return RunSchedulers();
                    }
                }
                return false;
            }
        }

        public override bool IsOnline
        {
            get { return _entity.IsOnline; }
        }

        public override bool IsIdle
        {
            get { return _entity.IsIdle; }
        }

        public override bool IsError
        {
            get { return _entity.IsError; }
        }

        public RState RobotStatus
        {
            get { return _entity.RobotStatus; }
        }

        public override bool IsVac
        {
            get
            {
                return _entity.IsTMVac;
            }
        }

        public override bool IsAtm
        {
            get
            {
                return _entity.IsTMATM;
            }
        }

        /// <summary>
        /// Decides completion from wafer positions in the tracker, not from the entity's status.
        /// Every test reads the first MoveItem of the current command, and the Swap case also reads
        /// the last one.
        /// </summary>
        private bool CheckTaskDone()
        {
            bool isDone = false;

            switch (_entityTaskToken)
            {
                case (int)TMEntity.MSG.Pick:
                case (int)TMEntity.MSG.PMPick:
                    // Pick and Place share one test: a wafer now sits at the first move's
                    // destination and none remains at its source.
                    if (
                        Singleton<WaferManager>.Instance.CheckHasWafer(_currentScheduler.moveList.Peek().DestinationModule, _currentScheduler.moveList.Peek().DestinationSlot)//wafer in destination port
                        && Singleton<WaferManager>.Instance.CheckNoWafer(_currentScheduler.moveList.Peek().SourceModule, _currentScheduler.moveList.Peek().SourceSlot)//wafer left source
                        )
                    {
                        isDone = true;
                    }
                    break;
                case (int)TMEntity.MSG.Place:
                case (int)TMEntity.MSG.PMPlace:
                    if (
                        Singleton<WaferManager>.Instance.CheckHasWafer(_currentScheduler.moveList.Peek().DestinationModule, _currentScheduler.moveList.Peek().DestinationSlot)//wafer in destination port
                        && Singleton<WaferManager>.Instance.CheckNoWafer(_currentScheduler.moveList.Peek().SourceModule, _currentScheduler.moveList.Peek().SourceSlot)//wafer left source
                        )
                    {
                        isDone = true;
                    }
                    break;
                // After a PM swap both ends of the first move hold a wafer, since the source slot
                // has received the other wafer.
                case (int)TMEntity.MSG.PMSwap:
                    if (
                        Singleton<WaferManager>.Instance.CheckHasWafer(_currentScheduler.moveList.Peek().DestinationModule, _currentScheduler.moveList.Peek().DestinationSlot)//wafer in destination port
                        && Singleton<WaferManager>.Instance.CheckHasWafer(_currentScheduler.moveList.Peek().SourceModule, _currentScheduler.moveList.Peek().SourceSlot)
                        )
                    {
                        isDone = true;
                    }
                    break;
                // For Swap, the destinations of the first and last moves must both be occupied; a
                // single-move Swap checks the same slot twice.
                case (int)TMEntity.MSG.Swap:
                    if (
                        Singleton<WaferManager>.Instance.CheckHasWafer(_currentScheduler.moveList.Peek().DestinationModule, _currentScheduler.moveList.Peek().DestinationSlot)//wafer in destination port
                        && Singleton<WaferManager>.Instance.CheckHasWafer(_currentScheduler.moveList.Last().DestinationModule, _currentScheduler.moveList.Last().DestinationSlot)//wafer in destination port 2
                        )
                    {
                        isDone = true;
                    }
                    break;
                case NoTaskToken:
                    isDone = true;
                    break;
                // Any other token never reports done, so RunSchedulers keeps waiting and posts
                // nothing further.
                default:
                    break;
            }

            // The token is cleared and the completion logged once; later calls hit the NoTaskToken
            // case and return true without consulting the wafer map.
            if (isDone && _entityTaskToken != NoTaskToken)
            {
                _entityTaskToken = NoTaskToken;
                LOG.Write(eEvent.DEBUG_SCHEDULER, ModuleName.TM, string.Format("Scheduler, {0} Task done: {1}", _currentScheduler.target, _currentScheduler.MoveType));
            }

            return isDone;
        }

        /// <summary>
        /// Prefers FingerA, then FingerB, each only when empty and not excluded by the option. For
        /// example, with option 1 and a wafer on FingerA, FingerA is skipped as occupied and
        /// FingerB as excluded, so the result is NoUse.
        /// </summary>
        private Hand SelectFreeHand()
        {
            _singleArmOption = SC.GetValue<int>("TM.SingleArmOption");

            if (Singleton<WaferManager>.Instance.CheckNoWafer(ModuleName.TMRobot, (int)RobotArmLocation.FingerA)
                && _singleArmOption != 2)
            {
                return Hand.FingerA;
            }

            if (Singleton<WaferManager>.Instance.CheckNoWafer(ModuleName.TMRobot, (int)RobotArmLocation.FingerB)
                && _singleArmOption != 1)
            {
                return Hand.FingerB;
            }

            return Hand.NoUse;
        }

        /// <summary>
        /// Returns true only when the entity is idle, the last command is done and nothing is
        /// queued; every other path returns false, including right after a command is posted.
        /// </summary>
        private bool RunSchedulers()
        {
            if (_entity.IsIdle && CheckTaskDone())
            {
                if (_schedulerList.Count == 0)
                {
                    return true;
                }

                _currentScheduler = _schedulerList.Dequeue();

                // The moves are copied into a fresh queue for the message, leaving the command's
                // own moveList intact for the Peek and Last calls in CheckTaskDone.
                Queue<MoveItem> moveItems = new Queue<MoveItem>();
                foreach (var item in _currentScheduler.moveList)
                {
                    moveItems.Enqueue(item);
                    // Slots are logged one-based, so slot 0 appears as Slot 1.
                    LOG.Write(eEvent.INFO_TM_ROBOT, ModuleName.TMRobot, string.Format("TM Moving Items: {0} Slot {1} => {2} Slot {3}",
                        item.SourceModule, item.SourceSlot + 1, item.DestinationModule, item.DestinationSlot + 1));
                }

                // If the entity refuses the message, the token falls back to NoTaskToken. That
                // command is then dropped, and the next call moves on to the following one.
                if (_entity.CheckToPostMessage((int)_currentScheduler.MoveType, new object[] { moveItems }))
                {
                    _entityTaskToken = (int)_currentScheduler.MoveType;
                }
                else
                {
                    _entityTaskToken = NoTaskToken;
                }
            }

            return false;
        }

        /// <summary>
        /// Packs the items into commands and returns false only when no arm is free and the first
        /// item does not start on the robot. When both arms are empty and single-arm mode is off,
        /// recognised patterns become combined swap sequences. Otherwise, or when no pattern
        /// matches, each item becomes separate pick and place commands. Packing is followed by an
        /// immediate dispatch attempt.
        /// </summary>
        public bool PostMoveItems(MoveItem[] items)
        {
            //receive a list of move from external, build the scheduler for the task base on scheduler library.

            foreach (var item in items)
            {
                LOG.Write(eEvent.DEBUG_SCHEDULER, ModuleName.TMRobot, string.Format("Post Moving Item: {0} Slot {1} => {2} Slot {3}",
                    item.SourceModule, item.SourceSlot + 1, item.DestinationModule, item.DestinationSlot + 1));
            }

            //Lplace Lpick Swap
            if (Singleton<WaferManager>.Instance.CheckNoWafer(ModuleName.TMRobot, (int)RobotArmLocation.FingerA)
                && Singleton<WaferManager>.Instance.CheckNoWafer(ModuleName.TMRobot, (int)RobotArmLocation.FingerB)
                && _singleArmOption == 0)
            {
                // Four items: the first two go into one load lock and the last two come out of it.
                // Both arms are preloaded before a single Swap at that load lock.
                if (items.Length == 4)
                {
                    if (ModuleHelper.IsLoadLock(items[0].DestinationModule)
                        && items[0].DestinationModule == items[1].DestinationModule
                        && items[0].DestinationModule == items[2].SourceModule
                        && items[0].DestinationModule == items[3].SourceModule)
                    {
                        PackSwapCmds(items, TMEntity.MSG.Swap, 2);
                    }
                }
                else if (items.Length == 3)
                {
                    // Three items where two go into the load lock and one comes out: both arms are
                    // preloaded, and the Swap takes out the third item's wafer on hand 0.
                    if (ModuleHelper.IsLoadLock(items[0].DestinationModule)
                        && items[0].DestinationModule == items[1].DestinationModule
                        && items[0].DestinationModule == items[2].SourceModule)
                    {
                        PackSwapCmds(items, TMEntity.MSG.Swap, 2);
                    }
                    else if (ModuleHelper.IsLoadLock(items[0].DestinationModule)
                        && items[0].DestinationModule == items[1].SourceModule
                        && items[0].DestinationModule == items[2].SourceModule)
                    {
                        PackSwapCmds(items, TMEntity.MSG.Swap, 1);
                    }
                    else if(ModuleHelper.IsLoadLock(items[0].SourceModule)
                        && items[0].SourceModule == items[1].SourceModule
                        && ModuleHelper.IsPm(items[1].DestinationModule)
                        && items[1].DestinationModule == items[2].SourceModule)//lla-pm - lpw
                    {   //lpw src
                        SchedulerItem pick = new SchedulerItem();
                        pick.MoveType = TMEntity.MSG.Swap;
                        pick.target = items[0].SourceModule;
                        pick.moveList = new Queue<MoveItem>();
                        //picking
                        pick.moveList.Enqueue(new MoveItem(items[0].SourceModule, items[0].SourceSlot, ModuleName.TMRobot, (int)RobotArmSignal.FingerLower, Hand.FingerLower));//src
                        pick.moveList.Enqueue(new MoveItem(items[1].SourceModule, items[1].SourceSlot, ModuleName.TMRobot, (int)RobotArmSignal.FingerUpper, Hand.FingerUpper));//src
                        _schedulerList.Enqueue(pick);


                        //placing
                        SchedulerItem place = new SchedulerItem();
                        place.MoveType = TMEntity.MSG.PMPlace;
                        place.target = items[0].DestinationModule;
                        place.moveList = new Queue<MoveItem>();
                        place.moveList.Enqueue(new MoveItem(ModuleName.TMRobot, (int)Hand.FingerLower, items[0].DestinationModule, items[0].DestinationSlot, Hand.FingerLower));
                        _schedulerList.Enqueue(place);

                        SchedulerItem swap = new SchedulerItem();
                        swap.MoveType = TMEntity.MSG.PMSwap;
                        swap.target = items[2].SourceModule;
                        swap.moveList = new Queue<MoveItem>();
                        swap.moveList.Enqueue(new MoveItem(items[2].SourceModule, items[2].SourceSlot, ModuleName.TMRobot, (int)RobotArmSignal.FingerLower, Hand.FingerLower));//src
                        swap.moveList.Enqueue(new MoveItem(ModuleName.TMRobot, (int)RobotArmSignal.FingerUpper, items[1].DestinationModule, items[1].DestinationSlot, Hand.FingerUpper));
                        _schedulerList.Enqueue(swap);


                        // The wafer taken from the PM on the lower finger gets a separate place
                        // only when it is bound for a load lock; for any other destination it
                        // stays on the robot.
                        if (ModuleHelper.IsLoadLock(items[2].DestinationModule))
                        {
                            SchedulerItem place1 = new SchedulerItem();
                            place1.MoveType = TMEntity.MSG.Place;
                            place1.target = items[2].DestinationModule;
                            place1.moveList = new Queue<MoveItem>();
                            place1.moveList.Enqueue(new MoveItem(ModuleName.TMRobot, (int)Hand.FingerLower, items[2].DestinationModule, items[2].DestinationSlot, Hand.FingerLower));
                            _schedulerList.Enqueue(place1);
                        }
                    }
                }
                else if (items.Length == 2)
                {
                    // Two wafers into the same load lock: both are preloaded, and the Swap holds
                    // only their places.
                    if (ModuleHelper.IsLoadLock(items[0].DestinationModule)
                        && items[0].DestinationModule == items[1].DestinationModule)
                    {
                        PackSwapCmds(items, TMEntity.MSG.Swap, 2);
                    }
                    else if (ModuleHelper.IsLoadLock(items[0].SourceModule)
                        && items[0].SourceModule == items[1].SourceModule)
                    {
                        // With swapIndex 0 nothing is preloaded: the Swap picks both wafers from
                        // the load lock onto hands 0 and 1, and each is then placed by its own
                        // command.
                        PackSwapCmds(items, TMEntity.MSG.Swap, 0);
                    }
                    else if (ModuleHelper.IsPm(items[0].SourceModule)
                        && items[0].SourceModule == items[1].DestinationModule)
                    {
                        PackPMSwapCmds(items);
                    }
                }
            }

            Hand selected_arm = SelectFreeHand();
            // A missing free arm is tolerated when the first item already starts on the robot,
            // because such a move needs no empty finger.
            if (selected_arm == Hand.NoUse && !ModuleHelper.IsTMRobot(items[0].SourceModule))
            {
                LOG.Write(eEvent.INFO_SCHEDULER, ModuleName.TMRobot, "No Free Arm to transfer wafer");
                return false;
            }

            // The per-item path runs only while the queue is empty after pattern packing, whether
            // no pattern applied or the swap branch was skipped.
            if (_schedulerList.Count == 0)// if 'PackSwapCmds' does not work
            {
                foreach (var item in items)
                {
                    // A move touching neither arm becomes a pick onto selected_arm followed by a
                    // place from it. Every such item uses the same arm, so each pick is queued
                    // after the previous item's place.
                    if (!(ModuleHelper.IsTMRobot(item.SourceModule) || ModuleHelper.IsTMRobot(item.DestinationModule)))
                    {
                        SchedulerItem picksc = new SchedulerItem();
                        picksc.MoveType = ModuleHelper.IsLoadLock(item.SourceModule) ? TMEntity.MSG.Pick : TMEntity.MSG.PMPick;
                        picksc.target = item.SourceModule;
                        picksc.moveList = new Queue<MoveItem>();
                        picksc.moveList.Enqueue(new MoveItem(item.SourceModule, item.SourceSlot, ModuleName.TMRobot, (int)selected_arm, selected_arm));
                        _schedulerList.Enqueue(picksc);

                        picksc = new SchedulerItem();
                        picksc.MoveType = ModuleHelper.IsLoadLock(item.DestinationModule) ? TMEntity.MSG.Place : TMEntity.MSG.PMPlace;
                        picksc.target = item.DestinationModule;
                        picksc.moveList = new Queue<MoveItem>();
                        picksc.moveList.Enqueue(new MoveItem(ModuleName.TMRobot, (int)selected_arm, item.DestinationModule, item.DestinationSlot, selected_arm));
                        _schedulerList.Enqueue(picksc);
                    }
                    else if (ModuleHelper.IsTMRobot(item.SourceModule))
                    {
                        SchedulerItem nWaferCmd = new SchedulerItem();

                        nWaferCmd.MoveType = ModuleHelper.IsLoadLock(item.DestinationModule) ? TMEntity.MSG.Place : TMEntity.MSG.PMPlace;
                        nWaferCmd.target = item.DestinationModule;
                        nWaferCmd.moveList = new Queue<MoveItem>();
                        nWaferCmd.moveList.Enqueue(new MoveItem(ModuleName.TMRobot, (int)item.SourceSlot, item.DestinationModule, item.DestinationSlot, (Hand)item.SourceSlot));
                        _schedulerList.Enqueue(nWaferCmd);
                    }
                    else if (ModuleHelper.IsTMRobot(item.DestinationModule))
                    {
                        SchedulerItem nWaferCmd = new SchedulerItem();
                        nWaferCmd.MoveType = ModuleHelper.IsLoadLock(item.SourceModule) ? TMEntity.MSG.Pick : TMEntity.MSG.PMPick;
                        nWaferCmd.target = item.SourceModule;
                        nWaferCmd.moveList = new Queue<MoveItem>();
                        nWaferCmd.moveList.Enqueue(new MoveItem(item.SourceModule, item.SourceSlot, ModuleName.TMRobot, (int)item.DestinationSlot, (Hand)item.DestinationSlot));
                        _schedulerList.Enqueue(nWaferCmd);
                    }
                }
            }

            // Posts the first queued command at once if the entity is idle and the previous task
            // is done; the result is ignored and true is returned either way.
            this.RunSchedulers();
            return true;
        }

        /// <summary>
        /// Expects item 0 to leave a PM and item 1 to enter that PM. Item 1's wafer is preloaded
        /// onto the lower finger unless it already sits on the robot. The PMSwap then picks item
        /// 0's wafer onto the upper finger and places the lower one into item 1's destination. A
        /// final Place moves the upper wafer on unless its destination is the robot.
        /// </summary>
        private void PackPMSwapCmds(MoveItem[] swapItems)
        {
            if (!ModuleHelper.IsTMRobot(swapItems[1].SourceModule))
            {
                SchedulerItem pick = new SchedulerItem();
                pick.MoveType = TMEntity.MSG.Pick;
                pick.target = swapItems[1].SourceModule;
                pick.moveList = new Queue<MoveItem>();
                pick.moveList.Enqueue(new MoveItem(swapItems[1].SourceModule, swapItems[1].SourceSlot, ModuleName.TMRobot, (int)RobotArmSignal.FingerLower, Hand.FingerLower));
                _schedulerList.Enqueue(pick);
            }

            //picking
            SchedulerItem op = new SchedulerItem();
            op.MoveType = TMEntity.MSG.PMSwap;
            op.target = swapItems[0].SourceModule;
            op.moveList = new Queue<MoveItem>();
            op.moveList.Enqueue(new MoveItem(swapItems[0].SourceModule, swapItems[0].SourceSlot, ModuleName.TMRobot, (int)RobotArmSignal.FingerUpper, Hand.FingerUpper));
            op.moveList.Enqueue(new MoveItem(ModuleName.TMRobot, (int)RobotArmSignal.FingerLower, swapItems[1].DestinationModule, swapItems[1].DestinationSlot, Hand.FingerLower));
            _schedulerList.Enqueue(op);

            if (!ModuleHelper.IsTMRobot(swapItems[0].DestinationModule))
            {
                SchedulerItem place = new SchedulerItem();
                place.MoveType = TMEntity.MSG.Place;
                place.target = swapItems[0].DestinationModule;
                place.moveList = new Queue<MoveItem>();
                place.moveList.Enqueue(new MoveItem(ModuleName.TMRobot, (int)RobotArmSignal.FingerUpper, swapItems[0].DestinationModule, swapItems[0].DestinationSlot, Hand.FingerUpper));
                _schedulerList.Enqueue(place);
            }
        }

        /// <summary>
        /// Items before swapIndex are loaded by separate picks onto hands 0, 1 and so on, and their
        /// places go into one swap command targeted at item 0's destination. The swap then picks
        /// the remaining items onto hands counted from 0, and each of those is placed by its own
        /// command. For example, with three items and swapIndex 1: item 0 is picked onto hand 0;
        /// the swap places hand 0 and picks items 1 and 2 onto hands 0 and 1; two places follow.
        /// </summary>
        private void PackSwapCmds(MoveItem[] swapItems, TMEntity.MSG swapType, int swapIndex)
        {
            SchedulerItem swap = new SchedulerItem();
            swap.MoveType = swapType;
            swap.target = swapItems[0].DestinationModule;
            swap.moveList = new Queue<MoveItem>();

            for (int i = 0; i < swapIndex; i++) //fingerA
            {
                // When an item already starts on the robot, neither its pick nor its place into
                // the swap target is added.
                if (!ModuleHelper.IsTMRobot(swapItems[i].SourceModule))
                {
                    SchedulerItem pick = new SchedulerItem();
                    pick.MoveType = ModuleHelper.IsLoadLock(swapItems[i].SourceModule) ? TMEntity.MSG.Pick : TMEntity.MSG.PMPick;
                    pick.target = swapItems[i].SourceModule;
                    pick.moveList = new Queue<MoveItem>();
                    pick.moveList.Enqueue(new MoveItem(swapItems[i].SourceModule, swapItems[i].SourceSlot, ModuleName.TMRobot, i, (Hand)(i)));
                    _schedulerList.Enqueue(pick);

                    swap.moveList.Enqueue(new MoveItem(ModuleName.TMRobot, (i), swapItems[i].DestinationModule, swapItems[i].DestinationSlot, (Hand)(i)));
                }
            }

            // Outgoing wafers take hand i - swapIndex, so they reuse hand numbers from 0 upward
            // after the preloaded wafers have been placed.
            for (int i = swapIndex; i < swapItems.Length; i++) //fingerB       
                swap.moveList.Enqueue(new MoveItem(swapItems[i].SourceModule, swapItems[i].SourceSlot, ModuleName.TMRobot, (i - swapIndex), (Hand)(i - swapIndex)));

            _schedulerList.Enqueue(swap);

            for (int i = swapIndex; i < swapItems.Length; i++) //fingerB       
            {
                // A separate place is queued only for wafers whose destination is not the robot;
                // Place or PMPlace is chosen by whether the destination is a load lock.
                if (!ModuleHelper.IsTMRobot(swapItems[i].DestinationModule))
                {
                    SchedulerItem place = new SchedulerItem();
                    place.MoveType = ModuleHelper.IsLoadLock(swapItems[i].DestinationModule) ? TMEntity.MSG.Place : TMEntity.MSG.PMPlace;
                    place.target = swapItems[i].DestinationModule;
                    place.moveList = new Queue<MoveItem>();
                    place.moveList.Enqueue(new MoveItem(ModuleName.TMRobot, (i - swapIndex), swapItems[i].DestinationModule, swapItems[i].DestinationSlot, (Hand)(i - swapIndex)));
                    _schedulerList.Enqueue(place);
                }
            }
        }

        /// <summary>
        /// Queues all items as one command without splitting them and without dispatching; the next
        /// IsAvailable read posts it. The type follows from which end is the robot, whether Module
        /// is a load lock, and how many items there are. For example, two items moving from a load
        /// lock onto the robot become one Swap, while a single one becomes Pick.
        /// </summary>
        public bool SendMoveItems(MoveItem[] items)
        {
            void PackMoveItems(TMEntity.MSG cmdType, MoveItem[] actions)
            {
                SchedulerItem schItem = new SchedulerItem();
                schItem.MoveType = cmdType;
                schItem.target = actions[0].DestinationModule;
                schItem.moveList = new Queue<MoveItem>();
                foreach (var item in actions)
                {
                    schItem.moveList.Enqueue(item);
                }
                _schedulerList.Enqueue(schItem);
            }

            // Every item must share the same Module value; the first mismatch rejects the whole
            // batch before anything is queued.
            for (int i = 1; i < items.Length; i++)
            {
                if (items[i - 1].Module != items[i].Module)
                {
                    LOG.Write(eEvent.ERR_SCHEDULER, ModuleName.TMRobot, string.Format("the actions for {0} and for {1} should not put together", items[i - 1].Module, items[i].Module));
                    return false;
                }
            }

            if (ModuleHelper.IsTMRobot(items[0].DestinationModule))
            {
                if (ModuleHelper.IsLoadLock(items[0].Module))
                {
                    PackMoveItems((items.Length > 1) ? TMEntity.MSG.Swap : TMEntity.MSG.Pick, items);
                }
                else
                {
                    PackMoveItems((items.Length > 1) ? TMEntity.MSG.PMSwap : TMEntity.MSG.PMPick, items);
                }
            }
            else if (ModuleHelper.IsTMRobot(items[0].SourceModule))
            {
                if (ModuleHelper.IsLoadLock(items[0].Module))
                {
                    PackMoveItems((items.Length > 1) ? TMEntity.MSG.Swap : TMEntity.MSG.Place, items);
                }
                else
                {
                    // A PM place accepts exactly one move; more are rejected with nothing queued.
                    if (items.Length == 1)
                    {
                        PackMoveItems(TMEntity.MSG.PMPlace, items);
                    }
                    else
                    {
                        LOG.Write(eEvent.ERR_SCHEDULER, ModuleName.TMRobot, "multi actons for PM place command");
                        return false;
                    }
                }
            }
            else
            {
                // Moves with the robot at neither end are rejected without a log entry.
                return false;
            }

            foreach (var item in items)
            {
                LOG.Write(eEvent.DEBUG_SCHEDULER, ModuleName.TMRobot, string.Format("Post Moving Item: {0} Slot {1} => {2} Slot {3}",
                    item.SourceModule, item.SourceSlot + 1, item.DestinationModule, item.DestinationSlot + 1));
            }
            return true;
        }

        public override void ResetTask()
        {
            base.ResetTask();
            // The token is reset along with the queue, so the next CheckTaskDone passes
            // immediately instead of waiting on a command that was dropped.
            _entityTaskToken = NoTaskToken;
            _schedulerList.Clear();
        }

        /// <summary>
        /// Collects each load lock named in the items that reports ATM, skipping duplicates and the
        /// first item's source, and posts a pump-to-vacuum message to each one. Nothing is sent for
        /// an empty array or in ATM mode.
        /// </summary>
        private void PrepareLLPressure(MoveItem[] items)
        {
            if (items.Length == 0 || RouteManager.IsATMMode)
                return;

            // The first item's source is treated as the robot's starting point and is never pumped
            // here.
            ModuleName tmHome = items[0].SourceModule;
            List<ModuleName> withPin = new List<ModuleName>(); 

            for (int i = 0; i < items.Length; i++)
            {
                if (ModuleHelper.IsLoadLock(items[i].SourceModule)
                    && Singleton<RouteManager>.Instance.GetLL(items[i].SourceModule).IsATM
                    && (!withPin.Contains(items[i].SourceModule))
                    && (items[i].SourceModule != tmHome))
                {
                    withPin.Add(items[i].SourceModule);
                }
                if (ModuleHelper.IsLoadLock(items[i].DestinationModule)
                    && Singleton<RouteManager>.Instance.GetLL(items[i].DestinationModule).IsATM
                    && (!withPin.Contains(items[i].DestinationModule))
                    && (items[i].DestinationModule != tmHome))
                {
                    withPin.Add(items[i].DestinationModule);
                }
            }

            foreach (ModuleName p in withPin)
            {
                Singleton<RouteManager>.Instance.GetLL(p).CheckToPostMessage((int)LLEntity.MSG.P_PumpVac);
            }
        }
    }
}
