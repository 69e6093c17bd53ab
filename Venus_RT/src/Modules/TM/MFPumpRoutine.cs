/*
 * Pumps a transfer chamber or load lock down to its base pressure in two stages, soft pumping to a
 * crossing pressure and then fast pumping to base. Start closes the vent and purge valves, checks
 * the lid and valves, loads the pressure limits and timeout from configuration and checks the dry
 * pump and its foreline before starting the runner. Monitor is then polled, and the runner moves
 * through waiting, soft pump, fast pump, valve closing, a delay and pump release. A load lock
 * already below base pressure skips the whole sequence.
 */
using Venus_RT.Devices;
using Torrozo.Core.RT.Routine;
using MECF.Framework.Common.Routine;
using Torrozo.Core.RT.Log;
using MECF.Framework.Common.Equipment;
using Venus_Core;
using Torrozo.Core.RT.SCCore;

namespace Venus_RT.Modules.TM
{
    class MFPumpRoutine: ModuleRoutineBase, IRoutine
    {
        /// <summary>
        /// Pressure thresholds and the timeout are read from configuration on each Start, so
        /// changed settings take effect at the next pump down.
        /// </summary>
        private double _pumpBasePressure;
        private double _pumpCrossingPressure;
        private int _pumpingTimeout;
        private int _switchLLPumpDelay;

        /// <summary>
        /// The initial 200 is replaced on every Start that passes the lid and valve check.
        /// </summary>
        private int _forelinePressure = 200;

        private readonly JetTM _JetTM;
        private bool _skipRepeatPump;

        public MFPumpRoutine(JetTM jetTM, ModuleName mod) : base(mod)
        {
            _JetTM = jetTM;
            Name = "Pump Down";
        }

        private enum PumpStep
        {
            kWaitPeerModule,
            kSoftPump,
            kFastPump,
            kClosePumpValves,
            kDelayForSwitchPump,
            kSwitchLLPump
        }

        public RState Start(params object[] objs)
        {
            // The valves are commanded closed before the closed-state checks, so a vent or purge
            // valve left open from an earlier step does not block the start.
            _JetTM.TurnVentValve(Module, false);
            _JetTM.TurnPurgeValve(Module, false);
            if ( _JetTM.CheckLidClosed(Module) && _JetTM.CheckVentValveClosed(Module) && _JetTM.CheckPurgeValveClosed(Module))
            {
                Reset();
                _pumpBasePressure = SC.GetValue<double>($"{Module}.PumpBasePressure");
                _pumpCrossingPressure = SC.GetValue<double>($"{Module}.PumpCrossingPressure");
                // The setting is in seconds and the runner takes milliseconds; for example 30
                // becomes 30000.
                _pumpingTimeout = SC.GetValue<int>($"{Module}.PumpingTimeout") * 1000;

                if (Module == ModuleName.LLA || Module == ModuleName.LLB)
                {
                    _switchLLPumpDelay = SC.GetValue<int>($"{Module}.SwitchLLPumpDelay");
                }
                else
                {
                    _switchLLPumpDelay = 0;
                }

                _skipRepeatPump = false;
                // Only load locks can skip; a TM that is already below base pressure still runs
                // every step.
                if (ModuleHelper.IsLoadLock(Module) && IsPressureReady())
                {
                    _skipRepeatPump = true;
                }

                _forelinePressure = SC.GetValue<int>($"{Module}.PumpForelinePressureLimit");

                // check dry pump running, in case something wrong
                if (!_JetTM.CheckPumpIsRunning(Module) || _JetTM.GetModuleForelinePressure(Module) > _forelinePressure) 

                {
                    LOG.Write(eEvent.ERR_JET, Module,
                        $"Cannot start pumpdown, drypump running:{_JetTM.CheckPumpIsRunning(Module)}, ForelinePressure:{_JetTM.GetModuleForelinePressure(Module)}=>Target:{_forelinePressure}");
                    return RState.Failed;
                }

                return Runner.Start(Module, Name);
            }
            return RState.Failed;
            
        }

        public RState Monitor()
        {
            // The flag stays set until the next Start, so every Monitor call after a skip closes
            // the pump valves again and reports End.
            if (_skipRepeatPump)
            {
                Notify($" pressure: {_JetTM.GetModulePressure(Module)} is ready, skip the the pumping routine.");
                ClosePumpValves();
                return RState.End;
            }

            // Each Run step takes an action and a condition that ends the step, bounded by the
            // timeout. Soft pumping ends below the crossing pressure and fast pumping ends below
            // the base pressure.
            Runner.Wait(PumpStep.kWaitPeerModule, WaitPeerModule, _delay_60s)
                .Run(PumpStep.kSoftPump, OpenSoftPump, () => _JetTM.GetModulePressure(Module) < _pumpCrossingPressure, _pumpingTimeout)
                .Run(PumpStep.kFastPump, SwitchFastPump, IsPressureReady, _pumpingTimeout)
                .Run(PumpStep.kClosePumpValves, ClosePumpValves, NullFun, 600000)
                .Delay(PumpStep.kDelayForSwitchPump, _switchLLPumpDelay)
                .End(PumpStep.kSwitchLLPump, ReleaseLLPump, NullFun);

            return Runner.Status;
        }

        private bool WaitPeerModule()
        {
            if (!IsPressureReady())
            {
                IsLLModule();
                return true;
            }

            return true;
        }

        private bool IsLLModule()
        {
            return Module == ModuleName.LLA || Module == ModuleName.LLB;
        }


        /// <summary>
        /// Strictly below base; a reading equal to the base pressure counts as not ready.
        /// </summary>
        private bool IsPressureReady()
        {
            return _JetTM.GetModulePressure(Module) < _pumpBasePressure;
        }

        /// <summary>
        /// If pressure is already below base, no valve is opened, but the step still waits for the
        /// crossing condition.
        /// </summary>
        private bool OpenSoftPump()
        {
            if (!IsPressureReady())
            {
                _JetTM.TurnSoftPumpValve(Module, true);
            }

            return true;
        }

        private bool SwitchFastPump()
        {
            // The switch happens only while pressure is above base minus 5. With a base of 100, a
            // reading of 96 switches to fast pump and a reading of 94 leaves the valves as they
            // are.
            if (_JetTM.GetModulePressure(Module) > _pumpBasePressure - 5)
            {
                _JetTM.TurnSoftPumpValve(Module, false);
                _JetTM.TurnFastPumpValve(Module, true);
            }

            return true;
        }

        private bool ClosePumpValves()
        {
            _JetTM.TurnSoftPumpValve(Module, false);
            _JetTM.TurnFastPumpValve(Module, false);
            return true;
        }

        /// <summary>
        /// Only LLA and LLB release the shared pump; for the TM this step does nothing.
        /// </summary>
        private bool ReleaseLLPump()
        {
            if (Module == ModuleName.LLA || Module == ModuleName.LLB)
            {
                _JetTM.ReleasePump(Module);
            }
            return true;
        }

        /// <summary>
        /// Only the pump valves are closed; the vent and purge valves are not touched.
        /// </summary>
        public void Abort()
        {
            ClosePumpValves();
        }
    }
}
