/*
 * Drives the EFEM robot by sending commands to the shared EfemEntity and polling until they
 * complete. PostMoveItems builds a batch of moves. RunSchedulers, which IsAvailable calls on every
 * poll, sends that batch once the entity is idle, and marks it finished when every destination
 * slot holds a wafer. _entityTaskToken records the last command sent, and CheckTaskDone uses it to
 * decide completion: pick, place and swap wait for the wafers to arrive, while map, goto and align
 * wait for an ack and an idle entity. The Align overloads work out the aligner angle from
 * configured base and step values.
 */
namespace Venus_RT.Scheduler
{
    using Torrozo.Core.RT.Log;
    using Torrozo.Core.RT.SCCore;
    using Torrozo.Core.Util;
    using Torrozo.Sorter.Common;
    using MECF.Framework.Common.Equipment;
    using MECF.Framework.Common.Schedulers;
    using MECF.Framework.Common.SubstrateTrackings;
    using System.Collections.Generic;
    using System.Linq;
    using Venus_Core;
    using Venus_RT.Modules;
    using static Venus_RT.Modules.EfemEntity;

    public class SchedulerEfemRobot : SchedulerModule
    {
        private EfemEntity _entity;
        private SchedulerItem _currentScheduler;
        private int _alignAngle;
        private int _increasingAngle;
        private int _llaAlignAngle;
        private int _llaIncreasingAngle;
        private int _llbAlignAngle;
        private int _llbIncreasingAngle;

        /// <summary>
        /// Reading this property has side effects: it can clear the current task and send a pending
        /// move batch through RunSchedulers. It is true only when the entity is idle, is online or
        /// the route is not in auto mode, the last command is done, and there is no batch or the
        /// batch has finished.
        /// </summary>
        public override bool IsAvailable
        {
            get
            {
                if (_entity.IsIdle)
                {
                    if (_entity.IsOnline || !Singleton<RouteManager>.Instance.IsAutoMode)
                    {
                        if (CheckTaskDone())
                        {
                            return RunSchedulers();
                        }
                    }
                }

                return false;
            }
        }

        public override bool IsOnline => _entity.IsOnline;
        public override bool IsError => _entity.IsError;
        public override bool IsIdle => _entity.IsIdle;
        public RState RobotStatus => _entity.RobotStatus;
        public ModuleName PreviousTarget { get; set; }

        /// <summary>
        /// MSG.Invalid means no command is outstanding, so CheckTaskDone reports done at once.
        /// </summary>
        private int _entityTaskToken = (int)MSG.Invalid;

        /// <summary>
        /// The aligner angle starts at the configured value, so the first incremental Align already
        /// adds one step to it.
        /// </summary>
        public SchedulerEfemRobot() : base(ModuleName.Robot.ToString())
        {
            _entity = Singleton<RouteManager>.Instance.EFEM;
            PreviousTarget = ModuleName.System;
            _alignAngle = SC.GetValue<int>("EFEM.Aligner.AlignAngle");
            _increasingAngle = SC.GetValue<int>("EFEM.Aligner.IncreasingAngle");
        }

        /// <summary>
        /// Always returns true. The slot is logged 1-based, so slot 0 shows as ".1".
        /// </summary>
        public bool Goto(ModuleName target, int slot)
        {
            _entityTaskToken = _entity.InvokeGoto(target, slot);
            PreviousTarget = target;
            LogTaskStart(_task, $"Robot goto {target}.{slot + 1}");
            return true;
        }

        public bool Map(ModuleName destination)
        {
            _entityTaskToken = _entity.InvokeMap(destination.ToString());
            LogTaskStart(_task, $"{Module} mapping");
            PreviousTarget = destination;
            return true;
        }

        public bool Monitor()
        {
            return true;
        }

        /// <summary>
        /// A token outside the listed cases leaves done false. Completing a command also logs the
        /// current task as done and clears it, so the task is logged only once.
        /// </summary>
        public bool CheckTaskDone()
        {
            bool done = false;
            switch (_entityTaskToken)
            {
                case (int)MSG.Invalid:
                    done = true;
                    break;
                case (int)MSG.Place:
                case (int)MSG.Pick:
                case (int)MSG.Swap:
                    done = IsAllWafersArrived();
                    break;
                case (int)MSG.Map:
                    done = _entity.CheckAcked(_entityTaskToken) && _entity.IsIdle;
                    break;
                case (int)MSG.Goto:
                    done = _entity.CheckAcked(_entityTaskToken) && _entity.IsIdle;
                    break;
                case (int)MSG.Align:
                    done = _entity.CheckAcked(_entityTaskToken) && _entity.IsIdle;
                    break;
            }

            if (done && _task != TaskType.None)
            {
                LogTaskDone(_task, "");
                _task = TaskType.None;
            }

            return done;
        }

        /// <summary>
        /// An empty array keeps the previous batch, and RunSchedulers still runs for it.
        /// </summary>
        public bool PostMoveItems(MoveItem[] items)
        {
            if (items.Length != 0)
            {
                _currentScheduler = new SchedulerItem();
                _currentScheduler.moveList = new Queue<MoveItem>();
                _currentScheduler.Status = RState.Init;
                
                foreach (MoveItem item in items)
                {
                    LOG.Write(eEvent.ENTITY_ROBOT, ModuleName.Robot, $"Post Moving Item: {item.SourceModule} Slot {item.SourceSlot + 1} => {item.DestinationModule} Slot {item.DestinationSlot + 1}");
                    // MoveType and target are overwritten for each item, so the last item decides
                    // them. For example, a single LLA item gives Swap, while non-load-lock items
                    // give Place or Pick according to the first item's TransferType.
                    if (ModuleHelper.IsLoadLock(item.Module))
                    {
                        //swap
                        _currentScheduler.MoveType = MSG.Swap;
                        _currentScheduler.target = item.Module;
                        _currentScheduler.moveList.Enqueue(item);
                    }
                    else
                    {
                        _currentScheduler.MoveType = items.First().TransferType == EnumMoveType.Place ? MSG.Place : MSG.Pick;
                        _currentScheduler.target = item.Module;
                        _currentScheduler.moveList.Enqueue(item);
                    }
                }
            }

            // The batch is sent here right away if the entity is idle; otherwise a later
            // IsAvailable poll sends it.
            RunSchedulers();

            return true;
        }

        /// <summary>
        /// Returns true when there is no batch, and otherwise true only once the batch reaches
        /// Finish. While the entity is busy, the status is left unchanged.
        /// </summary>
        private bool RunSchedulers()
        {
            if (_currentScheduler == null)
            {
                return true;
            }

            if (_entity.IsIdle)
            {
                if (_currentScheduler.Status == RState.Init)
                {
                    foreach (MoveItem item in _currentScheduler.moveList)
                    {
                        LOG.Write(eEvent.ENTITY_ROBOT_MSG, ModuleName.Robot, $"EFEM Robot Moving Items: {item.SourceModule} Slot {item.SourceSlot + 1} => {item.DestinationModule} Slot {item.DestinationSlot + 1}");
                    }

                    // The whole queue is passed as one message argument. If the entity accepts it,
                    // the token is set to the move type so that CheckTaskDone waits for the
                    // wafers.
                    if (_entity.CheckToPostMessage((int)_currentScheduler.MoveType, new object[] { _currentScheduler.moveList }))
                    {
                        _currentScheduler.Status = RState.Running;
                        _entityTaskToken = (int)_currentScheduler.MoveType;
                    }
                    else
                    {
                        // A rejected post leaves the status at Init, so the next poll tries again.
                        _entityTaskToken = (int)MSG.Invalid;
                    }
                }
                else if (_currentScheduler.Status == RState.Running)
                {
                    if (IsAllWafersArrived())
                    {
                        // Only a move token is cleared, so a goto, map or align token sent in the
                        // meantime is still tracked.
                        if (_entityTaskToken == (int)MSG.Place ||
                            _entityTaskToken == (int)MSG.Pick ||
                            _entityTaskToken == (int)MSG.Swap)
                        {
                            _entityTaskToken = (int)MSG.Invalid;
                        }
                        _currentScheduler.Status = RState.Finish;
                    }
                }
            }

            return _currentScheduler.Status == RState.Finish;
        }

        /// <summary>
        /// Only checks that each destination slot holds a wafer, not that the source slot is empty.
        /// An empty queue counts as arrived.
        /// </summary>
        private bool IsAllWafersArrived()
        {
            foreach (MoveItem item in _currentScheduler.moveList)
            {
                if (Singleton<WaferManager>.Instance.CheckNoWafer(item.DestinationModule, item.DestinationSlot))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// A batch in progress is emptied and marked Finish, so RunSchedulers reports available and
        /// does not send it again. Reloading the aligner angles restarts the incremental sequence
        /// from the configured base.
        /// </summary>
        public override void ResetTask()
        {
            base.ResetTask();
            _entityTaskToken = (int)MSG.Invalid;
            if (_currentScheduler != null)
            {
                //for align
                _alignAngle = SC.GetValue<int>("EFEM.Aligner.AlignAngle");
                _increasingAngle = SC.GetValue<int>("EFEM.Aligner.IncreasingAngle");

                _currentScheduler.moveList.Clear();
                _currentScheduler.Status = RState.Finish;
            }
        }

        /// <summary>
        /// The angle parameter is not read. A zero step re-reads the configured angle on every
        /// call. Otherwise the angle builds on the previous call: with a base of 90 and a step of
        /// 30, calls give 120, 150, and so on, and 330 plus 30 wraps to 0.
        /// </summary>
        public override bool Align(float angle)
        {
            _task = TaskType.Align;
            LogTaskStart(_task, "Aligning");
            _increasingAngle = SC.GetValue<int>("EFEM.Aligner.IncreasingAngle");
            if (_increasingAngle == 0)
            {
                _alignAngle = SC.GetValue<int>("EFEM.Aligner.AlignAngle");
            }
            else
            {
                _alignAngle = (_alignAngle + _increasingAngle) % 360;
            }
            _entityTaskToken = _entity.InvokeAlign(ModuleName.Aligner.ToString(), 0, (int)_alignAngle);
            // True only if the entity returned an Align token, meaning it took the command.
            return _entityTaskToken == (int)MSG.Align;
        }

        /// <summary>
        /// Unlike the aligner overload, the base is re-read on every call, so each call for a load
        /// lock gives the same angle: a base of 350 with a step of 20 gives 10. For any other
        /// module no align is sent, and the result depends on whichever token was already held.
        /// </summary>
        public override bool Align(ModuleName ll)
        {
            _task = TaskType.Align;
            LogTaskStart(_task, "Aligning");

            if (ll == ModuleName.LLA)
            {
                _llaIncreasingAngle = SC.GetValue<int>("EFEM.LoadLock.LLAIncreasingAngle");
                _llaAlignAngle = SC.GetValue<int>("EFEM.LoadLock.LLAAlignAngle");
                _llaAlignAngle = (_llaAlignAngle + _llaIncreasingAngle) % 360;
                _entityTaskToken = _entity.InvokeAlign(ModuleName.Aligner.ToString(), 0, _llaAlignAngle);
            }
            else if (ll == ModuleName.LLB)
            {
                _llbIncreasingAngle = SC.GetValue<int>("EFEM.LoadLock.LLBIncreasingAngle");
                _llbAlignAngle = SC.GetValue<int>("EFEM.LoadLock.LLBAlignAngle");
                _llbAlignAngle = (_llbAlignAngle + _llbIncreasingAngle) % 360;
                _entityTaskToken = _entity.InvokeAlign(ModuleName.Aligner.ToString(), 0, _llbAlignAngle);
            }
            return _entityTaskToken == (int)MSG.Align;
        }
    }
}
