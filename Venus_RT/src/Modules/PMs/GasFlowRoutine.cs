/*
 * Flows gas through the chamber's MFCs at set points given by the caller, opening the inlet valve
 * and the matching gas valve for each nonzero set point. Start checks the preconditions, loads the
 * set points and opens valve 21, and Monitor then flows the gases and keeps checking whether any
 * flow is out of range. The mapping of MFC index to valve depends on the chamber type. StopFlow
 * and Abort close the valves and stop all gases.
 */
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.RT.SCCore;
using Venus_Core;
using Venus_RT.Devices;

namespace Venus_RT.Modules.PMs
{
    class GasFlowRoutine : PMRoutineBase, IRoutine
    {
        /// <summary>
        /// Set true once Start succeeds and cleared when a flow goes out of range.
        /// </summary>
        public bool _gasStatus = false;
        double[] _mfcSetPoint;
        ValveType[] vlvs;
        public GasFlowRoutine(JetPMBase chamber)
            : base(chamber)
        {
            Name = "Gas Flow";

            // RT_Pro and Ox_RT chambers have 12 MFCs, each with its own valve. Other chambers have
            // 8 MFCs but valves only for the first 4.
            JetChamber type = chamber.ChamberType;
            switch (type)
            {
                case JetChamber.RT_Pro:
                    _mfcSetPoint = new double[12];
                    vlvs = new[] { ValveType.Valve2, ValveType.Valve4, ValveType.Valve6, ValveType.Valve8, ValveType.Valve34, ValveType.Valve36, ValveType.Valve38, ValveType.Valve40, ValveType.Valve42, ValveType.Valve44, ValveType.Valve46, ValveType.Valve48 };
                    break;

                case JetChamber.Ox_RT:
                    _mfcSetPoint = new double[12];
                    vlvs = new[] { ValveType.Valve2, ValveType.Valve4, ValveType.Valve6, ValveType.Valve8, ValveType.Valve34, ValveType.Valve36, ValveType.Valve38, ValveType.Valve40, ValveType.Valve42, ValveType.Valve44, ValveType.Valve46, ValveType.Valve48 };
                    break;
                default:
                    _mfcSetPoint = new double[8];
                    vlvs = new[] { ValveType.Valve2, ValveType.Valve4, ValveType.Valve6, ValveType.Valve8 };
                    break;
            }
        }

        public RState Start(params object[] objs)
        {
            if (!CheckTurboPump())
            {
                return RState.Failed;
            }
            // The pendulum valve must be open, with a position above zero, before gas is flowed.
            if (_chamber.GetPVPosition() <= 0)
            {
                Stop("钟摆阀没有打开");
                return RState.Failed;
            }
            Reset();
            Notify("Open valve and flow mfc");
            if (RtInstance.ConfigType == ConfigType.Jet_8200)
            {

            }
            else
            {
                _chamber.OpenValve(ValveType.Valve21, true);
            }

            // Arguments fill set points in order and must be boxed doubles. More arguments than
            // MFCs throws. With fewer, the remaining entries are set to zero.
            System.Array.Clear(_mfcSetPoint, 0, _mfcSetPoint.Length);
            int index = 0;
            foreach (var obj in objs)
            {
                _mfcSetPoint[index++] = (double)obj;
            }

            // For example, set points of 0 for MFCs 1 to 7 and 20 for MFC 8 give a sum of 0, so
            // valve 21 stays closed.
            if (RtInstance.ConfigType == ConfigType.Jet_8200 && _mfcSetPoint.Length == 8)
            {
                double sum = 0.0;
                // 最后一个Gas不通入PM High Flow, 单独走一个进气口.
                for (int i = 0; i < _mfcSetPoint.Length - 1; i++)
                {
                    sum += _mfcSetPoint[i];
                }
                if (sum > 0) _chamber.OpenValve(ValveType.Valve21, true);
            }
            else
            {
                _chamber.OpenValve(ValveType.Valve21, true);
            }
            _gasStatus = true;
            Reset();
            return Runner.Start(Module, Name);
        }

        public RState Monitor()
        {
            // FlowMfc runs once, and CheckRange is then polled with a limit of 864000000 ms (240
            // h). The step ends early only when a flow goes out of range, in which case the
            // routine has already been stopped.
            Runner.Run(GasStep.kStartGas, FlowMfc, CheckRange, 864000000)
                .End(GasStep.kEnd,NullFun, _delay_50ms);
            return Runner.Status;
        }

        public void Abort()
        {
            StopFlow();
        }

        public bool FlowMfc()
        {
            for (var i = 0; i < _mfcSetPoint.Length; i++)
            {
                // Zero set points are still sent to FlowGas, so an unused MFC is driven to zero
                // rather than left at its old value.
                if (_mfcSetPoint[i] > 0)
                {
                    OpenPVNVlv(i, true);

                }
                _chamber.FlowGas(i, _mfcSetPoint[i]);
            }
            return true;
        }

        private void OpenPVNVlv(int mfcIndex, bool on)
        {
            // MFC indices past the valve map, such as 4 to 7 on an 8-MFC chamber, flow without a
            // valve change.
            if (mfcIndex < vlvs.Length)
                _chamber.OpenValve(vlvs[mfcIndex], on);
        }

        private bool CheckRange()
        {
            if (_chamber.HasGasOutOfRange)
            {
                Stop("流气率越界");
                _gasStatus = false;
                return true;
            }
            return false;
        }

        public void StopFlow()
        {
            Notify("Close valve and stop to flow MFC");
            _chamber.OpenValve(ValveType.Valve21, false);
            _chamber.StopAllGases();

            // Closes every mapped valve, not only those opened by this run.
            for (var i = 0; i < vlvs.Length; i++)
            {
                OpenPVNVlv(i, false);
            }
        }
    }
}
