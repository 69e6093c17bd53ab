/*
 * Pumps a process chamber down from its current pressure to a base pressure, using a valve and
 * pendulum-valve sequence that depends on the chamber type. Start runs first. It refuses unless
 * the lid and slit door checks pass and the dry pump is running with foreline pressure at or below
 * its limit. It then closes valves, loads the pressure thresholds, sets the starting valves or
 * picks an entry level, and starts the runner. Monitor builds the step chain for the chamber type
 * read in the constructor and returns the runner status. Start branches on the chamber's own
 * ChamberType, while Monitor branches on that configured type.
 */
using System;
using System.Runtime;
using System.Windows;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.RT.Device;
using Torrozo.Core.Common.DeviceData;
using MECF.Framework.Common.Routine;
using Venus_Core;
using Venus_RT.Devices;

namespace Venus_RT.Modules.PMs
{
    class PumpDownRoutine : PMRoutineBase, IRoutine
    {
        /// <summary>
        /// Step identifiers for the JetPM2/JetPM3 sequences, which begin by closing the pendulum
        /// valve instead of waiting.
        /// </summary>
        enum Kepler2200PumpStep
        {
            kPrepare,
            kCloseISOValve,
            kSoftPump,
            kFastPump,
            kHe2ExDelay,
            kPVHe2,
            kISOValve,
            kTurboN2Purge,
            kVATValve,
            kOpenTurboPumpPurgeGasFinal,
            kOpenTurboPump,
            kGasFinal,
            kFinalStep,
            kCloseValve,
            vFastPump,
            kEnd
        }

        /// <summary>
        /// Step identifiers shared by the Chamber4, JetPM1 and Chamber5 sequences.
        /// </summary>
        enum PumpStep
        {
            kDelay_2s,
            kCloseISOValve,
            kSoftPump,
            kFastPump,
            kHe2ExDelay,
            kPVHe2,
            kISOValve,
            kTurboN2Purge,
            kVATValve,
            kOpenTurboPumpPurgeGasFinal,
            kOpenTurboPump,
            kGasFinal,
            kFinalStep,
            kCloseValve,
            vFastPump,
            kEnd
        }

        /// <summary>
        /// Entry level chosen in Start from the chamber pressure. It is used only by the
        /// JetPM2/JetPM3 switch: 0 runs the full sequence, 1 skips soft pumping, and 2 or higher
        /// starts at the ISO valve.
        /// </summary>
        private int _pumpDownLevel = 0;
        private int _pump_delay = 5000;
        /// <summary>
        /// Crossover pressure: the soft-pump step closes PcV2 once chamber pressure drops below it.
        /// It is overwritten from configuration in Start.
        /// </summary>
        private int _roughPumpPressure = 75000;
        /// <summary>
        /// Threshold at which fast pumping ends. Start loads it from a different setting depending
        /// on the chamber type.
        /// </summary>
        private int _vHe2FlowPressure = 200;
        private int _forelinePressure = 200;

        private int _basePressure = 10;
        JetChamber jetChamber = JetChamber.Chamber4;

        public PumpDownRoutine(JetPMBase chamber) : base(chamber)
        {
            // The integer configuration value is cast straight to JetChamber, so it selects which
            // Monitor branch runs.
            jetChamber = (JetChamber)SC.GetValue<int>(chamber.Name + ".ChamberType");
            Name = "PumpDown";

        }

        public RState Start(params object[] objs)
        {
            // A failed lid or slit-door check returns Failed before Reset, so neither the runner
            // nor the valves are touched.
            if (CheckLid() == false || CheckSlitDoor() == false) return RState.Failed;
            Reset();
            _chamber.CloseValves();

            // Thresholds are reloaded on every Start. The valve delay setting is scaled by 1000,
            // so a setting of 3 becomes 3000. A first argument overrides the configured base
            // pressure.
            _roughPumpPressure = SC.GetValue<int>($"{_chamber.Module}.Pump.PumpCrossingPressure");
            _pump_delay = SC.GetValue<int>($"{_chamber.Module}.Pump.PumpValveDelay") * 1000;
            //start use recipe's base presuure parameters
            _basePressure = objs.Length >= 1 ? Convert.ToInt32(objs[0]) : SC.GetValue<int>($"{_chamber.Module}.Pump.PumpBasePressure");
            _forelinePressure = SC.GetValue<int>($"{_chamber.Module}.Pump.ForelinePressure");

            // Foreline pressure equal to the limit is accepted, and only a higher value blocks the
            // start.
            if (!_chamber.IsPumpRunning || _chamber.ForelinePressure > _forelinePressure)
            {
                LOG.Write(eEvent.ERR_MODULE_WARN, _chamber.Module, $"Cannot start pumpdown, drypump running:{_chamber.IsPumpRunning}, ForelinePressure:{_chamber.ForelinePressure}=>Target:{_forelinePressure}");
                return RState.Failed;
            }


            // On Chamber4/5, PdV1 closes, PdV2 opens and the pendulum valve closes before the
            // runner starts. These chambers take no pump-down level.
            if (_chamber.ChamberType == JetChamber.Chamber5 || _chamber.ChamberType == JetChamber.Chamber4)
            {
                _chamber.OpenValve(ValveType.PdV1, false);
                _chamber.OpenValve(ValveType.PdV2, true);
                _chamber.TurnPendulumValve(false);
                _vHe2FlowPressure = SC.GetValue<int>($"{_chamber.Module}.Pump.PumpVHe2FlowPressure");
            }
            else
            {
                // Picks the entry level by comparing pressure against three descending thresholds.
                // With settings of 75000, 200 and 10, a pressure of 80000 gives level 0, 5000
                // gives 1, 50 gives 2 and 5 gives 3. A pressure exactly equal to a threshold falls
                // to the next level down.
                _vHe2FlowPressure = SC.GetValue<int>($"{_chamber.Module}.Pump.PumpOpenISOPressure");
                if (_chamber.ChamberPressure > _roughPumpPressure)
                {
                    _pumpDownLevel = 0;
                }
                else if (_chamber.ChamberPressure > _vHe2FlowPressure)
                {
                    _pumpDownLevel = 1;
                }
                else if (_chamber.ChamberPressure > _basePressure)
                {
                    _pumpDownLevel = 2;
                }
                else
                {
                    _pumpDownLevel = 3;
                }
            }

            return Runner.Start(Module, Name);
        }

        public RState Monitor()
        {
            // Chamber4 sequence. Soft pumping runs on PcV2 until the crossover pressure is
            // reached. Fast pumping runs on PcV1 until the pressure is at or below the He2
            // threshold. After a 3 s pause, PcHe2Ex opens in place of PcV1, then the ISO valve,
            // pendulum valve, PdV1 and turbo N2 purge follow in turn. Once pressure is below base,
            // the service vacuum valve closes.
            if (jetChamber == JetChamber.Chamber4)
            {
                Runner.Delay((Enum)PumpStep.kDelay_2s, _delay_2s)
                           .Run((Enum)PumpStep.kCloseISOValve, HOFs.WrapAction(_chamber.OpenValve, ValveType.PdV2, false), _delay_2s)
                           .Run((Enum)PumpStep.kSoftPump, HOFs.WrapAction(_chamber.OpenValve, ValveType.PcV2, true), CheckToCrossPressure, 600000)
                           .Run((Enum)PumpStep.vFastPump, VenusFastPump, () => _chamber.ChamberPressure <= _vHe2FlowPressure, 600000)
                           .Delay((Enum)PumpStep.kHe2ExDelay, 3000)
                           .Run((Enum)PumpStep.kPVHe2, OpenHe2Valve, _delay_2s)
                           .Run((Enum)PumpStep.kISOValve, OpenISOValve, _delay_2s)
                           .Run((Enum)PumpStep.kVATValve, OpenVATValve, _delay_5s)
                           .Run((Enum)PumpStep.kOpenTurboPumpPurgeGasFinal, OpenTurboPumpPurgeGasFinalValve, _delay_3s)//4005的Turbo后有N2冲吹阀
                           .Run((Enum)PumpStep.kFinalStep, FinalStep, () => _chamber.ChamberPressure < _basePressure, 600000)
                           .Run((Enum)PumpStep.kCloseValve, CloseValve, NullFun, 600000)
                           .End((Enum)PumpStep.kEnd, NullFun, _delay_1s);
                
                //具体见Venus流程文档
            }
            else if (jetChamber == JetChamber.JetPM1)
            {
                // JetPM1 sequence. It follows the same soft and fast pumping as Chamber4 but has
                // no He2 step. It opens the ISO valve directly and then waits up to 10 s for the
                // pendulum position to pass 950.
                Runner.Delay((Enum)PumpStep.kDelay_2s, _delay_2s)
                           .Run((Enum)PumpStep.kCloseISOValve, HOFs.WrapAction(_chamber.OpenValve, ValveType.PdV2, false), _delay_2s)
                           .Run((Enum)PumpStep.kSoftPump, HOFs.WrapAction(_chamber.OpenValve, ValveType.PcV2, true), CheckToCrossPressure, 600000)
                           .Run((Enum)PumpStep.kFastPump, OpenFastPump, () => _chamber.ChamberPressure < _vHe2FlowPressure, 600000)
                           .Run((Enum)PumpStep.kISOValve, OpenKeplerISOValve, _delay_2s)
                           .Run((Enum)PumpStep.kVATValve, OpenVATValve, VATIsAllOpen, _delay_10s)
                           .Run((Enum)PumpStep.kOpenTurboPumpPurgeGasFinal, OpenTurboPumpPurgeGasFinalValve, _delay_3s)
                           .Run((Enum)PumpStep.kFinalStep, FinalStep, () => _chamber.ChamberPressure < _basePressure, 600000)
                           .End((Enum)PumpStep.kEnd, NullFun, _delay_1s); 

                //具体见Venus流程文档
            }
            else if (jetChamber == JetChamber.JetPM2 || jetChamber == JetChamber.JetPM3)
            {
                // Levels 0 and 1 first close the pendulum valve and wait for position 0. Level 1
                // then skips soft pumping because the pressure is already below crossover.
                switch (_pumpDownLevel)
                {
                    case 0:
                        Runner.Run((Enum)Kepler2200PumpStep.kPrepare, CloseVATValve, VATIsAllClose, 600000)
                                .Run((Enum)Kepler2200PumpStep.kCloseISOValve, HOFs.WrapAction(_chamber.OpenValve, ValveType.PdV2, false), _delay_2s)
                                .Run((Enum)Kepler2200PumpStep.kSoftPump, HOFs.WrapAction(_chamber.OpenValve, ValveType.PcV2, true), CheckToCrossPressure, 600000)
                                .Run((Enum)Kepler2200PumpStep.kFastPump, OpenFastPump, () => _chamber.ChamberPressure < _vHe2FlowPressure, 600000)
                                .Run((Enum)Kepler2200PumpStep.kISOValve, OpenKeplerISOValve, _delay_2s)
                                .Run((Enum)Kepler2200PumpStep.kVATValve, OpenVATValve, VATIsAllOpen, _delay_10s)
                                .Run((Enum)Kepler2200PumpStep.kOpenTurboPumpPurgeGasFinal, OpenTurboPumpPurgeGasFinalValve, _delay_1s)
                                .Run((Enum)Kepler2200PumpStep.kFinalStep, FinalStep, () => _chamber.ChamberPressure < _basePressure, 600000)
                                .End((Enum)Kepler2200PumpStep.kEnd, NullFun, _delay_50ms);
                        break;
                    case 1:
                        Runner.Run((Enum)Kepler2200PumpStep.kPrepare, CloseVATValve, VATIsAllClose, 600000)
                                .Run((Enum)Kepler2200PumpStep.kCloseISOValve, HOFs.WrapAction(_chamber.OpenValve, ValveType.PdV2, false), _delay_2s)
                                .Run((Enum)Kepler2200PumpStep.kFastPump, OpenFastPump, () => _chamber.ChamberPressure < _vHe2FlowPressure, 600000)
                                .Run((Enum)Kepler2200PumpStep.kISOValve, OpenKeplerISOValve, _delay_2s)
                                .Run((Enum)Kepler2200PumpStep.kVATValve, OpenVATValve, VATIsAllOpen, _delay_10s)
                                .Run((Enum)Kepler2200PumpStep.kOpenTurboPumpPurgeGasFinal, OpenTurboPumpPurgeGasFinalValve, _delay_1s)
                                .Run((Enum)Kepler2200PumpStep.kFinalStep, FinalStep, () => _chamber.ChamberPressure < _basePressure, 600000)
                                .End((Enum)Kepler2200PumpStep.kEnd, NullFun, _delay_50ms);
                        break;
                    case 2:
                        // At level 2 the pressure is already below the fast-pump threshold, so the
                        // sequence starts at the ISO valve with short 200 waits.
                        Runner.Run((Enum)Kepler2200PumpStep.kISOValve, OpenKeplerISOValve, 200)
                                .Run((Enum)Kepler2200PumpStep.kVATValve, OpenVATValve, VATIsAllOpen, _delay_10s)
                                .Run((Enum)Kepler2200PumpStep.kOpenTurboPumpPurgeGasFinal, OpenTurboPumpPurgeGasFinalValve, 200)
                                .Run((Enum)Kepler2200PumpStep.kFinalStep, FinalStep, () => _chamber.ChamberPressure < _basePressure, 600000)
                                .End((Enum)Kepler2200PumpStep.kEnd, NullFun, _delay_50ms);
                        break;
                    default:
                        // Level 3 and any other value run the same chain as level 2.
                        Runner.Run((Enum)Kepler2200PumpStep.kISOValve, OpenKeplerISOValve, 200)
                                .Run((Enum)Kepler2200PumpStep.kVATValve, OpenVATValve, VATIsAllOpen, _delay_10s)
                                .Run((Enum)Kepler2200PumpStep.kOpenTurboPumpPurgeGasFinal, OpenTurboPumpPurgeGasFinalValve, 200)
                                .Run((Enum)Kepler2200PumpStep.kFinalStep, FinalStep, () => _chamber.ChamberPressure < _basePressure, 600000)
                                .End((Enum)Kepler2200PumpStep.kEnd, NullFun, _delay_50ms);
                        break;
                }
            }
            else if (jetChamber == JetChamber.Chamber5)
            {
                // Chamber5 sequence. It fast pumps without a soft-pump stage, with PcV1 closed by
                // VenusFastPumpOver once below threshold. It then opens He2, the ISO valve, PdV1,
                // the pendulum valve, and the purge and gauge-back gas, in that order.
                Runner.Delay((Enum)PumpStep.kDelay_2s, _delay_2s)
                           .Run((Enum)PumpStep.kCloseISOValve, HOFs.WrapAction(_chamber.OpenValve, ValveType.PdV2, false), _delay_2s)
                           .Run((Enum)PumpStep.kFastPump, OpenDEFastPump, VenusFastPumpOver, 600000)
                           .Delay((Enum)PumpStep.kHe2ExDelay, 3000)
                           .Run((Enum)PumpStep.kPVHe2, OpenHe2w4Valve, _delay_2s)
                           .Run((Enum)PumpStep.kISOValve, OpenISOValve, _delay_2s)
                           .Run((Enum)PumpStep.kOpenTurboPump, OpenTurboValve, _delay_3s)
                           .Run((Enum)PumpStep.kVATValve, OpenVATValve, _delay_2s)
                           .Run((Enum)PumpStep.kOpenTurboPump, OpenGuageGasFinalValve, _delay_3s)
                           .Run((Enum)PumpStep.kFinalStep, FinalStep, () => _chamber.ChamberPressure < _basePressure, 600000)
                           .Run((Enum)PumpStep.kCloseValve, CloseValve, NullFun, 600000)
                           .End((Enum)PumpStep.kEnd, NullFun, _delay_1s);

                //具体见Venus流程文档
            }
            return Runner.Status;
        }

        /// <summary>
        /// Completion check for soft pumping. Closing PcV2 inside the check means the valve shuts
        /// on the same evaluation that reports the crossover reached.
        /// </summary>
        private bool CheckToCrossPressure()
        {
            if (_chamber.ChamberPressure < _roughPumpPressure)
            {
                _chamber.OpenValve(ValveType.PcV2, false);
                return true;
            }
            return false;
        }

        private bool CloseValve()
        {
            // Closing only the service vacuum valve leaves the pumping path open at the end of the
            // sequence.
            _chamber.OpenValve(ValveType.ServiceVacuumValve, false);
            return true;
        }

        //4005的Turbo后有N2冲吹阀，关闭之前开启，间隔3秒
        private bool OpenTurboPumpPurgeGasFinalValve()
        {
            // Opens PdV1 and turbo N2 purge together, without waiting for either valve.
            _chamber.OpenValve(ValveType.PdV1, true);
            _chamber.OpenValve(ValveType.GvTurboN2Purge, true);
            return true;
        }

        private bool OpenTurboValve()
        {
            _chamber.OpenValve(ValveType.PdV1, true);
            return true;
        }

        private bool OpenGuageGasFinalValve()
        {
            _chamber.OpenValve(ValveType.GvTurboN2Purge, true);
            _chamber.OpenValve(ValveType.N2GuageBack, true);
            return true;
        }

        /// <summary>
        /// PcV1 is closed here only when pressure drops below threshold, so the valve stays open
        /// while the step waits.
        /// </summary>
        private bool VenusFastPumpOver()
        {
            if (_chamber.ChamberPressure < _vHe2FlowPressure)
            {
                _chamber.OpenValve(ValveType.PcV1, false);
                return true;
            }
            return false;
        }

        /// <summary>
        /// PcV1 opens only if pressure is still above threshold. Because the step always returns
        /// true, its end is decided by the pressure condition in Monitor.
        /// </summary>
        private bool VenusFastPump()
        {
            _chamber.OpenValve(ValveType.PcV2, false);
            if (_chamber.ChamberPressure > _vHe2FlowPressure)
            {
                _chamber.OpenValve(ValveType.PcV1, true);
            }
            return true;
        }

        private bool OpenFastPump()
        {
            _chamber.OpenValve(ValveType.PcV2, false);
            _chamber.OpenValve(ValveType.PcV1, true);
            return true;
        }
      
        /// <summary>
        /// Closes PcHe2Ex instead of PcV2 before opening PcV1. Opening is skipped when pressure is
        /// already at or below threshold.
        /// </summary>
        private bool OpenDEFastPump()
        {
            _chamber.OpenValve(ValveType.PcHe2Ex, false);
            if (_chamber.ChamberPressure > _vHe2FlowPressure)
            {
                _chamber.OpenValve(ValveType.PcV1, true);
            }
            return true;
        }

        /// <summary>
        /// Swaps the fast-pump line for the He2 exhaust line, so PcV1 and PcHe2Ex are not left open
        /// together.
        /// </summary>
        private bool OpenHe2Valve()
        {
            _chamber.OpenValve(ValveType.PcV1, false);
            _chamber.OpenValve(ValveType.PcHe2Ex, true);
            return true;
        }

        private bool OpenHe2w4Valve()
        {
            _chamber.OpenValve(ValveType.PcV1, false);
            _chamber.OpenValve(ValveType.PcHe2Ex, true);
            return true;
        }

        /// <summary>
        /// Closes both roughing paths before opening PdV2, so the chamber is never exposed to both
        /// the roughing line and the ISO path at once.
        /// </summary>
        private bool OpenISOValve()
        {
            _chamber.OpenValve(ValveType.PcV1, false);
            _chamber.OpenValve(ValveType.PcHe2Ex, false);
            _chamber.OpenValve(ValveType.PdV2, true);
            return true;
        }

        private bool OpenKeplerISOValve()
        {
            _chamber.OpenValve(ValveType.PcV1, false);
            _chamber.OpenValve(ValveType.PdV2, true);
            return true;
        }

        /// <summary>
        /// Returns the device's own result, so a refused command leaves the step unfinished.
        /// </summary>
        private bool OpenVATValve()
        {
            return _chamber.TurnPendulumValve(true);
        }

        private bool VATIsAllOpen()
        {
            // The position must exceed 950; a reading of exactly 950 does not count as open.
            return _chamber.PendulumPosition > 950;
        }

        private bool CloseVATValve()
        {
            return _chamber.TurnPendulumValve(false);
        }

        private bool VATIsAllClose()
        {
            // Only an exact zero reading counts as closed.
            return _chamber.PendulumPosition == 0;
        }

        /// <summary>
        /// Always succeeds, so the step's completion depends only on the base-pressure condition
        /// and its 600000 timeout.
        /// </summary>
        private bool FinalStep()
        {
            return true;
        }

        public void Abort()
        {
            // Stopping the routine closes all valves rather than only the ones this routine
            // opened.
            CloseAllValves();
        }

    }
}
