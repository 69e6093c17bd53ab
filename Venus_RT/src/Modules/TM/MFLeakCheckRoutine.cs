/*
 * Leak-checks a module's chamber. Start requires the lid closed and the vent, purge and pump
 * valves closed. Monitor then pumps slowly to a crossover pressure, switches to the fast valve
 * until base pressure, and keeps pumping for a settle time. It then isolates the chamber and
 * measures the pressure rise over a wait time. The rise becomes a per-minute rate that is compared
 * with a configured limit. The chamber is then pumped down again, and the pressures, rate and
 * result are recorded. _startPressure, _endPressure and _result carry values between the isolate,
 * calculate and end steps.
 */
using Venus_Core;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.RT.SCCore;
using Venus_RT.Devices;
using MECF.Framework.Common.Equipment;
using System;
using MECF.Framework.Common.DBCore;
using MECF.Framework.Common.Routine;

namespace Venus_RT.Modules.TM
{
    internal class MFLeakCheckRoutine : ModuleRoutineBase, IRoutine
    {
        double _startPressure;
        double _endPressure;

        private readonly JetTM _JetTM = null;
        string _result;

        /// <summary>
        /// Set only for the Cantor configuration, and used only as the unit label in messages.
        /// </summary>
        private PressureType _pressureType;

        public double LeakRate { get; private set; }

        /// <summary>
        /// These initial values are overwritten from settings on every Start.
        /// </summary>
        private double _basePressure = 100;
        private double _CrossingPressure = 2000;
        private int _leakcheckPumpTime = 180;
        private int _leakcheckWaitTime = 300;
        private double _leakRate = 30;

        private enum LeakCheckStep
        {
            kCloseValves,
            kPumpToCrossing,
            kPumpToBasePressure,
            kPumpingDelay,
            kLeakCheckDelay,
            kLeakCheckCalc,
            kPumpToCrossing_2,
            kPumpToBasePressure_2,
            kEnd,
        }

        public MFLeakCheckRoutine(JetTM tm, ModuleName mod) : base(mod)
        {
            Name = $"{Module} Leakcheck";
            _JetTM = tm;
            if (RtInstance.ConfigType == ConfigType.Cantor)
            {
                _pressureType = PressureType.torr;
            }
        }

        public RState Start(params object[] objs)
        {
            // Each precheck returns before Reset and Runner.Start, so no valve is touched on
            // failure.
            if (_JetTM.CheckLidClosed(Module) == false)
            {               
                return RState.Failed;
            }
            if (_JetTM.CheckVentValveClosed(Module) == false)
            {
                return RState.Failed;
            }
            if (_JetTM.CheckPurgeValveClosed(Module) == false)
            {
                return RState.Failed;
            }
            if (_JetTM.CheckPumpValveClosed(Module) == false)
            {
                return RState.Failed;
            }

            Reset();
            _JetTM.CloseModuleAllValves(Module);

            _basePressure = SC.GetValue<double>($"{Module}.PumpBasePressure");
            _CrossingPressure = SC.GetValue<double>($"{Module}.PumpCrossingPressure");
            _leakcheckPumpTime = SC.GetValue<int>($"{Module}.LeakCheckPumpTime");
            _leakcheckWaitTime = SC.GetValue<int>($"{Module}.LeakCheckWaitTime");
            _leakRate = SC.GetValue<double>($"{Module}.LeakRate");
            // Cleared so that a result from an earlier run is not recorded again.
            _result = "";

            return Runner.Start(Module, Name);
        }

        public RState Monitor()
        {
            // The two pump-down pairs are identical. Each pumps on the soft valve until pressure
            // is at or below crossing, then on the fast valve until at or below base, each bounded
            // by the default duration. The second pair runs after the calculation, so the chamber
            // ends pumped down.
            Runner.Delay(LeakCheckStep.kCloseValves, _delay_1s)
                .Run(LeakCheckStep.kPumpToCrossing, HOFs.WrapAction(_JetTM.TurnSoftPumpValve, Module, true), () => _JetTM.GetModulePressure(Module) <= _CrossingPressure, _defaultDuration)
                .Run(LeakCheckStep.kPumpToBasePressure, SwitchFastPump, () => _JetTM.GetModulePressure(Module) <= _basePressure, _defaultDuration)
                .Delay(LeakCheckStep.kPumpingDelay, _leakcheckPumpTime * 1000)
                .Run(LeakCheckStep.kLeakCheckDelay, StartLeakCheck, _leakcheckWaitTime * 1000)
                .Run(LeakCheckStep.kLeakCheckCalc, CalcLeakCheckResult, _delay_50ms)
                .Run(LeakCheckStep.kPumpToCrossing_2, HOFs.WrapAction(_JetTM.TurnSoftPumpValve, Module, true), () => _JetTM.GetModulePressure(Module) <= _CrossingPressure, _defaultDuration)
                .Run(LeakCheckStep.kPumpToBasePressure_2, SwitchFastPump, () => _JetTM.GetModulePressure(Module) <= _basePressure, _defaultDuration)
                .End(LeakCheckStep.kEnd, LeakCheckEnd, _delay_50ms);

            return Runner.Status;
        }

        public void Abort()
        {
            _JetTM.CloseModuleAllValves(Module);
        }

        private bool StartLeakCheck()
        {
            // Closing the fast valve isolates the chamber, so the pressure read right after is the
            // rise's starting point.
            _JetTM.TurnFastPumpValve(Module, false);
            _startPressure = _JetTM.GetModulePressure(Module);
            Notify($"{Module} 压力开始值 {_startPressure} {_pressureType}");

            return true;
        }

        private bool CalcLeakCheckResult()
        {
            _endPressure = _JetTM.GetModulePressure(Module);
            // Rise per minute from a wait given in seconds: start 10, end 40 and a 300 s wait give
            // (40-10)*60/300 = 6. The run passes only if this is strictly below _leakRate.
            LeakRate = (_endPressure - _startPressure) * 60 / _leakcheckWaitTime;

            if (LeakRate < _leakRate)
            {
                Notify($"{Module} Leakcheck完成， 压力结束值: {_endPressure}{_pressureType}， 漏率：{LeakRate} {_pressureType}/min");

                _result = "Success";
            }
            else
            {
                Stop($"{Module} Leakcheck失败， 腔体漏率 [{LeakRate}] {_pressureType}/min, 高于 [{_leakRate}] {_pressureType}/min");
                _result = "Fail";
            }

            return true;
        }

        private bool LeakCheckEnd()
        {
            _JetTM.CloseModuleAllValves(Module);
            // Both pressures are rounded to one decimal place, while the rate is recorded
            // unrounded.
            LeakCheckDataRecorder.Add(_leakcheckWaitTime, Math.Round(_startPressure, 1), Math.Round(_endPressure, 1), LeakRate, _result, "", Module.ToString(), "");
            return true;
        }

        private bool SwitchFastPump()
        {
            // The soft valve is closed before the fast one is opened, so the two are never
            // commanded open together here.
            _JetTM.TurnSoftPumpValve(Module, false);
            _JetTM.TurnFastPumpValve(Module, true);

            return true;
        }
    }
}
