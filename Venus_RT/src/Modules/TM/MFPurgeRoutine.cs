/*
 * Purges a chamber or load lock by pumping it to base pressure and then repeating a fixed number
 * of N2 vent and pump cycles. Start requires the lid, vent, purge and pump valves to be closed,
 * closes every valve of the module, loads the limits and cycle count from configuration and starts
 * the runner. Monitor is polled and drives the sequence: soft pump to the crossing pressure, fast
 * pump to base, then the loop of vent to the purge pressure and fast pump back to base. TMPurge
 * vents through its vent valve, while LLA and LLB set a flow of 2000 and open their purge valve.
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
    internal class MFPurgeRoutine : ModuleRoutineBase, IRoutine
    {
        /// <summary>
        /// These initial values are overwritten from configuration on every successful Start.
        /// </summary>
        private double _basePressure = 100;
        private double _CrossingPressure = 2000;
        private double _purgeVentPressure = 10;
        private int _purgeCycleCounter = 30;
        private int _purgePumpTime = 120;
        private readonly JetTM _JetTM;

        public int PurgeCounter { get; private set; } = 0;

        public MFPurgeRoutine(JetTM tm, ModuleName mod) : base(mod)
        {
            Name = $"{Module} Purge";
            _JetTM = tm;
        }

        private enum PurgeStep
        {
            kCloseValves,
            kPumpToCrossing,
            kPumpToBase,
            kPurgeDelay_1,
            kPurgeVent,
            kPurgeDelay_2,
            kPurgePumpToCrossing,
            kPurgePumpToBase,
            kPurgePumpDelay,
            kPurgeEnd,
            kEnd,
        }

        public RState Start(params object[] objs)
        {
            if ( _JetTM.CheckLidClosed(Module) && _JetTM.CheckVentValveClosed(Module) && _JetTM.CheckPurgeValveClosed(Module) && _JetTM.CheckPumpValveClosed(Module))
            {
                Reset();
                _JetTM.CloseModuleAllValves(Module);

                // load parameter values
                _basePressure = SC.GetValue<double>($"{Module}.PumpBasePressure");
                _CrossingPressure = SC.GetValue<double>($"{Module}.PumpCrossingPressure");
                _purgeVentPressure = SC.GetValue<double>($"{Module}.PurgeVentPressure");

                _purgeCycleCounter = SC.GetValue<int>($"{Module}.PurgeCycleCount");
                _purgePumpTime = SC.GetValue<int>($"{Module}.PurgePumpTime");


                // The counter is reset here so that each purge run starts counting from zero.
                PurgeCounter = 0;
                return Runner.Start(Module, Name);
            }

            return RState.Failed;
        }

        public RState Monitor()
        {
            // Before the loop, the module is soft pumped below the crossing pressure and then fast
            // pumped below the base pressure, each step bounded by 600000 ms. With a cycle count
            // of 3, the loop runs three times: close the fast pump, vent until pressure reaches
            // the purge vent pressure, close the purge, and pump below base again. All valves are
            // closed when the loop ends.
            Runner.Delay(PurgeStep.kCloseValves, _delay_1s)
                .Run(PurgeStep.kPumpToCrossing, HOFs.WrapAction<ModuleName, bool>(_JetTM.TurnSoftPumpValve, Module, true), () => _JetTM.GetModulePressure(Module) < _CrossingPressure, 600000)
                .Run(PurgeStep.kPumpToBase, SwitchFastPump, () => _JetTM.GetModulePressure(Module) < _basePressure, 600000)
                .LoopStart(PurgeStep.kPurgeDelay_1, "Purge", _purgeCycleCounter, HOFs.WrapAction<ModuleName, bool>(_JetTM.TurnFastPumpValve, Module, false), _delay_1s)
                .LoopRun(PurgeStep.kPurgeVent, OpenPurge, () => _JetTM.GetModulePressure(Module) >= _purgeVentPressure, 600000)
                .LoopRun(PurgeStep.kPurgeDelay_2, ClosePurge, _delay_1s)
                .LoopRun(PurgeStep.kPurgePumpToBase, SwitchFastPump, () => _JetTM.GetModulePressure(Module) < _basePressure, 600000)
                .LoopEnd(PurgeStep.kPurgeEnd, HOFs.WrapAction<ModuleName>(_JetTM.CloseModuleAllValves, Module), _delay_1s)
                .End(PurgeStep.kEnd, NullFun, _delay_50ms);
            return Runner.Status;
        }

        /// <summary>
        /// Flow is set to zero before the valves close, so a load lock's flow setpoint does not
        /// stay at 2000 after an abort.
        /// </summary>
        public void Abort()
        {
            if (Module == ModuleName.LLA)
                _JetTM.SetLLAFlow(0);
            if (Module == ModuleName.LLB)
                _JetTM.SetLLBFlow(0);
            _JetTM.CloseModuleAllValves(Module);
        }

        /// <summary>
        /// Also used for the pump-back in each cycle, where the soft valve is closed already and
        /// only the fast valve opens.
        /// </summary>
        private bool SwitchFastPump()
        {
            _JetTM.TurnSoftPumpValve(Module, false);
            _JetTM.TurnFastPumpValve(Module, true);
            return true;
        }
        /// <summary>
        /// The shared N2 valve opens for every module; ClosePurge does not close it.
        /// </summary>
        private bool OpenPurge()
        {
            _JetTM.TurnN2Valve(true);

            if (Module == ModuleName.TMPurge)
            {
                _JetTM.TurnVentValve(Module, true);
            }
            else
            {
                if (Module == ModuleName.LLA)
                    _JetTM.SetLLAFlow(2000);
                if (Module == ModuleName.LLB)
                    _JetTM.SetLLBFlow(2000);
                _JetTM.TurnPurgeValve(Module, true);
            }
            return true;
        }
        /// <summary>
        /// Mirrors OpenPurge per module: the TM vent valve closes, and load locks get their flow
        /// zeroed and their purge valve closed.
        /// </summary>
        public bool ClosePurge()
        {
            if (Module == ModuleName.TMPurge)
            {
                _JetTM.TurnVentValve(Module, false);
            }
            else
            {
                if (Module == ModuleName.LLA)
                    _JetTM.SetLLAFlow(0);
                if (Module == ModuleName.LLB)
                    _JetTM.SetLLBFlow(0);
                _JetTM.TurnPurgeValve(Module, false);
            }
            return true;
        }
    }
}
