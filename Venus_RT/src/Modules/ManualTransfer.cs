/*
 * Turns one manual wafer move request (source module and slot, destination module and slot) into a
 * queue of single-robot hops, then drives the hops one at a time. Start reads the arm settings,
 * checks a load port destination and picks a route: TM robot only, EFEM robot only, or a
 * vacuum-to-atmosphere crossing staged through a free load lock slot. It then dequeues the first
 * hop. Each Monitor call advances a Waiting, Moving, Idle cycle. A hop is posted to the TM or EFEM
 * robot scheduler once that robot and both end modules are available, and it is done when the
 * wafer with the recorded inner id appears at the hop's destination. The routine ends when the
 * queue is empty, the last hop has landed and its modules are ready again; a scheduler error ends
 * it with Failed.
 */
using System;
using System.Collections.Generic;

using Torrozo.Core.Common;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using Torrozo.Sorter.Common;

using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.CommonData;
using MECF.Framework.Common.Schedulers;
using MECF.Framework.Common.SubstrateTrackings;

using Venus_RT.Modules.Schedulers;
using Venus_RT.Scheduler;
using Venus_Core;


namespace Venus_RT.Modules
{
    public class ManualTransfer : IRoutine
    {
        private SchedulerTMRobot _tmRobot = (SchedulerTMRobot)Singleton<TransferModule>.Instance.GetScheduler(ModuleName.TMRobot);
        private SchedulerEfemRobot _efemRobot = (SchedulerEfemRobot)Singleton<TransferModule>.Instance.GetScheduler(ModuleName.EFEMRobot);
        /// <summary>
        /// Inner id of the wafer at the requested source, captured in Start; arrival is confirmed
        /// by matching this id, not just by the destination slot being occupied.
        /// </summary>
        private Guid _wafer_id;
        /// <summary>
        /// Hops still to run after _current_item; filled in Start and drained one per Idle pass in
        /// MoveWaferForward.
        /// </summary>
        private Queue<MoveItem> _moveTaskQueue = new Queue<MoveItem>();

        /// <summary>
        /// Holds the request passed to Start; Start overwrites only its modules and slots, so its
        /// hand keeps the value set here.
        /// </summary>
        private MoveItem _move_item = new MoveItem(ModuleName.System, 0, ModuleName.System, 0, Hand.None);
        private MovingStatus _moving_status;
        /// <summary>
        /// Rising-edge trigger over the arrival check, so a hop completes on the cycle the wafer
        /// first shows up at its destination.
        /// </summary>
        Torrozo.Core.Util.R_TRIG _wafer_arrive_trig = new Torrozo.Core.Util.R_TRIG();

        /// <summary>
        /// The hop being waited on, posted or just finished; Idle still reads it to decide whether
        /// the previous hop's robot and modules are free before taking the next one.
        /// </summary>
        MoveItem _current_item = new MoveItem(ModuleName.System, 0, ModuleName.System, 0, Hand.None);
        /// <summary>
        /// Arm options: 0 allows both arms, 1 only arm A (slot 0) and 2 only arm B (slot 1), as
        /// CheckSingleArmOption and SelectEfemRobotFreeHand read them.
        /// </summary>
        private int _tmRobotSingleArmOption;
        private int _efemRobotSingleArmOption;

        public ManualTransfer()
        {
            _tmRobotSingleArmOption = SC.GetValue<int>("TM.SingleArmOption");
            _efemRobotSingleArmOption = SC.GetValue<int>("EFEM.SingleArmOption");
        }

        /// <summary>
        /// Expects objs as source module, source slot, destination module and destination slot, in
        /// that order; returns Running with the first hop loaded, or Failed after logging why no
        /// route could be built.
        /// </summary>
        public RState Start(params object[] objs)
        {
            //Read the configure
            _tmRobotSingleArmOption = SC.GetValue<int>("TM.SingleArmOption");
            _efemRobotSingleArmOption = SC.GetValue<int>("EFEM.SingleArmOption");
            // Options above 2 are treated as dual arm (0); the settings are re-read on every
            // Start, so a change applies to the next move.
            if (_tmRobotSingleArmOption > 2)
            {
                _tmRobotSingleArmOption = 0; //default dual arm
            }
            if (_efemRobotSingleArmOption > 2)
            {
                _efemRobotSingleArmOption = 0; //default dual arm
            }

            // Clearing the queue and resetting the trigger drops any state left from a previous
            // move that ended early or failed.
            _moveTaskQueue.Clear();
            _moving_status = MovingStatus.Idle;
            _wafer_arrive_trig.RST = true;

            _move_item.SourceModule = (ModuleName)objs[0];
            _move_item.SourceSlot = (int)objs[1];
            _move_item.DestinationModule = (ModuleName)objs[2];
            _move_item.DestinationSlot = (int)objs[3];
            _wafer_id = Singleton<WaferManager>.Instance.GetWafer(_move_item.SourceModule, _move_item.SourceSlot).InnerId;

            // Only a load port destination is checked for availability here; every other module is
            // checked per hop before posting.
            if (_move_item.DestinationModule.IsLoadPort() && !Singleton<TransferModule>.Instance.GetScheduler(_move_item.DestinationModule).IsAvailable)
            {
                LOG.Write(eEvent.ERR_RECIPE, _move_item.DestinationModule, $"The destination Loadport {_move_item.DestinationModule} is not ready for move wafer.");
                return RState.Failed;
            }

            // When either end is a robot, its slot is the arm index, and a disabled arm fails the
            // whole move before anything is queued. Example: with EFEM option 1 and destination
            // EFEMRobot slot 1, 1 != 0 and 1 != 2, so Start returns Failed.
            if (!CheckSingleArmOption(_move_item.DestinationModule, _move_item.DestinationSlot))
            {
                return RState.Failed;
            }

            if (!CheckSingleArmOption(_move_item.SourceModule, _move_item.SourceSlot))
            {
                return RState.Failed;
            }

            // A crossing needs a load lock slot as the hand-off point between the two robots.
            if (IsCrossTransfer(_move_item))
            {
                // A returned module of System means no installed, available load lock has an empty
                // slot; SelectLLFreeSlot has already logged this.
                SlotItem middleSlot = SelectLLFreeSlot();
                if (middleSlot.Module == ModuleName.System)
                {
                    return RState.Failed;
                }

                // Vacuum to atmosphere: the TM robot places the wafer into the load lock with arm
                // A, and the EFEM robot carries it on. Example: PMA slot 0 to LPA slot 3 with LLA
                // slot 0 free queues PMA0 to LLA0, LLA0 to an EFEM arm, then that arm to LPA3.
                if (_move_item.SourceModule.IsPm() || _move_item.SourceModule.IsTMRobot()) // vac module to EFEM
                {
                    _moveTaskQueue.Enqueue(new MoveItem(_move_item.SourceModule, _move_item.SourceSlot, middleSlot.Module,
                        middleSlot.Slot, Hand.ROBOT_A));
                    if (_move_item.DestinationModule.IsEFEMRobot()) // to EFEM Robot
                    {
                        // With the EFEM robot itself as destination, its slot picks the arm, so
                        // the load lock pick is a single hop.
                        _moveTaskQueue.Enqueue(new MoveItem(middleSlot.Module, middleSlot.Slot, _move_item.DestinationModule,
                        _move_item.DestinationSlot, (Hand)_move_item.DestinationSlot));
                    }
                    else // assign EFEM hand to transfer
                    {
                        // Otherwise a free EFEM arm is chosen now and used for both the pick from
                        // the load lock and the place; its hand number also serves as the robot
                        // slot.
                        Hand robotHand = SelectEfemRobotFreeHand();
                        if (robotHand == Hand.None)
                        {
                            LOG.Write(eEvent.NOFREE_ASSIGN, ModuleName.EFEMRobot, "No free efem robot arm for wafer move.");
                            return RState.Failed;
                        }
                        _moveTaskQueue.Enqueue(new MoveItem(middleSlot.Module, middleSlot.Slot, ModuleName.EFEMRobot,
                        (int)robotHand, robotHand));
                        _moveTaskQueue.Enqueue(new MoveItem(ModuleName.EFEMRobot, (int)robotHand, _move_item.DestinationModule,
                        _move_item.DestinationSlot, robotHand));
                    }
                }
                else  // EFEM module to vac module -- source is efem module
                {
                    // Atmosphere to vacuum: the wafer first reaches the load lock slot by EFEM,
                    // either directly from the arm named by the source slot or through a free arm,
                    // and then the TM leg below moves it on.
                    if (_move_item.SourceModule.IsEFEMRobot())
                    {
                        _moveTaskQueue.Enqueue(new MoveItem(_move_item.SourceModule, _move_item.SourceSlot, middleSlot.Module,
                        middleSlot.Slot, (Hand)_move_item.SourceSlot));
                    }
                    else
                    {
                        Hand robotHand = SelectEfemRobotFreeHand();
                        if (robotHand == Hand.None)
                        {
                            LOG.Write(eEvent.NOFREE_ASSIGN, ModuleName.EFEMRobot, "No free efem robot arm for wafer move.");
                            return RState.Failed;
                        }
                        _moveTaskQueue.Enqueue(new MoveItem(_move_item.SourceModule, _move_item.SourceSlot, ModuleName.EFEMRobot,
                        (int)robotHand, robotHand));

                        _moveTaskQueue.Enqueue(new MoveItem(ModuleName.EFEMRobot, (int)robotHand, middleSlot.Module,
                        middleSlot.Slot, robotHand));
                    }
                    // The TM leg from the load lock to the final destination always uses arm A.
                    _moveTaskQueue.Enqueue(new MoveItem(middleSlot.Module,
                    middleSlot.Slot, _move_item.DestinationModule, _move_item.DestinationSlot, Hand.ROBOT_A));
                }
            }
            else if (IsVacTransfer(_move_item))
            {
                // Both ends are on the vacuum side, or a load lock is paired with a PM or the TM
                // robot, so the whole request is one TM robot hop.
                _moveTaskQueue.Enqueue(_move_item);
            }
            else
            {
                // Everything else stays on the atmospheric side, including load lock to load lock.
                // A robot end needs one hop, with the arm taken from its slot; two plain modules
                // need a pick and a place through one free arm.
                if (_move_item.SourceModule.IsEFEMRobot()) // robot to efem module
                {
                    _moveTaskQueue.Enqueue(new MoveItem(_move_item.SourceModule, _move_item.SourceSlot, _move_item.DestinationModule,
                    _move_item.DestinationSlot, (Hand)_move_item.SourceSlot));
                }
                else if (_move_item.DestinationModule.IsEFEMRobot()) // efem module to robot
                {
                    _moveTaskQueue.Enqueue(new MoveItem(_move_item.SourceModule, _move_item.SourceSlot, _move_item.DestinationModule,
                    _move_item.DestinationSlot, (Hand)_move_item.DestinationSlot));
                }
                else // efem module to efem module
                {
                    Hand robotHand = SelectEfemRobotFreeHand();
                    if (robotHand == Hand.None)
                    {
                        LOG.Write(eEvent.NOFREE_ASSIGN, ModuleName.EFEMRobot, "No free efem robot arm for wafer move.");
                        return RState.Failed;
                    }
                    _moveTaskQueue.Enqueue(new MoveItem(_move_item.SourceModule, _move_item.SourceSlot, ModuleName.EFEMRobot,
                    (int)robotHand, robotHand));

                    _moveTaskQueue.Enqueue(new MoveItem(ModuleName.EFEMRobot, (int)robotHand, _move_item.DestinationModule,
                    _move_item.DestinationSlot, robotHand));
                }
            }

            // Every branch that reaches here has queued at least one hop, so Dequeue has an item;
            // Waiting makes the first Monitor call post it.
            _current_item = _moveTaskQueue.Dequeue();
            _moving_status = MovingStatus.Waiting;
            return RState.Running;
        }


        /// <summary>
        /// Called repeatedly after Start returned Running; each call advances the state machine by
        /// at most one step.
        /// </summary>
        public RState Monitor()
        {
            return MoveWaferForward();
        }

        public void Abort()
        {
        }

        /// <summary>
        /// Drops pending hops and resets both robot schedulers' tasks; _moving_status and
        /// _current_item are left as they are.
        /// </summary>
        public void Clear()
        {
            _moveTaskQueue.Clear();
            Singleton<TransferModule>.Instance.GetScheduler(ModuleName.TMRobot).ResetTask();
            Singleton<TransferModule>.Instance.GetScheduler(ModuleName.EFEMRobot).ResetTask();
        }

        /// <summary>
        /// One step per call: Waiting posts when ready, Moving watches for arrival and Idle pulls
        /// the next hop; the returned state always comes from TransferStatus afterwards.
        /// </summary>
        private RState MoveWaferForward()
        {
            switch (_moving_status)
            {
                case MovingStatus.Waiting:
                    {
                        // A hop is posted only when its robot and both end modules report
                        // available, so it can stay in Waiting across many calls.
                        if (IsCurrentModuleReady())
                        {
                            // The robot is chosen by the same vacuum test used in Start: a hop
                            // touching a PM or the TM robot goes to the TM robot, and the rest go
                            // to the EFEM robot.
                            if (IsVacTransfer(_current_item))
                            {
                                _tmRobot.PostMoveItems(new[] { _current_item });
                            }
                            else
                            {
                                _efemRobot.PostMoveItems(new[] { _current_item });
                            }

                            _moving_status = MovingStatus.Moving;
                        }
                        break;
                    }

                case MovingStatus.Moving:
                    {
                        // CLK is fed on every Moving cycle and the trigger is not reset between
                        // hops, so the next hop normally sees false before its wafer lands and the
                        // edge rises again on arrival.
                        _wafer_arrive_trig.CLK = IsArriveCurrentTarget();
                        if (_wafer_arrive_trig.Q)
                        {
                            _moving_status = MovingStatus.Idle;
                        }

                        break;
                    }

                case MovingStatus.Idle:
                    {

                        // Here _current_item is still the finished hop, so the next hop waits
                        // until that hop's robot and modules are available again.
                        if (IsCurrentModuleReady() && _moveTaskQueue.Count > 0)
                        {
                            _current_item = _moveTaskQueue.Dequeue();
                            _moving_status = MovingStatus.Waiting;
                        }

                        break;
                    }
            }

            return TransferStatus();
        }

        /// <summary>
        /// The TM robot handles any hop with a PM or the TM robot at either end; a load lock alone
        /// does not count as vacuum here.
        /// </summary>
        private bool IsVacTransfer(MoveItem item)
        {
            return item.SourceModule.IsPm() || item.SourceModule.IsTMRobot() || item.DestinationModule.IsPm() || item.DestinationModule.IsTMRobot();
        }

        /// <summary>
        /// True when exactly one end is a PM or the TM robot. Load lock ends are excluded first, so
        /// moves into or out of a load lock are routed as a single TM or EFEM leg.
        /// </summary>
        private bool IsCrossTransfer(MoveItem item)
        {
            if (item.DestinationModule.IsLoadLock() || item.SourceModule.IsLoadLock()) // don't check for load lock transfer at beginning
            {
                return false;
            }
            if ((item.SourceModule.IsPm() || item.SourceModule.IsTMRobot()) && !item.DestinationModule.IsPm() && !item.DestinationModule.IsTMRobot()
                || (item.DestinationModule.IsPm() || item.DestinationModule.IsTMRobot()) && (!item.SourceModule.IsPm() && !item.SourceModule.IsTMRobot())) // means EFEM --> PM, PM-->EFEM
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The destination slot must hold the tracked wafer; a different wafer in that slot does
        /// not count as arrival.
        /// </summary>
        private bool IsArriveCurrentTarget()
        {
            var waferInfo = Singleton<WaferManager>.Instance.GetWafer(_current_item.DestinationModule, _current_item.DestinationSlot);
            return !waferInfo.IsEmpty && waferInfo.InnerId == _wafer_id;
        }

        /// <summary>
        /// The robot checked follows IsVacTransfer of the current hop, matching the robot the hop
        /// was or will be posted to.
        /// </summary>
        private bool IsCurrentModuleReady()
        {
            bool availableTrans = IsVacTransfer(_current_item) ? _tmRobot.IsAvailable : _efemRobot.IsAvailable;

            return availableTrans && _isModuleReady(_current_item.SourceModule) && _isModuleReady(_current_item.DestinationModule);
        }

        /// <summary>
        /// Uses the same robot choice as IsCurrentModuleReady; an error on that robot or on either
        /// end module fails the whole routine through TransferStatus.
        /// </summary>
        private bool IsTransferError()
        {
            bool vacTransError = IsVacTransfer(_current_item) ? _tmRobot.IsError : _efemRobot.IsError;

            return vacTransError || _isModuleError(_current_item.SourceModule) || _isModuleError(_current_item.DestinationModule);
        }

        bool _isModuleReady(ModuleName module)
        {
            return Singleton<TransferModule>.Instance.GetScheduler(module).IsAvailable;
        }

        bool _isModuleError(ModuleName module)
        {
            return Singleton<TransferModule>.Instance.GetScheduler(module).IsError;
        }

        /// <summary>
        /// Arm A is preferred; returns None when no enabled EFEM arm is empty.
        /// </summary>
        Hand SelectEfemRobotFreeHand()
        {
            // Option 2 disables arm A and option 1 disables arm B; a hand counts as free when the
            // WaferManager shows no wafer in its robot slot (A is slot 0, B is slot 1).
            if (_efemRobotSingleArmOption != 2 && Singleton<WaferManager>.Instance.CheckNoWafer(ModuleName.EFEMRobot, 0))
            {
                return Hand.ROBOT_A;
            }
            if (_efemRobotSingleArmOption != 1 && Singleton<WaferManager>.Instance.CheckNoWafer(ModuleName.EFEMRobot, 1))
            {
                return Hand.ROBOT_B;
            }
            return Hand.None;
        }

        /// <summary>
        /// Scans LLA then LLB, slots 0 through 3 in each, and returns the first empty slot of an
        /// installed, available load lock; (System, -1) means none was found.
        /// </summary>
        SlotItem SelectLLFreeSlot()
        {
            List<ModuleName> llList = new List<ModuleName>() { ModuleName.LLA, ModuleName.LLB };
            foreach (var item in llList)
            {
                if (item.IsInstalled())
                {
                    if (_isModuleReady(item)) // check module ready
                    {
                        for (int slot = 0; slot < 4; ++slot)
                        {
                            if (Singleton<WaferManager>.Instance.CheckNoWafer(item, slot))
                            {
                                return new SlotItem(item, slot);
                            }
                        }
                    }
                }
            }
            LOG.Write(eEvent.NOFREE_ASSIGN, ModuleName.System, "Cannot move wafer as no valid Loadlock slot");
            return new SlotItem(ModuleName.System, -1);
        }

        /// <summary>
        /// Errors are checked before completion, so a scheduler error reported during the last hop
        /// yields Failed rather than End.
        /// </summary>
        private RState TransferStatus()
        {
            if (IsTransferError())
            {
                return RState.Failed;
            }

            // End needs the queue empty, the last hop landed (Idle) and that hop's robot and
            // modules ready again.
            if (IsCurrentModuleReady() && _moveTaskQueue.Count == 0 && _moving_status == MovingStatus.Idle)
            {
                return RState.End;
            }

            return RState.Running;
        }

        /// <summary>
        /// Non-robot modules always pass; for a robot, slot 0 is allowed under options 0 and 1, and
        /// slot 1 under options 0 and 2.
        /// </summary>
        private bool CheckSingleArmOption(ModuleName robot, int slot)
        {
            if (robot.IsTMRobot())
            {
                if (_tmRobotSingleArmOption != 0 && _tmRobotSingleArmOption != slot + 1)
                {
                    LOG.Write(eEvent.ERR_RECIPE, ModuleName.TMRobot, $"Cannot move the wafer as TM Robot {(Hand)slot} is disabled.");
                    return false;
                }
            }
            else if (robot.IsEFEMRobot())
            {
                if (_efemRobotSingleArmOption != 0 && _efemRobotSingleArmOption != slot + 1)
                {
                    LOG.Write(eEvent.ERR_RECIPE, ModuleName.EFEMRobot, $"Cannot move the wafer as EFEM Robot {(Hand)slot} is disabled.");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Any module that is not the TM robot gets the EFEM option; ReturnAllWafer uses this to
        /// skip disabled arms.
        /// </summary>
        public int GetSingleArmOption(ModuleName robot)
        {
            if (!robot.IsTMRobot())
                return _efemRobotSingleArmOption;
            return _tmRobotSingleArmOption;
        }
    }
}
