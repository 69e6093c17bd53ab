/*
 * Presents a load-lock entity, fetched from the route manager by module name, to the scheduler as
 * a schedulable module. Status properties read straight through to the entity. PreVent, PrePump
 * and Cooling post a command to the entity and succeed only when it reports the matching state as
 * the result.
 */
namespace Venus_RT.Modules.Schedulers
{
    using Venus_RT.Scheduler;
    using Torrozo.Core.Util;
    using MECF.Framework.Common.Equipment;
    using System.Collections.Generic;
    using System.Linq;

    public class SchedulerLoadLock : SchedulerModule
    {
        private LLEntity _entity;
        public SchedulerLoadLock(ModuleName module) : base(module.ToString())
        {
            _entity = Singleton<RouteManager>.Instance.GetLL(module);
        }

        public override bool IsAvailable
        {
            get
            {
                // Outside auto mode an offline load lock can still be available; in auto mode it
                // must also be online.
                return _entity.IsIdle && _entity.IsInclude && (_entity.IsOnline || !Singleton<RouteManager>.Instance.IsAutoMode) && CheckTaskDone();
            }
        }
        public override bool IsOnline
        {
            get { return _entity.IsOnline; }
        }
        public override bool IsError
        {
            get { return _entity.IsError; }
        }
        public override bool IsIdle
        {
            get { return _entity.IsIdle; }
        }
        public override bool IsVac
        {
            get { return _entity.IsVac; }
        }
        public override bool IsAtm
        {
            get { return _entity.IsATM; }
        }
        public override bool IsInclude
        {
            get
            {
                return _entity.IsInclude;
            }
        }
        public override int TimeToReady
        {
            // An offline or excluded load lock reports a very large time instead of its estimate;
            // halving int.MaxValue leaves room to add to it without overflow.
            get { return IsOnline && IsInclude ? _entity.TimeToReady : int.MaxValue / 2; }
        }
        private bool CheckTaskDone()
        {
            return true;
        }

        public override void ResetTask()
        {
            base.ResetTask();
        }

        public List<int> GetOrderedOutSlot()
        {
            // Orders slots by arrival tick, earliest first: ticks {1: 500, 3: 200} give [3, 1].
            return WaferArriveTicks.OrderBy(item => item.Value).ToDictionary(k => k.Key, v => v.Value).Keys.ToList(); ;
        }

        public bool PreVent()
        {
            // The integer returned by Invoke is compared with Venting, so a command that is
            // accepted but leads to another state counts as failure.
            return _entity.Invoke(LLEntity.MSG.Vent.ToString()) == (int)LLEntity.STATE.Venting;
        }

        public bool PrePump()
        {
            // nameof: Pump has a second name (P_PumpVac), which ToString may print, and Invoke
            // takes only "Pump".
            return _entity.Invoke(nameof(LLEntity.MSG.Pump)) == (int)LLEntity.STATE.Pumping;
        }
        public bool Cooling()
        {
            return _entity.Invoke(LLEntity.MSG.AutoCooling.ToString()) == (int)LLEntity.STATE.Cooling;
        }
    }
}
