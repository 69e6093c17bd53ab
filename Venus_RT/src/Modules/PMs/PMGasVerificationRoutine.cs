/*
 * Verifies an MFC's flow by the rate-of-rise method: the chamber is pumped to a base pressure, gas
 * flows at a setpoint, the pendulum valve is closed, and the pressure rise over a hold time is
 * turned into a measured flow. Init picks the MFC device and one-point or ten-point mode. Start
 * reads the MFCVerification settings, builds the setpoint list and loads the latest leak rate.
 * Monitor then drives a Runner loop that runs once per setpoint. Each pass records its result on
 * the MFC device and in _MFCCalibrationDatas, then stops the gas and runs the shared pump-down
 * routine before the next pass.
 */
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using MECF.Framework.Common.DBCore;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using Venus_Core;
using Venus_RT.Devices;
using Venus_RT.Devices.IODevices;

namespace Venus_RT.Modules.PMs
{
    internal class PMGasVerificationRoutine : PMRoutineBase, IRoutine
    {
        #region properties
        /// <summary>
        /// Gets one (setpoint, calculated flow) entry per loop pass and is cleared on every Start,
        /// so it only ever holds the current run.
        /// </summary>
        public ObservableCollection<MFCCalibrationData> _MFCCalibrationDatas = new ObservableCollection<MFCCalibrationData>();

        /// <summary>
        /// TenPoint steps the setpoint through 10 % to 100 % of the MFC's full scale; OnePoint uses
        /// the single flow passed to Init.
        /// </summary>
        public enum VerifyMode
        {
            OnePoint,
            TenPoint,
        }

        /// <summary>
        /// Step ids for the Runner sequence in Monitor; the steps from kPumpDown_1 through
        /// kStopGasFlow repeat once per entry in _paramFlowSet.
        /// </summary>
        enum GasStep
        {
            kPrepareValves,
            kPumpDown_1,
            kGasFlow,
            kWaitPendulumFullClose,
            KDelay_2S,
            KGetBeginPressure,
            kDelay_1,
            kGasVerification,
            kStopGasFlow,
            kPumpDown_2,
            kEnd
        }
        private double _basePressure;
        private double _beginPressure;
        private double _endPressure;
        /// <summary>
        /// Minutes between the begin-pressure and end-pressure reads, used as the divisor of the
        /// pressure rise rate.
        /// </summary>
        private double _elapsedTime;
        /// <summary>
        /// Zero-based after Init, because the valve table in OpenPVNVlv and the chamber FlowGas
        /// call both take it that way.
        /// </summary>
        private int _mfcIndex;
        private float _mfcFlow;
        private int _flowTime;
        private int _pumpingTime;
        private int _holdTime;

        private double _mfcActualFlow;
        private double _maxPressure;

        private MfcBase1 _mfcDevice;

        PMGasVerificationRoutine.VerifyMode _paramMode;

        /// <summary>
        /// One timer shared by two phases: FlowGas restarts it for the flow-stability and flow-time
        /// checks, and GetBeginPressure restarts it for the hold time and the elapsed minutes.
        /// </summary>
        private DeviceTimer _verificationDeviceTimer = new DeviceTimer();

        // results
        private Dictionary<int, float> _paramFlowSet = new Dictionary<int, float>();
        /// <summary>
        /// Keyed by setpoint, so in ten-point mode its Count reaching 10 is what marks the run as
        /// complete on the device.
        /// </summary>
        private Dictionary<float, Tuple<float, float>> _calibrationResult = new Dictionary<float, Tuple<float, float>>();

        // parameters
        private double _chamberVolume;
        private double _gasTemperature;
        private double _leakRate;
        private float _pressureStableTolerance = 2.0f;
        /// <summary>
        /// Stored as a fraction: Start divides the configured percent by 100, so a setting of 2
        /// becomes 0.02.
        /// </summary>
        private float _flowStableTolerance = 0.02f;
        private double _maxDeviation;
        /// <summary>
        /// Taken from the chamber in the constructor; PM3 and PM4 have their pressure readings
        /// converted from Pa to mTorr before any calculation.
        /// </summary>
        private JetChamber jetChamber = JetChamber.PM9;

        //pump down routine
        private readonly PumpDownRoutine _pumpDownRoutine;

        #endregion

        #region ctor

        /// <summary>
        /// Keeps the pump-down routine that StopGasFlow starts and IsPumpDownOK polls between
        /// passes.
        /// </summary>
        public PMGasVerificationRoutine(JetPMBase chamber, PumpDownRoutine pdRoutine)
            : base(chamber)
        {
            Name = "Gas Verification";
            _pumpDownRoutine = pdRoutine;
            jetChamber = chamber.ChamberType;
        }
        #endregion

        /// <summary>
        /// Must run before Start. A name such as "MFC3" parses to 3 and selects device
        /// "&lt;Module&gt;.MfcGas3", after which the index is decremented to 2. A flowCount of
        /// exactly 10 selects ten-point mode, and any other value selects one-point.
        /// </summary>
        internal void Init(string mfc, double flow, int flowCount)
        {
            //以MFC1指代MFC1
            int.TryParse(mfc.Replace("MFC", ""), out _mfcIndex);
            _mfcDevice = DEVICE.GetDevice<MfcBase1>($"{Module}.MfcGas{_mfcIndex}");
            _mfcIndex--;
            _mfcFlow = (float)flow;
            if (flowCount == 10)
                _paramMode = PMGasVerificationRoutine.VerifyMode.TenPoint;
            else
                _paramMode = PMGasVerificationRoutine.VerifyMode.OnePoint;
        }

        #region IRoutine
        /// <summary>
        /// Returns Failed before reading any setting if the lid, slit door, dry pump or turbo pump
        /// check fails.
        /// </summary>
        public RState Start(params object[] objs)
        {
            if (!CheckLid() ||
                !CheckSlitDoor() ||
                !CheckDryPump() ||
                !CheckTurboPump())
                return RState.Failed;


            #region read sc value
            // Results from an earlier run are cleared first, so loop counts and the ten-point
            // completion test start from empty.
            _calibrationResult.Clear();
            _paramFlowSet.Clear();
            _MFCCalibrationDatas.Clear();

            _basePressure = SC.GetValue<double>(string.Format("{0}.MFCVerification.BasePressure", Module));
            _chamberVolume = SC.GetValue<double>(string.Format("{0}.MFCVerification.ChamberVolume", Module));
            _gasTemperature = SC.GetValue<double>(string.Format("{0}.MFCVerification.GasTemperature", Module));
            _pumpingTime = SC.GetValue<int>(string.Format("{0}.MFCVerification.PumpingTime", Module));
            _flowTime = SC.GetValue<int>(string.Format("{0}.MFCVerification.GasFlowTime", Module));
            _holdTime = SC.GetValue<int>(string.Format("{0}.MFCVerification.HoldTime", Module));
            _maxDeviation = SC.GetValue<double>(string.Format("{0}.MFCVerification.MaxDeviation", Module));
            _pressureStableTolerance = (float)SC.GetValue<double>(string.Format("{0}.MFCVerification.PressureStableTolerance", Module));
            _flowStableTolerance = (float)SC.GetValue<double>(string.Format("{0}.MFCVerification.FlowStableTolerance", Module)) / 100;
            _maxPressure = SC.GetValue<double>(string.Format("{0}.MFCVerification.TargetPressure", Module));
            #endregion
            #region prepare setpoint
            if (_paramMode == PMGasVerificationRoutine.VerifyMode.TenPoint)
            {
                for (int i = 0; i < 10; i++)
                {
                    // Key i matches Runner.LoopCounter; for a full scale of 500 the setpoints are
                    // 50, 100, … 500 under keys 0 to 9.
                    _paramFlowSet.Add(i, (float)_mfcDevice.Scale * (i + 1) / 10);
                }
            }
            else
            {
                // A one-point setpoint must lie in (0, Scale]; otherwise Start logs the value and
                // fails without starting the Runner.
                if (_mfcFlow <= 0 || _mfcFlow > _mfcDevice.Scale)
                {
                    LOG.Write(eEvent.ERR_PM, Module, new string[]
                    {
                        Name,
                        $"MFC set value {_mfcFlow} not valid"
                    });
                    return RState.Failed;
                }
                _paramFlowSet.Add(0, _mfcFlow);
            }

            #endregion

            _mfcDevice.ResetVerificationData();
            // Leak rate defaults to 0 and is replaced only when the newest leak_check_data row for
            // this module has a non-null leak_rate; CalcMfcCalibration subtracts it from the rise
            // rate.
            _leakRate = 0;
            DataTable table = DataQuery.Query(string.Format("SELECT * FROM \"leak_check_data\" where \"module_name\" = '{0}' order by \"operate_time\" DESC;", Module.ToString().Replace("'", "''")));
            if (table != null && table.Rows.Count > 0 && !table.Rows[0]["leak_rate"].Equals(DBNull.Value))
            {
                _leakRate = Convert.ToDouble(table.Rows[0]["leak_rate"]);
            }
            // Reset comes before Runner.Start so the sequence begins again at kPrepareValves.
            Reset();
            return Runner.Start(Module, Name);
        }

        public RState Monitor()
        {
            // Each call advances the sequence. The loop runs once per setpoint: pump to base
            // pressure, flow until the flow time ends, wait for the pendulum valve to read closed,
            // pause 2 s, take the begin pressure and hold for up to holdTime+10 s, compute the
            // flow, then stop gas and pump down.
            Runner
                .Run((int)GasStep.kPrepareValves, PrepareValve, _delay_50ms)
                .LoopStart((int)GasStep.kPumpDown_1, $"{_mfcDevice.Name} Gas Verification", _paramFlowSet.Count, PumpingDown, WaitPumpDone, 600 * 1000)
                .LoopRun((int)GasStep.kGasFlow, FlowGas, CheckGasStable, 600 * 1000)
                .Wait((int)GasStep.kWaitPendulumFullClose, WaitPendulumFullClose, 600 * 1000)
                .LoopDelay((int)GasStep.KDelay_2S, 2000)
                .LoopRun((int)GasStep.KGetBeginPressure, GetBeginPressure, JudgePressure, (_holdTime + 10) * 1000)
                .LoopRun((int)GasStep.kGasVerification, CalcMfcCalibration, _delay_2s)
                .LoopEnd((int)GasStep.kStopGasFlow, StopGasFlow, IsPumpDownOK, 600 * 1000)
                .End((int)GasStep.kEnd, NullFun, _delay_2s);
            return Runner.Status;
        }

        /// <summary>
        /// Timed from GetBeginPressure. Within the first 3 minutes, a chamber pressure above 9000
        /// ends the hold early; otherwise the hold ends once _holdTime seconds have passed.
        /// </summary>
        bool JudgePressure()
        {
            if ((_verificationDeviceTimer.GetElapseTime() < 3 * 60 * 1000) && (_chamber.ChamberPressure > 9000))
            {
                //的情况下，判断压力是否超限(9000 / 3Min / 50torr)，超限返回
                return true;
            }
            else if (_verificationDeviceTimer.GetElapseTime() > _holdTime * 1000)
            {
                return true;
            }
            return false;
        }

        public void Abort()
        {
            // Undoes the run's side effects: stops the timer, all gases and valves, and clears the
            // MFC's verification data.
            _verificationDeviceTimer.Stop();
            _chamber.StopAllGases();
            _chamber.CloseValves();
            _mfcDevice.ResetVerificationData();
        }
        #endregion

        #region functions

        private bool PrepareValve()
        {
            // Starts from every valve closed, so only PV26, PV_MFC1_1 and the bypass valve are
            // open afterwards.
            _chamber.CloseValves();
            _chamber.OpenValve(ValveType.PV26, true);
            _chamber.OpenValve(ValveType.PV_MFC1_1, true);
            _chamber.OpenValve(ValveType.PV_MFC_Bypass, true);
            return true;
        }

        private bool PumpingDown()
        {
            _chamber.SetPVPostion(1000);
            return true;
        }

        private bool WaitPumpDone()
        {
            // Pressure is judged only once the pumping time has passed. At or below base pressure
            // the step passes; otherwise Runner.Stop ends the run. Both paths return true so the
            // step exits.
            if (Runner.StepElapsedMS >= _pumpingTime * 1000)
            {
                if (_chamber.ProcessPressure <= _basePressure)
                {
                    return true;
                }

                Runner.Stop($"MFC Gas Verification fail, Cannot pumping down to {_basePressure} mTorr in {_pumpingTime} seconds");
                return true;
            }
            return false;
        }

        private void OpenPVNVlv(int mfcIndex, bool on)
        {
            // Maps the zero-based MFC index to its gas-line valve: four entries by default, twelve
            // for VenusTX and VenusTY.
            ValveType[] gasMfcPvnVlvs = new ValveType[]
            {
                ValveType.PV11,
                ValveType.PV21,
                ValveType.PV31,
                ValveType.PV41,
            };

            //验证gas line与jetpm7的不一致，其它的都一致
            if (_chamber.ChamberType == JetChamber.VenusTX || _chamber.ChamberType == JetChamber.VenusTY)
            {
                gasMfcPvnVlvs = new ValveType[]
                {
                    ValveType.PV11,
                    ValveType.PV21,
                    ValveType.PV31,
                    ValveType.PV41,
                    ValveType.PV_MFC5_1,
                    ValveType.PV_MFC6_1,
                    ValveType.PV_MFC7_1,
                    ValveType.PV_MFC8_1,
                    ValveType.PV_MFC9_1,
                    ValveType.PV_MFC10_1,
                    ValveType.PV_MFC11_1,
                    ValveType.PV_MFC12_1,
                };
            }

            _chamber.OpenValve(gasMfcPvnVlvs[mfcIndex], on);
        }

        private bool FlowGas()
        {
            Notify("Start " + _mfcDevice.Name + " gas flow");
            // Restarting the timer here makes CheckGasStable measure its 3 s settle and the flow
            // time from the start of this pass's flow.
            _verificationDeviceTimer.Start();
            _chamber.OpenValve(ValveType.PV_MFC_Bypass, true);
            OpenPVNVlv(_mfcIndex, true);

            // Ten-point mode takes this pass's setpoint by loop counter; returning false if the
            // chamber rejects the flow.
            if (!_chamber.FlowGas(_mfcIndex, _paramMode == PMGasVerificationRoutine.VerifyMode.TenPoint ? _paramFlowSet[Runner.LoopCounter] : _mfcFlow))
                return false;

            return true;
        }

        private bool WaitPendulumFullClose()
        {
            return _chamber.PendulumPosition <= 0;
        }
        private bool CheckGasStable()
        {
            // The flow-time test comes first: once it passes, the pendulum valve is closed and the
            // step ends, and a failed close stops the run.
            if (_verificationDeviceTimer.GetElapseTime() > _flowTime * 1000)
            {
                if (!_chamber.TurnPendulumValve(false))
                    Runner.Stop($"Stop Pendulum Valve failed.");

                return true;
            }

            if (_verificationDeviceTimer.GetElapseTime() > 3000)
            {
                // After a 3 s settle the relative error must stay within tolerance; for example, a
                // setpoint of 100 with feedback 97 gives 0.03, which exceeds 0.02 and stops the
                // run.
                if (Math.Abs(_mfcDevice.SetPoint - _mfcDevice.FeedBack) / _mfcDevice.SetPoint > _flowStableTolerance)
                {
                    Runner.Stop("Gas is not Stable");
                    return true;
                }
            }
            return false;
        }

        private bool GetBeginPressure()
        {
            if (jetChamber == JetChamber.PM3 || jetChamber == JetChamber.PM4)
                _beginPressure = Venus_Core.ConvertPressureUnit.ConvertPaTomtorr((float)_chamber.ChamberPressure);
            else
                _beginPressure = _chamber.ChamberPressure;

            Notify("Get begin pressure " + _beginPressure.ToString("f1"));

            // The timer restarts at the begin reading, so JudgePressure's hold and
            // CalcMfcCalibration's elapsed minutes both count from here.
            _verificationDeviceTimer.Start();
            return true;
        }

        private bool CalcMfcCalibration()
        {
            if (jetChamber == JetChamber.PM3 || jetChamber == JetChamber.PM4)
                _endPressure = Venus_Core.ConvertPressureUnit.ConvertPaTomtorr((float)_chamber.ChamberPressure);
            else
                _endPressure = _chamber.ChamberPressure;

            // The timer is in milliseconds, so dividing by 60000 gives minutes; for example, 90000
            // ms becomes 1.5.
            _elapsedTime = _verificationDeviceTimer.GetElapseTime() / 60000;

            float flowSetpoint = _paramMode == PMGasVerificationRoutine.VerifyMode.TenPoint ? _paramFlowSet[Runner.LoopCounter] : _mfcFlow;

            // Ideal-gas flow: 273.15·V/((273.15+T)·760000) times the rise rate minus the leak
            // rate. With V=10000, T=0, a 1000 mTorr rise in 1 minute and no leak, the factor is
            // about 0.01316 and the flow about 13.2.
            _mfcActualFlow = 273.15 * _chamberVolume / ((273.15 + _gasTemperature) * 760000) * ((_endPressure - _beginPressure) / _elapsedTime - _leakRate);

            Notify($"Calculate flow: calculate flow={_mfcActualFlow}, setpoint={flowSetpoint}, begin pressure(mtorr)={_beginPressure:f3}, end pressure(mtorr)={_endPressure:f3}," +
                   $"elapsed time(minute)={_elapsedTime:f3}");
            _MFCCalibrationDatas.Add(new MFCCalibrationData(flowSetpoint, _mfcActualFlow));
            // Percent deviation from the setpoint; 13.2 against 12 gives 10 %. A failure is only
            // logged, and the loop carries on to the next setpoint.
            double deviation = (Math.Abs(_mfcActualFlow) - Math.Abs(flowSetpoint)) / Math.Abs(flowSetpoint) * 100;
            bool deviationPass = Math.Abs(deviation) <= Math.Abs(_maxDeviation);
            if (!deviationPass)
            {
                LOG.Write(eEvent.ERR_PM, Module, new string[]
                        {
                        Name,
                        $"MFC{_mfcIndex + 1} verify failed, deviation{deviation} exceed max tolerance{_maxDeviation}"
                        });
            }

            if (PMGasVerificationRoutine.VerifyMode.TenPoint == _paramMode)
            {
                // Ten-point passes report Complete, with the final flag set once 10 setpoints are
                // recorded; one-point reports Success with the flag set. Elapsed time is passed in
                // seconds.
                _calibrationResult[flowSetpoint] = Tuple.Create((float)_mfcActualFlow, (float)_elapsedTime);
                _mfcDevice.SetVerificationResult((float)flowSetpoint, (float)_mfcActualFlow, _calibrationResult.Count == 10, _elapsedTime * 60, deviation, deviationPass, (int)VerificationResult.Complete);
            }
            else
            {
                if (PMGasVerificationRoutine.VerifyMode.OnePoint == _paramMode)
                {
                    _mfcDevice.SetVerificationResult((float)flowSetpoint, (float)_mfcActualFlow, true, _elapsedTime * 60, deviation, deviationPass, (int)VerificationResult.Success);
                }
            }
            return true;
        }

        private bool StopGasFlow()
        {
            Notify($"Stop gas {_mfcIndex} flow");
            // Zeroes the MFC, closes its line valve and PV26, and opens PV_MFC3_1. The step
            // succeeds only if the pump-down routine reports Running.
            if (!_chamber.FlowGas(_mfcIndex, 0))
                return false;

            OpenPVNVlv(_mfcIndex, false);
            _chamber.OpenValve(ValveType.PV26, false);
            _chamber.OpenValve(ValveType.PV_MFC3_1, true);
            return _pumpDownRoutine.Start(_basePressure) == RState.Running;
        }

        private bool IsPumpDownOK()
        {
            // End lets the loop move to the next pass or to kEnd; Failed or Timeout stops the run;
            // any other state keeps polling.
            RState rs = _pumpDownRoutine.Monitor();
            if (rs == RState.End)
            {
                return true;
            }
            if (rs == RState.Failed || rs == RState.Timeout)
            {
                Runner.Stop($"Pump down to {_basePressure} failed.");
                return true;
            }

            return false;
        }

        #endregion
    }
}
