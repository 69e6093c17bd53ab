/*
 * Starts the dry pump and waits for foreline pressure to fall below a configured threshold. Start
 * refuses if the pump is already running, closes PcV1 and PcV2, reads the threshold and timeout,
 * and turns the pump on. Monitor waits for the pressure, and Abort closes valves and stops the
 * pump.
 */
using System;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.RT.SCCore;
using Venus_Core;
using Venus_RT.Devices;

namespace Venus_RT.Modules.PMs
{
    class StartDryPumpRoutine : PMRoutineBase, IRoutine
    {
        enum DryPumpStep
        {
            kCheckForeLine,
            kEnd
        }

        private double _chamberForelinePressureThreshold;
        private int _chamberForelinePressureTimeout;

        public StartDryPumpRoutine(JetPMBase chamber) : base(chamber)
        {
            Name = "Start DryPump";
        }

        public RState Start(params object[] objs)
        {
            if (_chamber.IsPumpRunning)
            {
                Stop("泵已经运行");
                return RState.Failed;
            }

            Reset();
            _chamber.OpenValve(ValveType.PcV1, false);
            _chamber.OpenValve(ValveType.PcV2, false);
            _chamberForelinePressureThreshold = SC.GetValue<double>($"{Module}.DryPump.ChamberForelinePressureThreshold");
            // The timeout is read in seconds and multiplied by 1000 in Monitor, so 60 becomes
            // 60000.
            _chamberForelinePressureTimeout = SC.GetValue<int>($"{Module}.DryPump.ChamberForelinePressureTimeout");

            _chamber.TurnDryPump(true);

            return Runner.Start(Module, Name);
        }

        public RState Monitor()
        {
            // Only pressure strictly below the threshold ends the wait.
            Runner.Wait((Enum)DryPumpStep.kCheckForeLine, () => _chamber.ForelinePressure < _chamberForelinePressureThreshold, _chamberForelinePressureTimeout * 1000)
                  .End((Enum)DryPumpStep.kEnd, NullFun, _delay_50ms);

            return Runner.Status;
        }

        public void Abort()
        {
            _chamber.CloseValves();
            _chamber.TurnDryPump(false);
        }

    }
}
