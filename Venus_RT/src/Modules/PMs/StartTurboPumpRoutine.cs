/*
 * Starts the turbo pump once the dry pump is running and foreline pressure is low enough. Start
 * rejects an already running turbo, a stopped dry pump, or foreline pressure of 500 or more, so
 * 499 passes and 500 fails. It then closes the roughing valves and switches the turbo on, and
 * Monitor waits up to 30000 for it to report running.
 */
using System;
using Torrozo.Core.RT.Routine;
using Venus_Core;
using Venus_RT.Devices;

namespace Venus_RT.Modules.PMs
{
    class StartTurboPumpRoutine : PMRoutineBase, IRoutine
    {
        enum TurboPumpStep
        {
            kStart,
            kEnd
        }
        private readonly int FORELINE_PRESSURE_THRESHOLD = 500;
        private readonly int START_TURBO_PUMP_TIMEOUT = 30000;

        public StartTurboPumpRoutine(JetPMBase chamber) : base(chamber)
        {
            Name = "Start TurboPump";
        }

        public RState Start(params object[] objs)
        {
            if (_chamber.IsTurboPumpRunning)
            {
                Stop("Turbo Pump 已经运行");
                return RState.Failed;
            }

            if (!_chamber.IsPumpRunning)
            {
                Stop("干泵没有启动， 请先启动干泵");
                return RState.Failed; 
            }

            if (_chamber.ForelinePressure >= FORELINE_PRESSURE_THRESHOLD)
            {
                Stop($"Foreline:{_chamber.ForelinePressure} 压力太高, 不能启动 Turbo Pump");
                return RState.Failed;
            }
            Reset();
            _chamber.OpenValve(ValveType.PcV1, false);
            // Chamber5 leaves PcV2 untouched here, and only PcV1 is closed.
            if (_chamber.ChamberType != JetChamber.Chamber5)
            {
                _chamber.OpenValve(ValveType.PcV2, false);
            }
            _chamber.TurnTurboPump(true); //ON

            return Runner.Start(Module, Name);
        }

        public RState Monitor()
        {
            Runner.Wait((Enum)TurboPumpStep.kStart, () => _chamber.IsTurboPumpRunning, START_TURBO_PUMP_TIMEOUT)
                  .End((Enum)TurboPumpStep.kEnd, NullFun, _delay_50ms);
            return Runner.Status;
        }

        public void Abort()
        {
            // Abort closes the chamber valves and switches the turbo off.
            _chamber.CloseValves();
            _chamber.TurnTurboPump(false);
        }

    }
}
