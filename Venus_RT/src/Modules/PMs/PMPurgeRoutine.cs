/*
 * Runs a repeated nitrogen purge of a process chamber as a chain of Runner steps. Start checks the
 * lid, slit door, dry pump and turbo pump, then loads the vent pressure, rough pump pressure, pump
 * time and cycle count from configuration. It then calls Reset, zeroes PurgeCounter and starts the
 * Runner. Monitor evaluates the step chain on each call and returns Runner.Status. Each loop pass
 * vents the chamber up to a pressure, pumps it back down, and then flows purge gas with the
 * pendulum valve open. Abort closes every valve.
 */
using Torrozo.Core.RT.Routine;
using Venus_Core;
using MECF.Framework.Common.Routine;
using Torrozo.Core.RT.SCCore;
using Venus_RT.Devices;

namespace Venus_RT.Modules.PMs
{
    internal class PMPurgeRoutine : PMRoutineBase, IRoutine
    {
        /// <summary>
        /// Step ids given to the Runner, one per chain call in Monitor; kCloseValvesExceptN2Purge
        /// opens the loop and kCloseVATValve closes it.
        /// </summary>
        private enum PurgeStep
        {
            kStart,
            kCloseValvesExceptN2Purge,
            kPurgeVent,
            kStopVent,
            kCloseISOValve,
            kSoftPump,
            kFastPump,
            kCloseFastPump,
            kOpenISOValve,
            kOpenVATValve,
            kOpenV8N2Purge,
            kCloseVATValve,
            kEnd,
        }

        /// <summary>
        /// The constructor overwrites this from configuration; here only MiddleTemp2 changes
        /// behaviour, by clearing needsoft.
        /// </summary>
        private JetChamber jetChamber = JetChamber.HydrogenDescum;
        /// <summary>
        /// When false, the kSoftPump step is skipped, so each pass goes from closing the ISO valve
        /// straight to fast pumping.
        /// </summary>
        private bool needsoft = true;
        /// <summary>
        /// Zeroed in Start and raised by one in CloseVATValve, so it counts purge passes that
        /// reached the loop end.
        /// </summary>
        public int PurgeCounter { get; private set; }
        /// <summary>
        /// Fixed target for the fast pump step (ChamberPressure at or below 200); it is not read
        /// from configuration.
        /// </summary>
        private readonly int _pumpingTargetPressure = 200;
        /// <summary>
        /// The defaults on these fields are replaced by configuration values each time Start runs.
        /// </summary>
        private int _purgeVentPressure = 1000;
        /// <summary>
        /// Start stores the configured value times 1000, so a setting of 1 becomes 1000 before it
        /// is compared with ChamberPressure.
        /// </summary>
        private int _roughPumpDownPressure = 75;
        private int _purgePumpTime = 60;
        /// <summary>
        /// Loop count passed to LoopStart; the vent and pump sequence repeats this many times.
        /// </summary>
        private int _purgeCycleCount = 30;//3E+01

        public PMPurgeRoutine(JetPMBase chamber)
            : base(chamber)
        {
            // This key is built from the chamber's Name, while the keys read in Start use Module.
            jetChamber = (JetChamber)SC.GetValue<int>($"{chamber.Name}.ChamberType");
            this.Name = "PM Purge";

            if (jetChamber == JetChamber.MiddleTemp2)
            {
                needsoft = false;
            }
        }

        public RState Start(params object[] objs)
        {
            // Checks run in order and stop at the first failure, which has already called Stop;
            // configuration is read only after all four pass.
            if (!this.CheckLid())
            {
                return RState.Failed;
            }
            if (!this.CheckSlitDoor())
            {
                return RState.Failed;
            }
            if (!this.CheckDryPump())
            {
                return RState.Failed;
            }
            if (!this.CheckTurboPump())
            {
                return RState.Failed;
            }

            this._purgeVentPressure = SC.GetValue<int>($"{Module}.Purge.PurgeVentPressure");
            this._roughPumpDownPressure = SC.GetValue<int>($"{Module}.Purge.PurgePumpPressure")*1000;
            this._purgePumpTime = SC.GetValue<int>($"{Module}.Purge.PurgePumpTime");
            this._purgeCycleCount = SC.GetValue<int>($"{Module}.Purge.PurgeCycleCount");
            Reset();

           PurgeCounter = 0;        

            return this.Runner.Start(Module, Name);
        }

        public RState Monitor()
        {
            // Each pass closes everything except the purge path, opens the vents until pressure
            // reaches _purgeVentPressure, closes the vents and the ISO valve, and soft pumps to
            // _roughPumpDownPressure if needsoft. It then fast pumps to 200, closes the fast
            // valve, reopens the ISO valve and opens the pendulum valve. The N2 purge then runs
            // for (_purgePumpTime - 5) * 1000; a setting of 60 gives 55000. Finally the pendulum
            // valve closes.
            Runner.Delay(PurgeStep.kStart, _delay_1s)
                 .LoopStart(PurgeStep.kCloseValvesExceptN2Purge, "Purge Cycle", _purgeCycleCount, CloseValvesExceptN2Purge, _delay_5s)
                 .LoopRun(PurgeStep.kPurgeVent, OpenVentValves, () => _chamber.ChamberPressure >= _purgeVentPressure, 600000)
                 .LoopRun(PurgeStep.kStopVent, CloseVentValves, _delay_2s)
                 .LoopRun(PurgeStep.kCloseISOValve, WrapAction(_chamber.OpenValve, ValveType.LlVlv1to3, false), _delay_2s)
                  .LoopRunIf(PurgeStep.kSoftPump, needsoft, WrapAction(_chamber.OpenValve, ValveType.SoftPumpVlv_1, true), () => _chamber.ChamberPressure <= _roughPumpDownPressure, 600000)
                 .LoopRun(PurgeStep.kFastPump, StartFastPump, () => _chamber.ChamberPressure <= _pumpingTargetPressure, 600000)
                 .LoopRun(PurgeStep.kCloseFastPump, WrapAction(_chamber.OpenValve, ValveType.FastPumpVlv_1, false), _delay_2s)
                 .LoopRun(PurgeStep.kOpenISOValve, WrapAction(_chamber.OpenValve, ValveType.LlVlv1to3, true), _delay_2s)
                 .LoopRun(PurgeStep.kOpenVATValve, Apply(_chamber.TurnPendulumValve, true), _delay_5s)
                 .LoopRun(PurgeStep.kOpenV8N2Purge, OpenV8N2Purge, (_purgePumpTime - 5) * 1000)
                 .LoopEnd(PurgeStep.kCloseVATValve, CloseVATValve, _delay_1s)
                 .End(PurgeStep.kEnd, NullFun, _delay_1s);

            return Runner.Status;
        }

        /// <summary>
        /// Uses the base helper with no delay; PurgeCounter keeps the number of passes already
        /// finished.
        /// </summary>
        public void Abort()
        {
            CloseAllValves();
        }

        /// <summary>
        /// Starting valve state for each pass: shut-off, soft pump, fast pump, pendulum and vent
        /// valves 1 and 4 are closed, while VentVlv_2, LlVlv1to3 and LlVlv2 are opened.
        /// </summary>
        private bool CloseValvesExceptN2Purge()
        {
            _chamber.OpenValve(ValveType.ShutOffVlv_1, false);
            _chamber.OpenValve(ValveType.SoftPumpVlv_1, false);
            _chamber.OpenValve(ValveType.FastPumpVlv_1, false);
            _chamber.TurnPendulumValve(false);
            _chamber.OpenValve(ValveType.VentVlv_1, false);
            _chamber.OpenValve(ValveType.VentVlv_4, false);
            _chamber.OpenValve(ValveType.VentVlv_2, true);
            _chamber.OpenValve(ValveType.LlVlv1to3, true);
            _chamber.OpenValve(ValveType.LlVlv2, true);
            return true;
        }

        /// <summary>
        /// Vent valves 1 and 4 stay open until the kPurgeVent condition sees the pressure reach
        /// _purgeVentPressure.
        /// </summary>
        private bool OpenVentValves()
        {
            _chamber.OpenValve(ValveType.VentVlv_1, true);
            _chamber.OpenValve(ValveType.VentVlv_4, true);
            return true;
        }

        /// <summary>
        /// Also closes VentVlv_2 and LlVlv2, which CloseValvesExceptN2Purge opened at the start of
        /// the pass.
        /// </summary>
        private bool CloseVentValves()
        {
            _chamber.OpenValve(ValveType.VentVlv_1, false);
            _chamber.OpenValve(ValveType.VentVlv_4, false);
            _chamber.OpenValve(ValveType.VentVlv_2, false);
            _chamber.OpenValve(ValveType.LlVlv2, false);
            return true;
        }

        private bool StartFastPump()
        {
            // The soft pump valve is closed before the fast pump valve opens; when needsoft is
            // false, this pass never opened it.
            _chamber.OpenValve(ValveType.SoftPumpVlv_1, false);

            _chamber.OpenValve(ValveType.FastPumpVlv_1, true);
            return true;
        }

        /// <summary>
        /// ShutOffVlv_1 opened here is closed again by CloseValvesExceptN2Purge at the start of the
        /// next pass.
        /// </summary>
        private bool OpenV8N2Purge()
        {
            _chamber.OpenValve(ValveType.ShutOffVlv_1, true);
            _chamber.OpenValve(ValveType.LlVlv2, true);
            return true;
        }

        /// <summary>
        /// Runs as the LoopEnd action, so the counter reaches _purgeCycleCount only when every pass
        /// completes.
        /// </summary>
        private bool CloseVATValve()
        {
            _chamber.TurnPendulumValve(false);
            PurgeCounter++;
            return true;
        }
    }
}
