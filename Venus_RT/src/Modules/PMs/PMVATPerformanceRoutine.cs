/*
 * Runs a gas-flow test across pendulum-valve positions. Start checks the pump and valve, opens the
 * gauge, slit and gas-isolation valves, and records the gas index, flow time and setpoint. Monitor
 * then runs a 20-pass loop that sets the next valve position, flows gas and reads pressure. The
 * shared counter links the passes: SetPositionGas picks Positions[counter - 1], and
 * ReadChamberPressure advances it after storing setpoint divided by pressure. The end step closes
 * the valves and writes the result as JSON.
 */
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.Util;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Venus_Core;

namespace Venus_RT.Modules.PMs
{
    internal class PMVATPerformanceRoutine : PMRoutineBase, IRoutine
    {
        private enum VATPerformanceStep
        {
            kDelay_1s = 0,
            kStartGas = 1,
            kReadChamberPressure = 2,
            kEnd = 3
        }

        /// <summary>
        /// One-based gas number from Start; SetPositionGas subtracts one for both the valve array
        /// index and the FlowGas index.
        /// </summary>
        private int gasIndex;
        /// <summary>
        /// Set to 1 in Start and raised once per pass in ReadChamberPressure, so pass n uses
        /// Positions[n - 1]: pass 1 gives 50 and pass 20 gives 1000.
        /// </summary>
        public int counter;
        private int gasTime;
        private int gasSetPoint;
        public VATPerformanceResult m_VATPerformanceResult;
        /// <summary>
        /// Selects the gauge for the next reading; ReadChamberPressure switches it, so the choice
        /// carries over from one position to the next.
        /// </summary>
        private CMPressure currentCMPressure;
        private ValveType[] valveTypes = new ValveType[] {
            ValveType.FullGas1,
            ValveType.FullGas2,
            ValveType.FullGas3,
            ValveType.FullGas4
        };
        /// <summary>
        /// Twenty positions in steps of 50; Positions.Count sets the loop count in Monitor.
        /// </summary>
        private readonly List<int> Positions = new List<int>() { 50, 100, 150, 200, 250, 300, 350, 400, 450, 500, 550,
            600, 650, 700, 750, 800, 850, 900, 950, 1000 };
        /// <summary>
        /// Collects each ratio followed by a comma, for example "2.5,1.25,"; cleared in Start.
        /// </summary>
        public StringBuilder m_sb = new StringBuilder();

        public PMVATPerformanceRoutine(Devices.JetPMBase chamber)
            :base(chamber)
        {
            Name = "PMVATPerformance";
        }

        public RState Start(params object[] objs)
        {
            if (!CheckTurboPump())
            {
                return RState.Failed;
            }
            // A zero position is treated as a closed valve, so the routine stops with a message
            // and fails.
            if(_chamber.GetPVPosition() == 0)
            {
                Stop("钟摆阀没有打开");
                return RState.Failed;
            }
            _chamber.OpenValve(ValveType.GuageValve, true);
            _chamber.OpenValve(ValveType.SlitValve, true);
            _chamber.OpenValve(ValveType.GasIsolationValve, true);
            // The counter must be reset before Runner starts, so the first pass uses the first
            // position.
            counter = 1;
            Reset();
            // objs must hold the gas index, flow time and setpoint as boxed ints, in that order;
            // any other type throws on the cast.
            gasIndex = (int)objs[0];
            gasTime = (int)objs[1];
            gasSetPoint = (int)objs[2];
            // StartTime has minute resolution and also names the JSON file, so two runs of the
            // same gas within one minute share a path.
            m_VATPerformanceResult = new VATPerformanceResult()
            {
                StartTime = DateTime.Now.ToString ("yyyyMMddHHmm"),
                FlowTime = gasTime,
                GasName = "Gas" + gasIndex.ToString()
            };
            currentCMPressure = CMPressure.CM1;
            m_sb.Clear();
            return Runner.Start(Module, Name);
        }

        public RState Monitor()
        {
            // gasTime is passed as the time argument of each gas step, and the reading step gets
            // 2000.
            Runner.Delay(VATPerformanceStep.kDelay_1s, 1000)
                .LoopStart(VATPerformanceStep.kStartGas, "VAT Performance Test", Positions.Count, ()=> {
                    return SetPositionGas();
                }, gasTime)
                .LoopEnd(VATPerformanceStep.kReadChamberPressure, ReadChamberPressure, 2000)
                .End(VATPerformanceStep.kEnd, ()=> 
                {
                    m_VATPerformanceResult.EndTime = DateTime.Now.ToString("yyyyMMddHHmm");
                    _chamber.CloseValves();
                    // The path is VATPerformanceResult/<module>/<gas name>/<start time>.json.
                    SerializeHelper.Instance.WriteToJsonFile(m_VATPerformanceResult, string.Format("VATPerformanceResult/{0}/{1}/{2}.json",
                        _chamber.Module, m_VATPerformanceResult.GasName, m_VATPerformanceResult.StartTime));
                    return true;
                }, 500);
            return Runner.Status;
        }

        private bool SetPositionGas()
        {
            if (!_chamber.SetPVPostion(Positions[counter - 1]))
            {
                return false;
            }
            // High-temp chambers extend the valve list to twelve gases, so gasIndex values 5 to 12
            // open a photo gas valve.
            if(_chamber.ChamberType == JetChamber.HighTempChamberPilot || _chamber.ChamberType == JetChamber.HighTempChamberTorch)
            {
                valveTypes = new ValveType[] {
                    ValveType.FullGas1,
                    ValveType.FullGas2,
                    ValveType.FullGas3,
                    ValveType.FullGas4,
                    ValveType.High_PhotoGas1,
                    ValveType.High_PhotoGas2,
                    ValveType.High_PhotoGas3,
                    ValveType.High_PhotoGas4,
                    ValveType.High_PhotoGas5,
                    ValveType.High_PhotoGas6,
                    ValveType.High_PhotoGas7,
                    ValveType.High_PhotoGas8,
                    
                };
                _chamber.OpenValve(valveTypes[gasIndex -1], true);
                _chamber.OpenValve(ValveType.MainChamberValve, true);
                _chamber.FlowGas(gasIndex - 1, gasSetPoint);
            }
            else
            {
                // Other chambers have dedicated valves only for gases 1 to 4; higher indexes still
                // open the main chamber valve and flow gas.
                if(gasIndex <= 4)
                {
                    _chamber.OpenValve(valveTypes[gasIndex - 1], true);
                }
                _chamber.OpenValve(ValveType.MainChamberValve, true);
                _chamber.FlowGas(gasIndex - 1, gasSetPoint);
            }
            return true;
        }

        private bool ReadChamberPressure()
        {
            double highValue = 0;
            // highValue is the reading at which the gauges switch: 2000 for low-temp chambers and
            // 100 otherwise.
            if(_chamber.ChamberType == JetChamber.LowTempChamberPilot || _chamber.ChamberType == JetChamber.LowTempChamberTorch)
            {
                highValue = 2000;
            }
            else
            {
                highValue = 100;
            }
            double pressure;
            if (currentCMPressure == CMPressure.CM1)
            {
                pressure = _chamber.ProcessPressure;
                // On CM1, a reading within 3 of highValue (for example 98.5 against 100) is
                // replaced by the chamber-pressure reading, and later passes stay on CM2.
                if(Math.Abs (pressure - highValue) < 3)
                {
                    pressure = _chamber.ChamberPressure;
                    currentCMPressure = CMPressure.CM2;
                }
            }
            else
            {
                pressure = _chamber.ChamberPressure;
                // Once the reading falls below highValue, the process-pressure gauge is used
                // again; if its valve is closed, it is reopened first and the thread blocks for 3
                // s.
                if (pressure < highValue)
                {
                    if (!_chamber.IsGuageValveOpened)
                    {
                        _chamber.OpenValve(ValveType.GuageValve, true);
                        Thread.Sleep(3000);
                    }
                    pressure = _chamber.ProcessPressure;
                    currentCMPressure = CMPressure.CM1;
                }
            }
            // Setpoint 100 and pressure 40 give 2.5; because this is double division, a zero
            // pressure yields infinity instead of throwing.
            double value = Math.Round(gasSetPoint / pressure, 3);
            m_VATPerformanceResult.ValuePairs.Add(value);
            m_sb.Append(value.ToString());
            m_sb.Append(',');
            // Advances the position used by the next SetPositionGas call.
            counter += 1;
            return true;
        }

        public void Abort()
        {
            // Only closes the valves; the JSON result is written only by the end step in Monitor.
            _chamber.CloseValves();
        }
    }
}
