/*
 * Schedules a timed Align or Cooling task on an aligner or cool-down stage served by the EFEM, and
 * reports the module available only once that task has finished. Align starts the wait timer and a
 * one-second delay stopwatch at once and lowers the pins. Cooling only starts a delay stopwatch of
 * configured length. CheckTaskDone, which is polled through IsAvailable, lowers the pins and arms
 * the longer cooling timer when that delay runs out. A Place transfer restarts the wait timer with
 * the last stored time, and the task returns to None once its timers have expired and the EFEM
 * entity is idle.
 */
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.SCCore;
using MECF.Framework.Common.Equipment;
using Venus_RT.Devices;
using Torrozo.Core.Util;
using MECF.Framework.Common.SubstrateTrackings;
using Venus_RT.Scheduler;
using System;
using Torrozo.Core.Common.DeviceData;
using Torrozo.Sorter.Common;
using MECF.Framework.Common.Schedulers;
using System.Diagnostics;

namespace Venus_RT.Modules.Schedulers
{
    public class SchedulerAligner : SchedulerModule
    {
        /// <summary>
        /// The EFEM entity is taken from RouteManager, and this module's online, error and idle
        /// state are read straight from it.
        /// </summary>
        private EfemEntity _entity;



        /// <summary>
        /// True only for CoolDownStage1 and CoolDownStage2, and here it only changes the log text
        /// written by Align.
        /// </summary>
        private bool _isCooling;
        /// <summary>
        /// Seconds. It is set by both Align and Cooling and reused by PostTransfer after a Place,
        /// so the last value given carries over to the next placed wafer.
        /// </summary>
        private float _paramCoolingTime;
        private DeviceTimer _timerCooling = new DeviceTimer();
        /// <summary>
        /// Delay before the task can finish: Align waits more than 1000 ms, and Cooling waits more
        /// than _coolingDelayTime seconds.
        /// </summary>
        private Stopwatch _timerDelay = new Stopwatch();
        private DeviceTimer _timerAligning = new DeviceTimer();
        /// <summary>
        /// Seconds, read from EFEM.DelayTimeBeforeLiftDown on each Cooling call.
        /// </summary>
        private int _coolingDelayTime;
        /// <summary>
        /// Reading IsAvailable calls CheckTaskDone, so every read can arm the cooling timer, lower
        /// the pins, log completion and clear the task.
        /// </summary>
        public override bool IsAvailable => CheckTaskDone();
        public override bool IsOnline => _entity.IsOnline;
        public override bool IsError => _entity.IsError;
        public override bool IsIdle => _entity.IsIdle;

        public SchedulerAligner(ModuleName chamber): base(chamber.ToString())
        {
            _entity = RouteManager.Instance.EFEM;
            _isCooling = chamber == ModuleName.CoolDownStage1 || chamber == ModuleName.CoolDownStage2;
        }

        /// <summary>
        /// Only the slot's wafer presence is checked; robot and blade are not used.
        /// </summary>
        public override bool IsReadyForPick(ModuleName robot, int slot, Hand blade)
        {
            return WaferManager.Instance.CheckHasWafer(_module.Converter(),slot);
        }

        public override bool IsReadyForPlace(ModuleName robot, int slot, Hand blade)
        {
            return WaferManager.Instance.CheckNoWafer(_module.Converter(), slot);
        }

        /// <summary>
        /// The cooling timer is not started here. CheckTaskDone starts it only after the lift-down
        /// delay has passed.
        /// </summary>
        public override bool Cooling(int coolingTime)
        {
            _task = TaskType.Cooling;
            LogTaskStart(_task, $"Cooling {coolingTime} seconds");
            _coolingDelayTime = SC.GetValue<int>("EFEM.DelayTimeBeforeLiftDown");
            _paramCoolingTime = coolingTime;
            _timerDelay.Restart();
            return true;
        }

        public bool Monitor()
        {
            return true;
        }

        public override bool Align(float time)
        {
            _task = TaskType.Align;
            LogTaskStart(_task, _isCooling ? $"Cooling {time} seconds" : "Aligning");
            _paramCoolingTime = time;
            // The time is given in seconds and converted to milliseconds, for example 30 becomes
            // 30000 ms.
            _timerCooling.Start((double)(_paramCoolingTime * 1000));
            _timerDelay.Restart();
            // avoid pick up fail by little touch on wafer。
            RouteManager.Instance.EFEM.EfemDevice.SetPinDown(Module);
            return true;
        }

        public override bool PostTransfer(ModuleName robot, EnumTransferType type, int slot)
        {
            StopWaitTransfer(robot);
            // Only a Place restarts the wait; after a Pick, the module just stops waiting for the
            // robot.
            if (type == EnumTransferType.Place)
            {
                _task = TaskType.Align;
                LogTaskStart(_task, $"Waiting {_paramCoolingTime} seconds");
                _timerCooling.Start((double)(_paramCoolingTime * 1000));
            }
            return true;
        }

        public override bool PostTransfer(ModuleName robot)
        {
            StopWaitTransfer(robot);
            return true;
        }

        public bool CheckTaskDone()
        {
            bool done = false;
            switch (_task)
            {
                case TaskType.None:
                    done = true;
                    break;
                case TaskType.Align:
                    // The Align task is done only when more than 1 s has passed, the cooling timer
                    // has timed out and the EFEM is idle.
                    if (_timerDelay.IsRunning && _timerDelay.ElapsedMilliseconds > 1000)
                    {
                        _timerDelay.Stop();
                    }
                    done = !_timerDelay.IsRunning && _timerCooling.IsTimeout() && _entity.IsIdle;
                    break;
                case TaskType.Cooling:
                    // For example, with a delay of 5 s and a cooling time of 60 s, once 5000 ms
                    // have passed the pins go down and the timer is set to 62000 ms. The poll that
                    // arms the timer never reports done.
                    if (_timerDelay.IsRunning && _timerDelay.ElapsedMilliseconds > _coolingDelayTime * 1000)
                    {
                        _timerDelay.Stop();
                        // avoid pick up fail by wafer ceter changed because wafer touching pin which not down
                        RouteManager.Instance.EFEM.EfemDevice.SetPinDown(Module);
                        _timerCooling.Start((double)(_paramCoolingTime * 1000 + 2000));
                    }
                    else
                    {
                        done = !_timerDelay.IsRunning && _timerCooling.IsTimeout() && _entity.IsIdle;
                    }

                    break;
            }

            // Completion is logged once, and the task is reset so later polls take the None branch
            // and return true.
            if (done && _task != TaskType.None)
            {
                LogTaskDone(_task);
                _task = TaskType.None;
            }

            return done;
        }
    }
}
