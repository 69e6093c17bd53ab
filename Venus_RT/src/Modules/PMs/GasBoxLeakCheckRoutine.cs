/*
 * Runs a gas box leak check on a process chamber: it pumps the selected gas lines and, optionally,
 * the vent line to base pressure, then isolates the chamber and measures how fast its pressure
 * rises. Start validates the arguments, parses the gas line list and presets the valves. Monitor
 * then runs four steps in order: wait for base pressure, pump for a set time, hold with the
 * pendulum valve closed, then compute the result. The selected gas lines, timers and result object
 * are shared fields that these steps read and fill in turn. Each result is written to the leak
 * check data recorder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.RT.SCCore;
using MECF.Framework.Common.DBCore;
using Venus_Core;
using Venus_RT.Devices;

namespace Venus_RT.Modules.PMs
{
    class GasBoxLeakCheckRoutine : PMRoutineBase, IRoutine
    {
        /// <summary>
        /// Rate of pressure rise per minute from the last completed check, in the chamber's
        /// pressure unit.
        /// </summary>
        public double LeakRate { get; private set; }

        /// <summary>
        /// These defaults are replaced on every Start, from configuration or from the caller's
        /// arguments.
        /// </summary>
        int _basePressure = 100;
        int _leakcheckPumpTime = 180;
        int _leakcheckHoldTime = 300;
        double _leakRate = 30;
        double _leakCheckBasePressure = 1;
        double _startPressure;
        double _endPressure;
        /// <summary>
        /// One-based gas line numbers chosen for this run, deduplicated and range-checked in Start;
        /// the pumping, preset and cleanup steps all key their valve choices on it.
        /// </summary>
        List<int> _gasLineNums = new List<int>();
        /// <summary>
        /// Measures the pumping window and is restarted when the gas lines are opened;
        /// _routineTimer measures the whole run from Start.
        /// </summary>
        Stopwatch _leakCheckTimer = new Stopwatch();
        Stopwatch _routineTimer = new Stopwatch();
        bool isCheckVentLine;
        PMLeakCheckResult pMLeakCheckResult;
        /// <summary>
        /// Text such as "Gas1,Gas3,VentLine" naming what was checked; it is stored with the
        /// recorded result.
        /// </summary>
        StringBuilder gasLines = new StringBuilder();
        public string CurrentStep;

        /// <summary>
        /// Used only as a unit label in messages; it is set explicitly only for Cascade and RT
        /// chambers.
        /// </summary>
        PressureType _pressureType;
        public GasBoxLeakCheckRoutine(JetPMBase chamber)
            : base(chamber)
        {
            Name = "GasBox Leakcheck";

            if (chamber.ChamberType == JetChamber.Cascade || chamber.ChamberType == JetChamber.RT)
            {
                _pressureType = PressureType.Torr;
            }

        }

        public RState Start(params object[] objs)
        {
            // The run starts only when the lid, slit door and turbo pump checks all pass;
            // otherwise it fails without touching any valves.
            if (CheckLid() && CheckSlitDoor() && CheckTurboPump())
            {
                CurrentStep = "Pump To BasePressure";
                Reset();

                _basePressure = SC.GetValue<int>(string.Format("{0}.Pump.PumpBasePressure", Module));
                // Argument layout: [0] pump time in seconds (int), [1] hold time in seconds (int),
                // [2] leak rate limit (double), [3] comma-separated gas line numbers, [4] vent
                // line flag (bool), [5] check mode. A boxed value of another type makes the cast
                // throw.
                _leakcheckPumpTime = (int)objs[0];
                _leakcheckHoldTime = (int)objs[1];
                _leakRate = (double)objs[2];
                _leakCheckBasePressure = SC.GetValue<double>(string.Format("{0}.Pump.LeakCheckBasePressure", Module));

                _gasLineNums.Clear();
                string[] gaslines = objs[3].ToString().Split(',');
                int num;
                int maxGasline_Jet8200 = 8;
                if (_chamber.ChamberType == JetChamber.Cascade || _chamber.ChamberType == JetChamber.RT)
                {
                    maxGasline_Jet8200 = 8;
                }
                else if (_chamber.ChamberType == JetChamber.RT_Pro || _chamber.ChamberType == JetChamber.Ox_RT)
                {
                    maxGasline_Jet8200 = 10;
                }
                foreach (string gasline in gaslines)
                {
                    if (int.TryParse(gasline, out num) && num > 0 && num <= maxGasline_Jet8200 && !_gasLineNums.Contains(num))
                    {
                        _gasLineNums.Add(num);
                    }
                }

                isCheckVentLine = (bool)objs[4];
                pMLeakCheckResult = new PMLeakCheckResult();
                // Cleared so that the base pressure reading in PumpingDelay is taken again on each
                // run.
                _readPenningGuagePressureFlag = false;

                pMLeakCheckResult.CheckMode = objs[5].ToString();

                // At least one gas line or the vent line must be selected; otherwise there is
                // nothing to pump or isolate.
                if (_gasLineNums.Count == 0 && !isCheckVentLine)
                {
                    Stop($"No Gasline need do LeakCheck, please check the config item{Module}.Pump.LeakCheckGasLineNums");
                    return RState.Failed;
                }
                gasLines.Clear();
                // Must follow the parsing above, because PreSetValves closes valves 34 to 48 only
                // for the line numbers already in _gasLineNums.
                PreSetValves();

                pMLeakCheckResult.CheckDate = DateTime.Now.ToString("yyyyMMddHHmm");

                _routineTimer.Restart();

                Reset();
                return Runner.Start(Module, Name);
            }
            return RState.Failed;
        }

        public RState Monitor()
        {
            // Pump-down has a 600 s limit. The hold step is given the hold time in milliseconds,
            // and the rate in CalcLeakCheckResult assumes that this span separates StartLeakCheck
            // from the final reading.
            Runner
             .Wait(LeakCheckStep.kPumpToBasePressure, () => _chamber.ProcessPressure <= _basePressure, 600 * 1000) 
            .Run(LeakCheckStep.kPumpingDelay, LeakCheckPumping, PumpingDelay, _delay_10d)
            .Run(LeakCheckStep.kLeakCheckDelay, StartLeakCheck, _leakcheckHoldTime * 1000) 
            .End(LeakCheckStep.kEnd, CalcLeakCheckResult, _delay_50ms);


            return Runner.Status;
        }

        public void Abort()
        {
            // Abort closes the valves only and records no result.
            CloseAllValves();
        }
        private enum LeakCheckStep
        {
            kPumpToBasePressure = 0,
            kPumpingDelay,
            kLeakCheckDelay,
            kEnd,
        }

        #region sub routine

        /// <summary>
        /// Flows the selected gas lines and opens their valves for pumping down before the Leakcheck
        /// </summary>
        /// <returns></returns>
        bool LeakCheckPumping()
        {
            CurrentStep = "Check Pump";
            foreach (int gasline in _gasLineNums)
            {
                var n2Scale = SC.GetValue<int>(string.Format("{0}.MfcGas{1}.MfcN2Scale", Module, gasline));
                var factor = SC.GetValue<double>(string.Format("{0}.MfcGas{1}.MfcScaleFactor", Module, gasline));
                var maxFlow = n2Scale * factor;
                _chamber.FlowGas(gasline - 1, maxFlow);

                gasLines.Append($"Gas{gasline},");
            }

            if (_gasLineNums.Contains(1)) _chamber.OpenValve(ValveType.Valve2, true);
            if (_gasLineNums.Contains(2)) _chamber.OpenValve(ValveType.Valve4, true);
            if (_gasLineNums.Contains(3)) _chamber.OpenValve(ValveType.Valve6, true);
            if (_gasLineNums.Contains(4)) _chamber.OpenValve(ValveType.Valve8, true);
            if (_gasLineNums.Contains(5)) _chamber.OpenValve(ValveType.Valve34, true);
            if (_gasLineNums.Contains(6)) _chamber.OpenValve(ValveType.Valve36, true);
            if (_gasLineNums.Contains(7)) _chamber.OpenValve(ValveType.Valve38, true);
            if (_gasLineNums.Contains(8)) _chamber.OpenValve(ValveType.Valve40, true);
            if (_gasLineNums.Contains(9)) _chamber.OpenValve(ValveType.Valve42, true);
            if (_gasLineNums.Contains(10)) _chamber.OpenValve(ValveType.Valve44, true);
            if (_gasLineNums.Contains(11)) _chamber.OpenValve(ValveType.Valve46, true);
            if (_gasLineNums.Contains(12)) _chamber.OpenValve(ValveType.Valve48, true);

            // The vent line is checked by opening valves 0, 1 and 10 together with the gas lines.
            if (isCheckVentLine)
            {
                _chamber.OpenValve(ValveType.Valve0, true);
                _chamber.OpenValve(ValveType.Valve1, true);
                _chamber.OpenValve(ValveType.Valve10, true);
                gasLines.Append("VentLine");
            }
            // Starts the pumping window that PumpingDelay times.
            _leakCheckTimer.Restart();
            return true;
        }


        bool _readPenningGuagePressureFlag;
        double _penningGuagePressure;
        /// <summary>
        /// Waits during the pumping time and checks the base pressure before the leak check
        /// </summary>
        /// <returns></returns>
        bool PumpingDelay()
        {
            // Takes the Penning gauge reading once, 5 s before the pumping window ends. With a 180
            // s pump time it is taken after 175000 ms, and it is saved as the result's base
            // pressure.
            if (_leakCheckTimer.ElapsedMilliseconds > (_leakcheckPumpTime - 5) * 1000 && !_readPenningGuagePressureFlag) // read 5 second before change to leak check
            {
                _penningGuagePressure = _chamber.PenningGuagePressure;
                pMLeakCheckResult.BasePressure = _penningGuagePressure;
                _readPenningGuagePressureFlag = true;
            }
            // Once the pumping time is up, the step passes only if process pressure is at or below
            // the configured leak check base pressure. Otherwise the runner is stopped with a
            // message.
            if (_leakCheckTimer.ElapsedMilliseconds >= _leakcheckPumpTime * 1000)
            {
                if (_chamber.ProcessPressure <= _leakCheckBasePressure)
                {
                    return true;
                }
                else
                {
                    Runner.Stop($"GasBox Leakcheck失败， 工艺压力 [{_chamber.ProcessPressure}]{_pressureType}, 高于LeakCheck Base Pressure: [{_leakCheckBasePressure}] {_pressureType}");
                }
            }

            return false;
        }
        /// <summary>
        /// Records the start pressure and closes the pendulum valve
        /// </summary>
        /// <returns></returns>
        private bool StartLeakCheck()
        {
            CurrentStep = "Leak Check";
            _startPressure = _chamber.ProcessPressure;
            pMLeakCheckResult.StartPressure = _startPressure;
            Notify($"PM 压力开始值 {_startPressure} {_pressureType}");

            // Closing the pendulum valve isolates the chamber, so any pressure rise during the
            // hold counts toward the leak rate.
            _chamber.TurnPendulumValve(false);

            return true;
        }
        /// <summary>
        /// Calculate and Log the LeakCheck results
        /// </summary>
        /// <returns></returns>
        private bool CalcLeakCheckResult()
        {
            _endPressure = _chamber.ProcessPressure;

            pMLeakCheckResult.EndPressure = _endPressure;
            // The rise over the hold, scaled to a rate per minute. For example, a start of 0.5, an
            // end of 2.0 and a 300 s hold give 1.5 × 60 / 300 = 0.3 per minute.
            LeakRate = (_endPressure - _startPressure) * 60 / _leakcheckHoldTime;
            pMLeakCheckResult.LeakRate = LeakRate;
            // The comparison is strict, so a rate exactly equal to the limit fails.
            if (LeakRate < _leakRate)
            {
                Notify($"GasBox Leakcheck完成， 压力结束值: {_endPressure} {_pressureType}， 漏率：{LeakRate} {_pressureType}/min");
                pMLeakCheckResult.Result = "Success";
            }
            else
            {
                Stop($"GasBox Leakcheck失败， 腔体漏率 [{LeakRate}] {_pressureType}/min, 高于 [{_leakRate}] {_pressureType}/min");
                pMLeakCheckResult.Result = "Fail";
            }


            // Under the Jet_8200 configuration the record also carries the Penning base pressure;
            // otherwise it omits it.
            if (RtInstance.ConfigType == ConfigType.Jet_8200)
            {
                LeakCheckDataRecorder.AddKepler2200(_leakcheckHoldTime, pMLeakCheckResult.BasePressure, Math.Round(_startPressure, 5), Math.Round(_endPressure, 5), LeakRate, pMLeakCheckResult.Result, pMLeakCheckResult.CheckMode, _chamber.Name, gasLines.ToString());
            }
            else
            {
                LeakCheckDataRecorder.Add(_leakcheckHoldTime, Math.Round(_startPressure, 5), Math.Round(_endPressure, 5), LeakRate, pMLeakCheckResult.Result, pMLeakCheckResult.CheckMode, _chamber.Name, gasLines.ToString());
            }

            // Cleanup runs on pass and fail alike: gases stop, the pendulum valve reopens and the
            // gas line and vent valves close.
            _chamber.StopAllGases();
            _chamber.TurnPendulumValve(true);

            _chamber.OpenValve(ValveType.Valve2, false);
            _chamber.OpenValve(ValveType.Valve4, false);
            _chamber.OpenValve(ValveType.Valve6, false);
            _chamber.OpenValve(ValveType.Valve8, false);
            _chamber.OpenValve(ValveType.Valve1, false);
            _chamber.OpenValve(ValveType.Valve0, false);
            _chamber.OpenValve(ValveType.Valve10, false);

            if (_gasLineNums.Contains(5)) _chamber.OpenValve(ValveType.Valve34, false);
            if (_gasLineNums.Contains(6)) _chamber.OpenValve(ValveType.Valve36, false);
            if (_gasLineNums.Contains(7)) _chamber.OpenValve(ValveType.Valve38, false);
            if (_gasLineNums.Contains(8)) _chamber.OpenValve(ValveType.Valve40, false);
            if (_gasLineNums.Contains(9)) _chamber.OpenValve(ValveType.Valve42, false);
            if (_gasLineNums.Contains(10)) _chamber.OpenValve(ValveType.Valve44, false);
            if (_gasLineNums.Contains(11)) _chamber.OpenValve(ValveType.Valve46, false);
            if (_gasLineNums.Contains(12)) _chamber.OpenValve(ValveType.Valve48, false);

            if (_chamber.ChamberType == JetChamber.RT_Pro || _chamber.ChamberType == JetChamber.Ox_RT) _chamber.OpenValve(ValveType.Valve1, false);
            // Total run time in whole seconds, measured from Start.
            pMLeakCheckResult.LeakCheckTime = (int)_routineTimer.ElapsedMilliseconds / 1000;
            return true;
        }

        /// <summary>
        /// PreSets the required valves and stops the gases before the LeakCheck routine
        /// </summary>
        private void PreSetValves()
        {
            // Sets the valves to a known state before pump-down. Valves 23 and 22 close, valves
            // 25, 27 and 21 open, the pendulum valve opens and all gases stop.
            _chamber.OpenValve(ValveType.Valve23, false);
            if (_chamber.ChamberType != JetChamber.Ox_RT)
                _chamber.OpenValve(ValveType.Valve22, false);
            _chamber.OpenValve(ValveType.Valve22, false);
            _chamber.OpenValve(ValveType.Valve25, true);
            _chamber.OpenValve(ValveType.Valve27, true);
            _chamber.OpenValve(ValveType.Valve21, true);
            _chamber.TurnPendulumValve(true);
            _chamber.StopAllGases();

            _chamber.OpenValve(ValveType.Valve2, false);
            _chamber.OpenValve(ValveType.Valve4, false);
            _chamber.OpenValve(ValveType.Valve6, false);
            _chamber.OpenValve(ValveType.Valve8, false);

            if (_gasLineNums.Contains(5)) _chamber.OpenValve(ValveType.Valve34, false);
            if (_gasLineNums.Contains(6)) _chamber.OpenValve(ValveType.Valve36, false);
            if (_gasLineNums.Contains(7)) _chamber.OpenValve(ValveType.Valve38, false);
            if (_gasLineNums.Contains(8)) _chamber.OpenValve(ValveType.Valve40, false);
            if (_gasLineNums.Contains(9)) _chamber.OpenValve(ValveType.Valve42, false);
            if (_gasLineNums.Contains(10)) _chamber.OpenValve(ValveType.Valve44, false);
            if (_gasLineNums.Contains(11)) _chamber.OpenValve(ValveType.Valve46, false);
            if (_gasLineNums.Contains(12)) _chamber.OpenValve(ValveType.Valve48, false);


        }
        #endregion sub routine
    }

}
