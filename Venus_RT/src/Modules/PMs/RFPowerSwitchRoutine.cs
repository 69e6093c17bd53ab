/*
 * Switches the source and bias RF generators on or off in one timed step. The constructor fixes
 * the direction. Start requires the fast pump valve to be open, reads the bias enable setting, and
 * either parses six arguments for power-on or loads zero setpoints with a 2000 hold for power-off.
 * Monitor runs SetRFPower, holds for the on-time, and then RFPowerFinished shuts the gas and
 * generators after a power-on run.
 */
using System;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Routine;
using Venus_Core;
using Venus_RT.Devices;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Log;
using Torrozo.Core.Common.DeviceData;
using System.Diagnostics;

namespace Venus_RT.Modules.PMs
{
    class RFPowerSwitchRoutine : PMRoutineBase, IRoutine
    {
        enum RFPowerStep
        {
            kSetPower,
            kEnd
        }

        /// <summary>
        /// Fixed at construction: true runs the power-on path and false the power-off path.
        /// </summary>
        private bool _bOn = true;
        private bool _enableBias = false;

        private double _rfPower = 0.0;
        private double _rfPowerBias = 0.0;
        private BiasRfMatchMode _matchMode = BiasRfMatchMode.Hold;
        private double _matchC1 = 0.0;
        private double _matchC2 = 0.0;
        /// <summary>
        /// Duration of the set-power step, converted from seconds in the arguments.
        /// </summary>
        private int _rfPowerOnTime = 0;

        public RFPowerSwitchRoutine(JetPMBase chamber, bool bOn) : base(chamber)
        {
            Name = "RF Power Switch";
            _bOn = bOn;
        }

        public RState Start(params object[] objs)
        {
            if (!_chamber.IsFastPumpOpened)
            {
                Stop("Pump 阀没有打开");
                return RState.Failed;
            }
            _enableBias = SC.GetValue<bool>($"{_chamber.Module}.BiasRf.EnableBiasRF");
            if (_bOn)
            {
                // Arguments in order are source power, bias power, on-time in seconds, match mode,
                // C1 and C2. For example, an on-time of 2.5 becomes 2500, and a match mode of 1
                // selects ByValue while any other value selects Hold.
                if (objs == null || objs.Length < 6)
                {
                    Stop("RF routine argument error");
                    return RState.Failed;
                }
                _rfPower = Convert.ToDouble(objs[0]);
                _rfPowerBias = Convert.ToDouble(objs[1]);
                _rfPowerOnTime = (int)(Convert.ToDouble(objs[2]) * 1000);
                _matchMode = Convert.ToInt32(objs[3]) == 1 ? BiasRfMatchMode.ByValue : BiasRfMatchMode.Hold;
                _matchC1 = Convert.ToDouble(objs[4]);
                _matchC2 = Convert.ToDouble(objs[5]);
            }
            else
            {
                _rfPower = 0d;
                _rfPowerBias = 0d;
                _matchMode = BiasRfMatchMode.ByValue;
                _matchC1 = 0d;
                _matchC2 = 0d;
                // Power-off uses a fixed 2000 step time and ByValue mode with zero positions.
                _rfPowerOnTime = 2000;
            }

            // Reset runs only after the argument checks pass, so a rejected start leaves the
            // runner as it was.
            Reset();
            return Runner.Start(Module, Name);
        }

        public RState Monitor()
        {
            Runner.Run((Enum)RFPowerStep.kSetPower, SetRFPower, _rfPowerOnTime)
                    .End((Enum)RFPowerStep.kEnd, RFPowerFinished, _delay_1s);
            return Runner.Status;
        }

        private bool SetRFPower()
        {
            if (_bOn)
            {
                if (_enableBias)
                {
                    Notify($"放电开始, 源射频设定值 {_rfPower}, 偏压射频设定值 {_rfPowerBias}");
                }
                else
                {
                    Notify($"放电开始, 源射频设定值 {_rfPower}");
                }

                // Magnitudes above 0.01 count as set. For example, 300 and 50 take this branch,
                // while 300 and 0.005 fall to the source-only branch below. Both generators must
                // report power-on for the step to succeed.
                if (Math.Abs(_rfPower) > 0.01 && Math.Abs(_rfPowerBias) > 0.01)
                {
                    _chamber.GeneratorSetpower((float)_rfPower);
                    _chamber.GeneratorBiasSetpower((float)_rfPowerBias);
                    if (_matchMode == BiasRfMatchMode.ByValue)
                    {
                        _chamber.GeneratorBiasSetMatchMode(true);
                        Notify($"Bias RF Match C1设定值 {_matchC1}, Bias RF Match C2设定值 {_matchC2}");
                        _chamber.SetBiasMatchPosition((float)_matchC1, (float)_matchC2);
                    }
                    else if (_matchMode == BiasRfMatchMode.Hold)
                    {
                        _chamber.GeneratorBiasSetMatchMode(false);
                    }

                    return (_chamber.GeneratorPowerOn(true) && _chamber.GeneratorBiasPowerOn(true));
                }

                // Bias-only case: the match mode is set before the setpoint, and only the bias
                // generator is switched on.
                if (Math.Abs(_rfPower) < 0.01 && Math.Abs(_rfPowerBias) > 0.01)
                {
                    if (_matchMode == BiasRfMatchMode.ByValue)
                    {
                        _chamber.GeneratorBiasSetMatchMode(true);
                        Notify($"Bias RF Match C1设定值 {_matchC1}, Bias RF Match C2设定值 {_matchC2}");
                        _chamber.SetBiasMatchPosition((float)_matchC1, (float)_matchC2);
                    }
                    else if (_matchMode == BiasRfMatchMode.Hold)
                    {
                        _chamber.GeneratorBiasSetMatchMode(false);
                    }
                    _chamber.GeneratorBiasSetpower((float)_rfPowerBias);
                    return _chamber.GeneratorBiasPowerOn(true);
                }

                if (Math.Abs(_rfPower) > 0.01 && Math.Abs(_rfPowerBias) < 0.01)
                {
                    _chamber.GeneratorSetpower((float)_rfPower);
                    return _chamber.GeneratorPowerOn(true);
                }


                // Reached when neither power exceeds 0.01, including magnitudes of exactly 0.01.
                // Returning false leaves the step unfinished.
                Notify("放电结束");
                return false;
            }
            Notify("放电停止");

            if (!_enableBias)
            {
                return _chamber.GeneratorPowerOn(false);
            }
            // With bias enabled, both generators are switched off. The && skips the bias call when
            // the source call returns false.
            return _chamber.GeneratorPowerOn(false) && _chamber.GeneratorBiasPowerOn(false);
        }

        private bool RFPowerFinished()
        {
            // Cleanup runs only after a power-on run: it stops gases, closes turbo N2 purge and
            // switches both generators off.
            if (_bOn)
            {
                Notify("放电结束");
                _chamber.StopAllGases();
                _chamber.OpenValve(ValveType.GvTurboN2Purge, false);
                _chamber.GeneratorPowerOn(false);
                _chamber.GeneratorBiasPowerOn(false);
            }
            return true;
        }


        public void Abort()
        {
            // Setpoints are zeroed before the outputs are switched off.
            _chamber.GeneratorSetpower(0);
            _chamber.GeneratorBiasSetpower(0);
            _chamber.GeneratorPowerOn(false);
            _chamber.GeneratorBiasPowerOn(false);
        }
    }
}
