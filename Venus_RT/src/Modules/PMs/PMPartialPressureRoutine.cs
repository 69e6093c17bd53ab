/*
 * Measures chamber pressure at rising flow steps of one gas. Start opens valves 25, 26 and 27,
 * reads the gas's N2 full scale and sets the pendulum valve position. Monitor then loops: set the
 * flow to a fraction of full scale that grows with the shared counter, wait the flow time, read
 * pressure and advance the counter. At the end it closes the valves and writes the flow and
 * pressure pairs to a JSON file.
 */
using System;
using System.Linq;
using System.Text;
using Torrozo.Core.RT.Routine;
using MECF.Framework.Common.SubstrateTrackings;
using Venus_Core;
using Venus_RT.Devices;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;

namespace Venus_RT.Modules.PMs
{
    class PMPartialPressureRoutine : PMRoutineBase, IRoutine
    {
        int gasIndex;
        int GasMaxScale;
        /// <summary>
        /// Step multiplier for the flow; Start sets it to 1 and each pressure reading adds 1.
        /// </summary>
        public int counter = 0;
        public Venus_Core.PartialPressureResult m_PartialPressureResult = new PartialPressureResult();
        int gasTime;

        ValveType[] valveTypes = new[] { ValveType.Valve2, ValveType.Valve4, ValveType.Valve6, ValveType.Valve8 };

        /// <summary>
        /// Comma-separated pressure readings from the current run, cleared in Start.
        /// </summary>
        public StringBuilder m_sb = new StringBuilder();

        public PMPartialPressureRoutine(JetPMBase chamber) : base(chamber)
        {
            Name = "PMPartialPressure";
        }

        public RState Start(params object[] objs)
        {
            if (!CheckTurboPump())
            {
                return RState.Failed;
            }
            if (_chamber.GetPVPosition() == 0)
            {
                Stop("钟摆阀没有打开");
                return RState.Failed;
            }
            _chamber.OpenValve(ValveType.Valve27, true);
            _chamber.OpenValve(ValveType.Valve25, true);
            _chamber.OpenValve(ValveType.Valve26, true);
            counter = 1;
            Reset();
            // Arguments: [0] one-based gas index (int) and [1] flow time per step (int), passed as
            // the loop step's timing argument.
            gasIndex = (int)objs[0];
            gasTime = (int)objs[1];
            GasMaxScale = SC.GetValue<int>(string.Format("{0}.MfcGas{1}.MfcN2Scale", Module, gasIndex.ToString()));
            _chamber.SetPVPostion(1000);
            m_PartialPressureResult.StartTime = DateTime.Now.ToString("yyyyMMddHHmm");

            m_PartialPressureResult.FlowTime = gasTime;
            m_PartialPressureResult.GasName = "Gas" + gasIndex.ToString();
            m_PartialPressureResult.ValuePairs.Clear();
            m_sb.Clear();

            return Runner.Start(Module, Name);
        }

        public RState Monitor()
        {
            Runner
                .Delay(PartialPressureStep.kDelay_1s, 1000)
                .LoopStart(PartialPressureStep.kStartGas, "Partial Pressure Test", 10, () => SetGasPoint(), gasTime)
                .LoopEnd(PartialPressureStep.kReadChamberPressure, () => ReadChamberPressure(), _delay_1s);

            Runner.End(PartialPressureStep.kEnd, () =>
                {
                    _chamber.CloseValves();
                    m_PartialPressureResult.EndTime = DateTime.Now.ToString("yyyyMMddHHmm"); ;
                    // The file path is built from the module, the gas name and the
                    // minute-resolution start time.
                    SerializeHelper.Instance.WriteToJsonFile(m_PartialPressureResult, $"PartialPressureResult/{Module}/{m_PartialPressureResult.GasName}/{m_PartialPressureResult.StartTime}.json");
                    return true;

                }, 500);
            return Runner.Status;
        }

        private bool SetGasPoint()
        {
            if (_chamber.ChamberType == JetChamber.Ox_RT || _chamber.ChamberType == JetChamber.RT_Pro)
            {
                // On these chamber types gases 5 to 12 also have valves (34 to 48). The shorter
                // 4-entry map is replaced before indexing.
                valveTypes = new[] { ValveType.Valve2, ValveType.Valve4, ValveType.Valve6, ValveType.Valve8, ValveType.Valve34,
                    ValveType.Valve36, ValveType.Valve38, ValveType.Valve40, ValveType.Valve42, ValveType.Valve44, ValveType.Valve46, ValveType.Valve48
                };

                _chamber.OpenValve(valveTypes[gasIndex - 1], true);
                _chamber.OpenValve(ValveType.Valve21, true);
                _chamber.FlowGas(gasIndex - 1, GasMaxScale * 0.1 * counter);
                return true;
            }

            // On other chambers only gases 1 to 4 have a valve to open; higher gases are flowed
            // without one.
            if (gasIndex <= 4) _chamber.OpenValve(valveTypes[gasIndex - 1], true); 
            _chamber.OpenValve(ValveType.Valve21, true);
            _chamber.FlowGas(gasIndex - 1, GasMaxScale * 0.1 * counter);
            return true;
        }

        private bool ReadChamberPressure()
        {
            var pressure = Math.Round(_chamber.ProcessPressure, 3);
            // Stores the flow value under the current counter before the counter advances, so each
            // pressure is paired with the flow that produced it.
            m_PartialPressureResult.ValuePairs.Add(new Value { Flow = (GasMaxScale * 0.1 * counter).ToString(), Pressure = pressure });
            m_sb.Append(pressure.ToString());
            m_sb.Append(',');
            counter++;
            return true;
        }

        public void Abort()
        {
            _chamber.CloseValves();
        }
        private enum PartialPressureStep
        {
            kDelay_1s,
            kStartGas,
            kReadChamberPressure,
            kEnd
        }
    }
}
