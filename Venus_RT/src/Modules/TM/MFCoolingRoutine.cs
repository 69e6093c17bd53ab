/*
 * Cools a load lock by flowing purge gas through it for a set time. Start reads the flow setpoint
 * and the duration from the module's settings. Monitor then waits one second, closes the vent and
 * exhaust valves, opens the purge and exhaust valves and sets the flow, waits until the stopwatch
 * passes the duration, and finally zeroes the flow and closes both valves. The stopwatch is shared
 * by the start, wait and reset steps, and Abort undoes the same outputs as the final step.
 */
using System.Diagnostics;
using Torrozo.Core.RT.Routine;
using Venus_Core;
using Venus_RT.Devices;
using MECF.Framework.Common.Equipment;
using Torrozo.Core.RT.SCCore;

namespace Venus_RT.Modules.TM
{
    internal class MFCoolingRoutine : ModuleRoutineBase, IRoutine
    {
        private enum CoolingStep
        {
            kDelay,
            kStopVent,
            kStartCooling,
            kWaitCoolingEnd,
            kEndCooling,
        }

        /// <summary>
        /// Cooling stop watch
        /// </summary>
        Stopwatch _coolingStopWatch = new Stopwatch();

        /// <summary>
        /// Cooling duration in seconds, read in Start and converted to milliseconds only in
        /// CoolingIsEnd.
        /// </summary>
        int _coolingTime;
        double _coolingMFCFlow;

        private readonly JetTM _JetTM = null;

        public MFCoolingRoutine(JetTM jetTM, ModuleName mod) : base(mod)
        {
            _JetTM = jetTM;
        }

        public RState Start(params object[] objs)
        {
            _coolingMFCFlow = SC.GetValue<double>($"{Module}.Cooling.MFCFlow");
            _coolingTime = SC.GetValue<int>($"{Module}.Cooling.CoolingTime");

            return Runner.Start(Module, Name);
        }

        public RState Monitor()
        {
            Runner.Delay(CoolingStep.kDelay, _delay_1s)
                .Run(CoolingStep.kStopVent, StopVent, _delay_200ms)
                .Run(CoolingStep.kStartCooling, StartCooling, _delay_200ms)
                .Wait(CoolingStep.kWaitCoolingEnd, CoolingIsEnd, _delay_10m)
                .End(CoolingStep.kEndCooling, ResetCooling, NullFun, _delay_10m);

            return Runner.Status;
        }

        private bool StopVent()
        {
            _JetTM.TurnVentValve(Module, false);
            _JetTM.TurnExhaustValve(Module, false);

            return true;
        }

        private bool StartCooling()
        {
            // Only LLA and LLB have a flow setter here, so for any other module the valves open
            // but no flow is set.
            _JetTM.TurnPurgeValve(Module, true);
            _JetTM.TurnExhaustValve(Module, true);

            if (Module == ModuleName.LLA)
            {
                _JetTM.SetLLAFlow(_coolingMFCFlow);
            }
            else if (Module == ModuleName.LLB)
            {
                _JetTM.SetLLBFlow(_coolingMFCFlow);
            }

            // Timing begins only after the valves and flow are commanded.
            _coolingStopWatch.Start();

            return true;
        }

        private bool CoolingIsEnd()
        {
            // The comparison is strict: a CoolingTime of 60 ends once more than 60000 ms have
            // elapsed, and zero or a negative value ends on the first check.
            return _coolingStopWatch.ElapsedMilliseconds > _coolingTime * 1000;
        }

        private bool ResetCooling()
        {
            // Reset, not Stop, so elapsed time returns to zero and the next run counts from zero.
            _coolingStopWatch.Reset();

            if (Module == ModuleName.LLA)
            {
                _JetTM.SetLLAFlow(0);
            }
            else if (Module == ModuleName.LLB)
            {
                _JetTM.SetLLBFlow(0);
            }

            _JetTM.TurnPurgeValve(Module, false);
            _JetTM.TurnExhaustValve(Module, false);
            return true;
        }

        public void Abort()
        {
            // Same teardown as ResetCooling, so an aborted run leaves the flow at zero and the
            // purge and exhaust valves closed.
            _coolingStopWatch.Reset();

            if (Module == ModuleName.LLA)
            {
                _JetTM.SetLLAFlow(0);
            }
            else if (Module == ModuleName.LLB)
            {
                _JetTM.SetLLBFlow(0);
            }

            _JetTM.TurnPurgeValve(Module, false);
            _JetTM.TurnExhaustValve(Module, false);
        }
    }
}
