/*
 * Tracks a load lock's pressure state as a status machine. PreVent, PrePump and Cooling ask the
 * load lock scheduler to start an action and set a Start status. Run changes that status to the
 * in-progress one once the scheduler reports busy. When the scheduler is idle again at the
 * matching pressure, Run settles on AtmReady, VacReady or CoolingDone. TimeToReady, the two
 * readiness checks and Distance all read this status so callers can compare load locks. A per-slot
 * delay value is kept as wafers arrive and leave.
 */
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using MECF.Framework.Common.Equipment;
using System.Collections.Generic;
using Venus_Core;
using Venus_RT.Modules.Schedulers;

namespace Venus_RT.Modules
{
    public class LoadlockTask : ModuleTask
    {
        /// <summary>
        /// wafers distance to cool done
        /// 0 ~ max slot:time
        /// </summary>
        private Dictionary<int, int> _wafersDelayTime = new Dictionary<int, int>();

        public LoadlockTask(ModuleName ll) : base(ll)
        {
            SlotNum = SC.GetValue<int>($"{ll}.SlotNumber");

            // Every slot starts at -1, the value used here to mean no delay recorded.
            for (int i = 0; i < SlotNum; i++)
            {
                _wafersDelayTime[i] = -1;
            }
        }

        /// <summary>
        /// Rounds the scheduler's TimeToReady to the nearest thousandth: 1499 gives 1999/1000 = 1,
        /// while 1500 gives 2000/1000 = 2.
        /// </summary>
        public override int TimeToReady => Scheduler.IsAvailable ? 0 : (Scheduler.TimeToReady + 500) / 1000;

        public bool ReayForTMInTime(int seconds)
        {
            // && binds tighter than ||, so VacReady is ready at any deadline. Otherwise the status
            // must be AtmReady in ATM mode or Pumping in vacuum mode, and TimeToReady must be
            // under seconds. For example, Pumping with TimeToReady 3 and seconds 5 gives true.
            return (RouteManager.IsATMMode ? (Status == ModuleStatus.AtmReady) : (Status == ModuleStatus.Pumping)) && TimeToReady < seconds || Status == ModuleStatus.VacReady;
        }

        public bool ReayForEfemInTime(int seconds)
        {
            // Same shape for the EFEM side: AtmReady always counts, and Venting counts only if
            // TimeToReady is below seconds.
            return Status == ModuleStatus.Venting && TimeToReady < seconds || Status == ModuleStatus.AtmReady;
        }

        public override void WaferArrived(WaferTask wafer, int slot)
        {
            Scheduler.WaferArrived(slot);
            // Only wafers whose final destination is a load port keep their llDelayTime; any other
            // wafer resets the slot to -1.
            if (ModuleHelper.IsLoadPort(wafer.destMod))
            {
                _wafersDelayTime[slot] = wafer.llDelayTime;
            }
            else
            {
                _wafersDelayTime[slot] = -1;
            }
           
        }

        public override void WaferLeaved(WaferTask wafer, int slot)
        {
            _wafersDelayTime[slot] = -1;
        }

        public bool PreVent()
        {
            var scheduler = Scheduler as SchedulerLoadLock;
            // Venting starts only when the scheduler is available and not already at atmosphere;
            // if the scheduler refuses, the status is unchanged and false is returned.
            if (Scheduler.IsAvailable && !Scheduler.IsAtm)
            {
                if (scheduler.PreVent())
                {
                    Status = ModuleStatus.StartVent;
                    return true;
                }
            }
            return false;
        }

        public bool PrePump()
        {
            var scheduler = Scheduler as SchedulerLoadLock;
            // Pumping mirrors venting, guarded on not already being at vacuum.
            if (Scheduler.IsAvailable && !Scheduler.IsVac)
            {
                if (scheduler.PrePump())
                {
                    Status = ModuleStatus.StartPump;
                    return true;
                }
            }
            return false;
        }

        public bool Cooling()
        {
            var scheduler = Scheduler as SchedulerLoadLock;
            // Cooling uses the same not-at-atmosphere guard as venting.
            if (Scheduler.IsAvailable && !Scheduler.IsAtm)
            {
                if (scheduler.Cooling())
                {
                    Status = ModuleStatus.StartCooling;
                    return true;
                }
            }
            return false;
        }

        public override RState Run()
        {
            // An idle scheduler means any running action has finished, so the status is settled
            // from pressure; a busy scheduler only confirms Start statuses.
            if (Scheduler.IsIdle)
            {
                if (Scheduler.IsAvailable)
                {
                    switch (Status)
                    {
                        case ModuleStatus.Pumping:
                            if (Scheduler.IsVac)
                                Status = ModuleStatus.VacReady;
                            break;
                        case ModuleStatus.Venting:
                            if (Scheduler.IsAtm)
                                Status = ModuleStatus.AtmReady;
                            break;
                        case ModuleStatus.Cooling:
                            if (Scheduler.IsAtm)
                                Status = ModuleStatus.CoolingDone;
                            break;
                        default:
                            // Any other status, including a Start status the scheduler has not yet
                            // picked up, becomes AtmReady or VacReady from pressure. If the
                            // pressure is neither, the status is kept.
                            Status = Scheduler.IsAtm ? ModuleStatus.AtmReady : (Scheduler.IsVac ? ModuleStatus.VacReady : Status);
                            break;
                    }
                }
            }
            else
            {
                switch (Status)
                {
                    case ModuleStatus.StartPump:
                        Status = ModuleStatus.Pumping;
                        break;
                    case ModuleStatus.StartVent:
                        Status = ModuleStatus.Venting;
                        break;
                    case ModuleStatus.StartCooling:
                        Status = ModuleStatus.Cooling;
                        break;
                }
            }
            return RState.Running;
        }

        public int Distance
        {
            get
            {
                // Lower values mean closer to accepting a vacuum transfer: Idle at vacuum 1,
                // pumping 3, Idle between pressures or any unlisted status 5, Idle at atmosphere
                // 7, and venting or cooling 9.
                switch (Status)
                {
                    case ModuleStatus.Idle:
                        return Scheduler.IsVac ? 1 : (Scheduler.IsAtm ? 7 : 5);
                    case ModuleStatus.StartPump:
                    case ModuleStatus.Pumping:
                        return 3;
                    case ModuleStatus.StartVent:
                    case ModuleStatus.Venting:
                    case ModuleStatus.StartCooling:
                    case ModuleStatus.Cooling:
                        return 9;
                }

                return 5;
            }
        }
    }
}
