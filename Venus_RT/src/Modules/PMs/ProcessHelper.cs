/*
 * Runs recipe units and recipe steps on one process chamber. Each recipe unit type has three
 * handlers: start writes setpoints to the chamber, check is polled while the step runs and returns
 * Running, Done or Error, and end clears or undoes what start set. Init registers these handlers
 * in static dictionaries keyed by the module name plus the unit's type name. LoadMethods attaches
 * them to a loaded unit, and LoadStepFuns attaches the step-level starter, checker and ender in
 * the same way. The units of a step share tolerance checkers, match-position sample lists and an
 * EPD stopwatch that links an endpoint step to a later over-etch step. Stable and Async steps
 * finish only when the gas, pressure and heater checkers all report stable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.RT.Tolerance;
using Venus_Core;
using Venus_RT.Devices;

namespace Venus_RT.Modules.PMs
{
    using State = RState;

    /// <summary>
    /// Each instance is bound to the chamber given to its constructor. Its handlers keep state
    /// between the start, check and end calls of a step, so the calls for one step must not
    /// interleave with those of another step on the same instance.
    /// </summary>
    class ProcessHelper
    {
        /// <summary>
        /// Device object that every handler writes setpoints to and reads feedback from. It is
        /// assigned once in the constructor.
        /// </summary>
        protected JetPMBase Chamber;
        /// <summary>
        /// Module name as a string. It is the prefix of every dictionary key built in Init and
        /// LoadMethods, and of several configuration keys such as
        /// "{Module}.Match.EnableC1C2StepOffset".
        /// </summary>
        private string Module;
        /// <summary>
        /// Recipe header read by the TCP, RF and bias checkers for their hold times. Those checkers
        /// dereference it, so it must be assigned before a step with such a unit is polled.
        /// </summary>
        public RecipeHead m_RecipeHead;

        // 匹配计数
        private int rfMatchC1C2Index;
        /// <summary>
        /// Counts the bias match samples taken in the current bias unit and also serves as the next
        /// whole second at which a sample is due. It is reset to 0 in both BiasUnit_Start and
        /// BiasUnit_End.
        /// </summary>
        private int biasRfMatchC1C2Index;
        /// <summary>
        /// Source match C1 and C2 readings, taken about once per second while a TCP or RF unit
        /// runs. Both unit types share these lists. At unit end the samples from the fifth one
        /// onward are averaged into the unit's AutoC1 and AutoC2.
        /// </summary>
        private List<float> rfMatchC1 = new List<float>();
        private List<float> rfMatchC2 = new List<float>();
        /// <summary>
        /// Bias match C1 and C2 readings, sampled about once per second by BiasUnit_Check and
        /// averaged into AutoBiasC1 and AutoBiasC2 by BiasUnit_End.
        /// </summary>
        private List<float> biasRfMatchC1 = new List<float>();
        private List<float> biasRfMatchC2 = new List<float>();

        // 变频点
        private bool biasRFSetPointFlag = true;

        /// <summary>
        /// 标志是否loop循环
        /// </summary>
        public bool isLoop = false;

        /// <summary>
        /// step数目
        /// </summary>
        public int loopsteps = 0;

        /// <summary>
        /// 当前step步数
        /// </summary>
        public int currentStepIndex = 0;

        /// <summary>
        /// Reflected-power alarm delay in seconds, read from configuration when a TCP or RF unit
        /// starts. TCPUnit_Check multiplies it by 1000 before comparing it with the step's elapsed
        /// time.
        /// </summary>
        private double _scRFPowerAlarmTime;
        /// <summary>
        /// Bias reflected-power alarm delay in seconds, read from configuration in BiasUnit_Start
        /// and scaled by 1000 in BiasUnit_Check.
        /// </summary>
        private double _scBiasRFPowerAlarmTime;

        /// <summary>
        /// One tolerance checker per monitored quantity. The RF checker is shared by TCPUnit and
        /// RFUnit, the gas checker by all four gas unit types, and the pressure checker by both
        /// pressure unit types. Two units of the same family in one step would therefore drive the
        /// same checker.
        /// </summary>
        private RecipeToleranceChecker _GasFlowToleranceChecker;
        private RecipeToleranceChecker _RFToleranceChecker;
        private RecipeToleranceChecker _BiasRFToleranceChecker;
        private RecipeToleranceChecker _PressureToleranceChecker;
        private RecipeToleranceChecker _HighTemperatureToleranceChecker;
        private RecipeToleranceChecker _MagnetToleranceChecker;

        /// <summary>
        /// Match offset gating, reread from configuration at every TCP or RF unit start. When
        /// enabled, the match is moved only if a current capacitor position differs from its target
        /// by more than the offset value.
        /// </summary>
        private bool _isEnableMatchC1C2Offset;
        private int _matchC1C2OffsetValue;
        private bool _isEnableBiasMatchC1C2Offset;
        private int _biasMatchC1C2OffsetValue;
        /// <summary>
        /// Counts consecutive bias check calls with reflected power above the limit once the alarm
        /// delay has passed. BiasUnit_Check returns Error when the count exceeds 20.
        /// </summary>
        private int _BiasReflectPowerOverCount;
        /// <summary>
        /// Set on the first over-limit bias check, so the warning is logged once per excursion.
        /// Cleared, together with the counter, when reflected power drops below the limit.
        /// </summary>
        private bool _BiasReflectPowerOverFlag;

        /// <summary>
        /// Set from configuration only for inductively coupled plasma chambers and left false for
        /// every other chamber type. While it is false the step handlers skip all EPD calls.
        /// </summary>
        private bool _isInstalledEPD;
        /// <summary>
        /// Created only when EPD is installed. It measures how long the last EPD-type step ran, and
        /// stepChecker uses that time to size an over-etch step.
        /// </summary>
        private Stopwatch _lastEPDStepTimeStopwatch;
        private Stopwatch _StableStopWach = new Stopwatch();
        /// <summary>
        /// Duration target in milliseconds for an OverEtch or EPDOvertime step. stepChecker
        /// computes it on each poll from the last EPD step's duration and the step's over-etch
        /// percent.
        /// </summary>
        public long? lastEPDStepTime;

        /// 当前步骤的计时器
        /// Time unit: seconds
        public int EAP_StepTime = 0;

        /// <summary>
        /// Init runs first and registers delegates that capture this instance. The checkers are
        /// created afterwards, which works because the delegates only reach the checkers when they
        /// are invoked later. The EPD stopwatch exists only if the EPD configuration flag was read
        /// as true.
        /// </summary>
        public ProcessHelper(JetPMBase pm)
        {
            Chamber = pm;
            Module = pm.Module.ToString();
            Init();
            _GasFlowToleranceChecker = new RecipeToleranceChecker(Module);
            _RFToleranceChecker = new RecipeToleranceChecker(Module);
            _BiasRFToleranceChecker = new RecipeToleranceChecker(Module);
            _PressureToleranceChecker = new RecipeToleranceChecker(Module);
            _HighTemperatureToleranceChecker = new RecipeToleranceChecker(Module);
            _MagnetToleranceChecker = new RecipeToleranceChecker(Module);

            // The EPD enable key is consulted only for this chamber type, so other chambers never
            // run EPD step logic even if their configuration sets the key.
            if (Chamber.ChamberType == JetChamber.InductivelyCoupledPlasma)
            {
                _isInstalledEPD = SC.GetValue<bool>($"{Module}.EPD.IsEnabled");
            }
            if (_isInstalledEPD)
            {
                _lastEPDStepTimeStopwatch = new Stopwatch();
            }
            _StableStopWach.Reset();
        }

        /// <summary>
        /// Registers start, check and end delegates for 16 unit types under the key Module + "." +
        /// type name, the same form LoadMethods builds from unit.GetType().Name. The dictionaries
        /// are static and filled through the indexer, so building a second helper for the same
        /// module name replaces the earlier helper's delegates, while helpers for other modules
        /// keep their own entries.
        /// </summary>
        private void Init()
        {
            startHelper[Module + ".PressureByPressureModeUnit"] = (unit, step) => PressureByPressureModeUnit_Start(unit, step);
            checkerHelper[Module + ".PressureByPressureModeUnit"] = (unit, step) => PressureByPressureModeUnit_Check(unit, step);
            endHelper[Module + ".PressureByPressureModeUnit"] = (unit, step) => PressureByPressureModeUnit_End(unit, step);

            startHelper[Module + ".Kepler2200PressureByPressureModeUnit"] = (unit, step) => Kepler2200PressureByPressureModeUnit_Start(unit, step);
            checkerHelper[Module + ".Kepler2200PressureByPressureModeUnit"] = (unit, step) => Kepler2200PressureByPressureModeUnit_Check(unit, step);
            endHelper[Module + ".Kepler2200PressureByPressureModeUnit"] = (unit, step) => Kepler2200PressureByPressureModeUnit_End(unit, step);

            startHelper[Module + ".TCPUnit"] = (unit, step) => TCPUnit_Start(unit, step);
            checkerHelper[Module + ".TCPUnit"] = (unit, step) => TCPUnit_Check(unit, step);
            endHelper[Module + ".TCPUnit"] = (unit, step) => TCPUnit_End(unit, step);

            startHelper[Module + ".RFUnit"] = (unit, step) => RFUnit_Start(unit, step);
            checkerHelper[Module + ".RFUnit"] = (unit, step) => RFUnit_Check(unit, step);
            endHelper[Module + ".RFUnit"] = (unit, step) => RFUnit_End(unit, step);

            startHelper[Module + ".BiasUnit"] = (unit, step) => BiasUnit_Start(unit, step);
            checkerHelper[Module + ".BiasUnit"] = (unit, step) => BiasUnit_Check(unit, step);
            endHelper[Module + ".BiasUnit"] = (unit, step) => BiasUnit_End(unit, step);

            startHelper[Module + ".GasControlUnit"] = (unit, step) => GasControlUnit_Start(unit, step);
            checkerHelper[Module + ".GasControlUnit"] = (unit, step) => GasControlUnit_Check(unit, step);
            endHelper[Module + ".GasControlUnit"] = (unit, step) => GasControlUnit_End(unit, step);

            startHelper[Module + ".VenusSEGasControlUnit"] = (unit, step) => VenusSEGasControlUnit_Start(unit, step);
            checkerHelper[Module + ".VenusSEGasControlUnit"] = (unit, step) => VenusSEGasControlUnit_Check(unit, step);
            endHelper[Module + ".VenusSEGasControlUnit"] = (unit, step) => VenusSEGasControlUnit_End(unit, step);

            startHelper[Module + ".VenusDEGasControlUnit"] = (unit, step) => VenusDEGasControlUnit_Start(unit, step);
            checkerHelper[Module + ".VenusDEGasControlUnit"] = (unit, step) => VenusDEGasControlUnit_Check(unit, step);
            endHelper[Module + ".VenusDEGasControlUnit"] = (unit, step) => VenusDEGasControlUnit_End(unit, step);

            startHelper[Module + ".ESCHVUnit"] = (unit, step) => ESCHVUnit_Start(unit, step);
            checkerHelper[Module + ".ESCHVUnit"] = (unit, step) => ESCHVUnit_Check(unit, step);
            endHelper[Module + ".ESCHVUnit"] = (unit, step) => ESCHVUnit_End(unit, step);

            startHelper[Module + ".ESCHV8InchUnit"] = (unit, step) => ESCHV8InchUnit_Start(unit, step);
            checkerHelper[Module + ".ESCHV8InchUnit"] = (unit, step) => ESCHV8InchUnit_Check(unit, step);
            endHelper[Module + ".ESCHV8InchUnit"] = (unit, step) => ESCHV8InchUnit_End(unit, step);

            startHelper[Module + ".ProcessKitUnit"] = (unit, step) => ProcessKitUnit_Start(unit, step);
            checkerHelper[Module + ".ProcessKitUnit"] = (unit, step) => ProcessKitUnit_Check(unit, step);
            endHelper[Module + ".ProcessKitUnit"] = (unit, step) => ProcessKitUnit_End(unit, step);

            startHelper[Module + ".HeliumPumpUnit"] = (unit, step) => HeliumPumpUnit_Start(unit, step);
            checkerHelper[Module + ".HeliumPumpUnit"] = (unit, step) => HeliumPumpUnit_Check(unit, step);
            endHelper[Module + ".HeliumPumpUnit"] = (unit, step) => HeliumPumpUnit_End(unit, step);

            startHelper[Module + ".Kepler2200GasControlUnit"] = (unit, step) => Kepler2200GasControlUnit_Start(unit, step);
            checkerHelper[Module + ".Kepler2200GasControlUnit"] = (unit, step) => Kepler2200GasControlUnit_Check(unit, step);
            endHelper[Module + ".Kepler2200GasControlUnit"] = (unit, step) => Kepler2200GasControlUnit_End(unit, step);

            startHelper[Module + ".HeaterUnit"] = (unit, step) => HeaterUnit_Start(unit, step);
            checkerHelper[Module + ".HeaterUnit"] = (unit, step) => HeaterUnit_Check(unit, step);
            endHelper[Module + ".HeaterUnit"] = (unit, step) => HeaterUnit_End(unit, step);

            startHelper[Module + ".RFBoxUnit"] = (unit, step) => RFBoxUnit_Start(unit, step);
            checkerHelper[Module + ".RFBoxUnit"] = (unit, step) => RFBoxUnit_Check(unit, step);
            endHelper[Module + ".RFBoxUnit"] = (unit, step) => RFBoxUnit_End(unit, step);

            startHelper[Module + ".MagnetUnit"] = (unit, step) => MagnetUnit_Start(unit, step);
            checkerHelper[Module + ".MagnetUnit"] = (unit, step) => MagnetUnit_Check(unit, step);
            endHelper[Module + ".MagnetUnit"] = (unit, step) => MagnetUnit_End(unit, step);
        }

        /// <summary>
        /// Sets up tolerance monitoring against the start value, then writes that value either as a
        /// chamber pressure setpoint or as a pendulum valve position, depending on
        /// PressureUnitMode.
        /// </summary>
        State PressureByPressureModeUnit_Start(ProcessUnitBase unit, RecipeStep step)
        {
            PressureByPressureModeUnit pressureUnit = unit as PressureByPressureModeUnit;

            List<Torrozo.Core.RT.Tolerance.ToleranceObject> tolerances = new List<Torrozo.Core.RT.Tolerance.ToleranceObject>();
            // IsStable is reset to true before the optional Start. A pressure unit without
            // tolerance then cannot leave a stale false behind that would hold a Stable or Async
            // step in stepChecker.
            _PressureToleranceChecker.IsStable = true;//限容初始值，必须添加
            if (pressureUnit.ToleranceMode != ToleranceMode.Null)
            {
                tolerances.Add(new Torrozo.Core.RT.Tolerance.ToleranceObject("Pressure", pressureUnit.StartValue, pressureUnit.StartValueWarningRange,
                                pressureUnit.StartValueAlarmRange, pressureUnit.ToleranceDelayTime, pressureUnit.ToleranceMode, 1));
                // The second argument is true only for Async and Stable steps, the step types
                // whose completion stepChecker ties to IsStable.
                _PressureToleranceChecker.Start(tolerances, step.Type == StepType.Async || step.Type == StepType.Stable);
            }

            // Returns Running only when the chosen write succeeds. A failed write, or a mode that
            // is neither of these two, returns Error.
            if (pressureUnit.PressureUnitMode == PressureUnitMode.ChamberPressure)
            {
                if (Chamber.SetPVPressure(pressureUnit.StartValue))
                {
                    return State.Running;
                }
            }
            else if (pressureUnit.PressureUnitMode == PressureUnitMode.PendulumPosition)
            {
                if (Chamber.SetPVPostion(pressureUnit.StartValue))
                {
                    return State.Running;
                }
            }
            return State.Error;
        }

        /// <summary>
        /// With ramping enabled, every poll rewrites an interpolated setpoint and returns from the
        /// ramp branch, so tolerance monitoring is not reached for either pressure mode. Without
        /// ramping, the reading that matches the mode is handed to the pressure checker.
        /// </summary>
        State PressureByPressureModeUnit_Check(ProcessUnitBase unit, RecipeStep step)
        {
            PressureByPressureModeUnit pressureUnit = unit as PressureByPressureModeUnit;
            if (pressureUnit.EnableRamp)
            {
                if (pressureUnit.PressureUnitMode == PressureUnitMode.ChamberPressure)
                {
                    // Setpoint is StartValue plus the integer-truncated share of the span given by
                    // the step's ramp factor. For example, start 20, target 40 and ramp factor
                    // 0.25 give 20 + (int)(20 × 0.25) = 25.
                    if (Chamber.SetPVPressure(pressureUnit.StartValue + (int)((pressureUnit.TargetValue- pressureUnit.StartValue) * step.RampFactor())))
                    {
                        return State.Running;
                    }
                    return State.Error;
                }
                else if (pressureUnit.PressureUnitMode == PressureUnitMode.PendulumPosition)
                {
                    if (Chamber.SetPVPostion(pressureUnit.StartValue + (int)((pressureUnit.TargetValue - pressureUnit.StartValue) * step.RampFactor())))
                    {
                        return State.Running;
                    }
                    return State.Error;
                }
            }

            // Chamber-pressure mode is judged on PendulumPressure and position mode on
            // PendulumPosition. With tolerance off, the unit never fails the step here.
            if (pressureUnit.PressureUnitMode == PressureUnitMode.ChamberPressure && pressureUnit.ToleranceMode != ToleranceMode.Null)
            {
                return _PressureToleranceChecker.Monitor(Chamber.PendulumPressure);
            }
            else if (pressureUnit.PressureUnitMode == PressureUnitMode.PendulumPosition && pressureUnit.ToleranceMode != ToleranceMode.Null)
            {
                return _PressureToleranceChecker.Monitor(Chamber.PendulumPosition);
            }
            return State.Running;
        }

        /// <summary>
        /// Ends the pressure checker only if this unit started it, which matches the ToleranceMode
        /// test in the start handler.
        /// </summary>
        void PressureByPressureModeUnit_End(ProcessUnitBase unit, RecipeStep step)
        {
            if ((unit as PressureByPressureModeUnit).ToleranceMode != ToleranceMode.Null)
            {
                _PressureToleranceChecker.End();
            }
        }

        /// <summary>
        /// Source RF (TCP) start: reads offset gating, arms RF forward-power tolerance, positions
        /// the match, sets the generator and match mode, and resets the per-unit match sampling.
        /// </summary>
        State TCPUnit_Start(ProcessUnitBase unit, RecipeStep step)
        {
            _isEnableMatchC1C2Offset = SC.GetValue<bool>($"{Module}.Match.EnableC1C2StepOffset");
            _matchC1C2OffsetValue = SC.GetValue<int>($"{Module}.Match.C1C2StepOffsetValue");
            TCPUnit tcpUnit = unit as TCPUnit;

            List<Torrozo.Core.RT.Tolerance.ToleranceObject> tolerances = new List<Torrozo.Core.RT.Tolerance.ToleranceObject>();
            if (tcpUnit.ToleranceMode != ToleranceMode.Null)
            {
                tolerances.Add(new Torrozo.Core.RT.Tolerance.ToleranceObject("RF", tcpUnit.RFPower, tcpUnit.RFPowerWarningRange, tcpUnit.RFPowerAlarmRange, tcpUnit.ToleranceDelayTime, tcpUnit.ToleranceMode, 1));
                _RFToleranceChecker.Start(tolerances, step.Type == StepType.Async || step.Type == StepType.Stable);
            }

            // A recipe C1 or C2 of 0 or less falls back to the value learned by TCPUnit_End in an
            // earlier run of this unit object.
            float c1 = tcpUnit.C1 > 0 ? tcpUnit.C1 : tcpUnit.AutoC1;
            float c2 = tcpUnit.C2 > 0 ? tcpUnit.C2 : tcpUnit.AutoC2;
            // The match is written when gating is off or either capacitor is outside the offset.
            // For example, with offset 5 and current C1 100, a target of 103 skips the write and a
            // target of 106 triggers it. A failed write aborts the unit with Error.
            if (!_isEnableMatchC1C2Offset
                || Math.Abs(Chamber.RFMatchC1 - c1) > _matchC1C2OffsetValue
                || Math.Abs(Chamber.RFMatchC2 - c2) > _matchC1C2OffsetValue)
            {
                if (!Chamber.SetMatchPosition(c1, c2))
                {
                    LOG.Write(eEvent.ERR_PROCESS, Chamber.Module, $"Step:{step.StepNo} failed duo to Source RF Match Write C1 C2 failed ");
                    return State.Error;
                }
            }

            // Powers above 5 are applied and the generator is switched on. Any value of 5 or less
            // sets power 0 and switches it off.
            if (tcpUnit.RFPower > 5)
            {
                Chamber.GeneratorSetpower(tcpUnit.RFPower);
                Chamber.GeneratorPowerOn(true);
            }
            else
            {
                Chamber.GeneratorSetpower(0);
                Chamber.GeneratorPowerOn(false);
            }
            // Only ControlMode and StorageMode are written. Any other value leaves the match's
            // current work mode unchanged.
            if (tcpUnit.MatchWorkMode == MatchWorkMode.ControlMode)
            {
                Chamber.SetMatchWorkMode(MatchWorkMode.ControlMode);
            }
            else if (tcpUnit.MatchWorkMode == MatchWorkMode.StorageMode)
            {
                Chamber.SetMatchWorkMode(MatchWorkMode.StorageMode);
            }

            // Clears the samples and the index so that TCPUnit_End averages only readings taken
            // during this unit.
            _scRFPowerAlarmTime = SC.GetValue<double>($"{Chamber.Name}.Rf.ReflectPowerAlarmTime");
            rfMatchC1.Clear();
            rfMatchC2.Clear();
            rfMatchC1C2Index = 0;
            return State.Running;
        }

        /// <summary>
        /// Polled while a TCP unit runs. Errors on sustained reflected power and on hold-time
        /// overrun, samples match positions once a second, and returns the RF tolerance verdict.
        /// </summary>
        State TCPUnit_Check(ProcessUnitBase unit, RecipeStep step)
        {
            TCPUnit tcpUnit = unit as TCPUnit;
            // A MaxReflectedPower of 0 or less turns this limit off.
            if (tcpUnit.MaxReflectedPower > 0 && Chamber.ReflectPower > tcpUnit.MaxReflectedPower)
            {
                // The delay is measured from the step start, not from when reflected power first
                // went over the limit. Once the step has run longer than the alarm time, a single
                // over-limit reading fails it.
                if (step.ElapsedTime() > _scRFPowerAlarmTime * 1000)
                {
                    LOG.Write(eEvent.ERR_PROCESS, Chamber.Module, $"Step:{step.StepNo} failed, RF Reflect Power:{Chamber.ReflectPower} exceeds the Max Limit:{tcpUnit.MaxReflectedPower}");
                    return State.Error;
                }
            }
            // This comparison does not depend on power or ramp state: once the step passes
            // RFHoldTime seconds, the generator is zeroed and switched off and the step fails.
            if (step.ElapsedTime() > m_RecipeHead.RFHoldTime * 1000)
            {
                Chamber.GeneratorSetpower(0);
                Chamber.GeneratorPowerOn(false);
                return State.Error;
            }
            // Takes one sample when elapsed time passes the next whole second. For example, the
            // first poll after 0 ms records sample 0 and the index becomes 1, and the next sample
            // waits for elapsed time above 1000 ms. If polling is slower than one second, only one
            // sample is taken per poll.
            if (step.ElapsedTime() > rfMatchC1C2Index * 1000)
            {
                rfMatchC1.Add(Chamber.RFMatchC1);
                rfMatchC2.Add(Chamber.RFMatchC2);
                rfMatchC1C2Index++;
            }

            // Only forward power is monitored, against the RFPower setpoint armed in
            // TCPUnit_Start.
            if (tcpUnit.ToleranceMode != ToleranceMode.Null)
            {
                return _RFToleranceChecker.Monitor(Chamber.ForwardPower);
            }
            return State.Running;
        }

        /// <summary>
        /// Learns match positions for later runs. With six or more samples, the first four are
        /// skipped and the rest are averaged and truncated to int. For example, samples 4 to 6 of
        /// 100, 102 and 105 give 307 / 3 = 102.33, which stores AutoC1 = 102. With fewer samples
        /// the stored values are kept.
        /// </summary>
        void TCPUnit_End(ProcessUnitBase unit, RecipeStep step)
        {
            TCPUnit tcpUnit = unit as TCPUnit;
            if (rfMatchC1.Count >= 6)
            {
                float totalC1 = 0;
                for (int i = 4; i < rfMatchC1.Count; i++)
                {
                    totalC1 += rfMatchC1[i];
                }
                float avgC1 = totalC1 / (rfMatchC1.Count - 4);
                tcpUnit.AutoC1 = (int)avgC1;
            }

            if (rfMatchC2.Count >= 6)
            {
                float totalC2 = 0;
                for (int i = 4; i < rfMatchC2.Count; i++)
                {
                    totalC2 += rfMatchC2[i];
                }
                float avgC2 = totalC2 / (rfMatchC2.Count - 4);
                tcpUnit.AutoC2 = (int)avgC2;
            }

            // The lists are cleared but rfMatchC1C2Index is not; the next TCP or RF start resets
            // it.
            rfMatchC1.Clear();
            rfMatchC2.Clear();

            if (tcpUnit.ToleranceMode != ToleranceMode.Null)
            {
                _RFToleranceChecker.End();
            }
        }

        /// <summary>
        /// Bias RF start: reads bias offset gating, resets the reflected-power counters, positions
        /// the bias match, sets generator power and pulsing, arms bias forward-power tolerance, and
        /// resets the sampling state that BiasUnit_Check uses.
        /// </summary>
        State BiasUnit_Start(ProcessUnitBase unit, RecipeStep step)
        {
            _isEnableBiasMatchC1C2Offset = SC.GetValue<bool>($"{Module}.BiasMatch.EnableC1C2StepOffset");
            _biasMatchC1C2OffsetValue = SC.GetValue<int>($"{Module}.BiasMatch.C1C2StepOffsetValue");
            BiasUnit biasUnit = unit as BiasUnit;
            _BiasReflectPowerOverCount = 0;
            _BiasReflectPowerOverFlag = false;

            // As with the source match, a recipe value of 0 or less falls back to the Auto value
            // learned at the end of an earlier run, and gating skips the write when both
            // capacitors are within the offset.
            float A1 = biasUnit.BiasC1 > 0 ? biasUnit.BiasC1 : biasUnit.AutoBiasC1;
            float A2 = biasUnit.BiasC2 > 0 ? biasUnit.BiasC2 : biasUnit.AutoBiasC2;
            if (!_isEnableBiasMatchC1C2Offset
                || Math.Abs(Chamber.BiasRFMatchC1 - A1) > _biasMatchC1C2OffsetValue
                || Math.Abs(Chamber.BiasRFMatchC2 - A2) > _biasMatchC1C2OffsetValue)
            {
                Chamber.SetBiasMatchPosition(A1, A2);
            }
            // Powers of 5 or less switch the generator off with setpoint 0. Above 5 it is switched
            // on, and the setpoint is written here only without ramping; with ramping,
            // BiasUnit_Check writes a single interpolated setpoint on its first poll.
            if (biasUnit.BiasRFPower > 5)
            {
                Chamber.GeneratorBiasPowerOn(true);
                if (!biasUnit.EnableRamp)
                {
                    Chamber.GeneratorBiasSetpower(biasUnit.BiasRFPower);
                }
            }
            else
            {
                Chamber.GeneratorBiasPowerOn(false);
                Chamber.GeneratorBiasSetpower(0);
            }
            if (biasUnit.BiasMatchWorkMode == MatchWorkMode.ControlMode)
            {
                Chamber.SetBiasMatchWorkMode(MatchWorkMode.ControlMode);
            }
            else if (biasUnit.BiasMatchWorkMode == MatchWorkMode.StorageMode)
            {
                Chamber.SetBiasMatchWorkMode(MatchWorkMode.StorageMode);
            }
            // Pulsing mode also writes the pulse rate and duty cycle. Any other generator mode
            // only turns pulsing off.
            if (biasUnit.BiasGeneratorMode == GeneratorMode.Pulsing)
            {
                Chamber.SetBiasPulseMode(true);
                Chamber.SetBiasPulseRateFreq(biasUnit.PulseRateFreq);
                Chamber.SetDiasPulseDutyCycle(biasUnit.PulseDutyCycle);
            }
            else
            {
                Chamber.SetBiasPulseMode(false);
            }

            List<Torrozo.Core.RT.Tolerance.ToleranceObject> tolerances = new List<Torrozo.Core.RT.Tolerance.ToleranceObject>();
            if (biasUnit.ToleranceMode != ToleranceMode.Null)
            {
                tolerances.Add(new Torrozo.Core.RT.Tolerance.ToleranceObject("BiasRF", biasUnit.BiasRFPower, biasUnit.RFPowerWarningRange, biasUnit.RFPowerAlarmRange, biasUnit.ToleranceDelayTime, biasUnit.ToleranceMode, 1));
                _BiasRFToleranceChecker.Start(tolerances, step.Type == StepType.Async || step.Type == StepType.Stable);
            }

            // Resetting the sample lists, the index and biasRFSetPointFlag gives this unit a fresh
            // sample window and lets the ramp setpoint be written once more.
            _scBiasRFPowerAlarmTime = SC.GetValue<double>($"{Chamber.Name}.BiasRf.ReflectPowerAlarmTime");
            biasRfMatchC1.Clear();
            biasRfMatchC2.Clear();
            biasRfMatchC1C2Index = 0;
            biasRFSetPointFlag = true;
            return State.Running;
        }

        /// <summary>
        /// Polled while a bias unit runs. Tracks sustained reflected power, enforces the optional
        /// bias hold time, samples match positions, writes the one-time ramp setpoint, and returns
        /// the bias tolerance verdict.
        /// </summary>
        State BiasUnit_Check(ProcessUnitBase unit, RecipeStep step)
        {
            BiasUnit biasUnit = unit as BiasUnit;
            // After the alarm delay from step start, each over-limit poll raises the counter. The
            // first one logs a warning, and the 21st consecutive one fails the step. A limit of 0
            // or less turns the check off.
            if (biasUnit.BiasMaxReflectedPower > 0 && Chamber.BiasReflectPower > biasUnit.BiasMaxReflectedPower)
            {
                if (step.ElapsedTime() > _scBiasRFPowerAlarmTime * 1000)
                {
                    if (!_BiasReflectPowerOverFlag)
                    {
                        _BiasReflectPowerOverFlag = true;
                        LOG.Write(eEvent.WARN_PROCESS, Chamber.Module, $"Step:{step.StepNo} warning! Bias Reflect Power:{Chamber.BiasReflectPower} exceeds the Max Limit:{biasUnit.BiasMaxReflectedPower} in {_scBiasRFPowerAlarmTime}s");
                    }
                    _BiasReflectPowerOverCount++;
                    if (_BiasReflectPowerOverCount > 20)
                    {
                        LOG.Write(eEvent.ERR_PROCESS, Chamber.Module, $"Step:{step.StepNo} failed, Bias Reflect Power:{Chamber.BiasReflectPower} exceeds the Max Limit:{biasUnit.BiasMaxReflectedPower} in {_scBiasRFPowerAlarmTime}s");
                        return State.Error;
                    }
                }
            }
            // Recovery requires power strictly below the limit. A reading exactly equal to the
            // limit neither counts nor resets.
            if (_BiasReflectPowerOverFlag && biasUnit.BiasMaxReflectedPower > 0 && Chamber.BiasReflectPower < biasUnit.BiasMaxReflectedPower)
            {
                _BiasReflectPowerOverFlag = false;
                _BiasReflectPowerOverCount = 0;
            }

            // BiasRFHoldTime is nullable; when it is absent there is no bias hold-time limit. When
            // it is set, passing it zeroes the bias generator, switches it off and fails the step.
            if(m_RecipeHead.BiasRFHoldTime != null)
            {
                if (step.ElapsedTime() > m_RecipeHead.BiasRFHoldTime * 1000)
                {
                    Chamber.GeneratorBiasSetpower(0);
                    Chamber.GeneratorBiasPowerOn(false);
                    return State.Error;
                }
            }

            // Same once-per-second sampling scheme as the source match, feeding BiasUnit_End.
            if (step.ElapsedTime() > biasRfMatchC1C2Index * 1000)
            {
                biasRfMatchC1.Add(Chamber.BiasRFMatchC1);
                biasRfMatchC2.Add(Chamber.BiasRFMatchC2);
                biasRfMatchC1C2Index++;
            }

            // The flag makes this write happen once per unit. The value is interpolated by the
            // step's position in the loop, not by elapsed time.
            if (biasUnit.EnableRamp && biasUnit.TargetMode == TargetMode.TargetPower && biasRFSetPointFlag)
            {
                biasRFSetPointFlag = false;
                // Computes start + (target − start) / ((loopsteps − 1) / currentStepIndex). For
                // example, loopsteps 5, currentStepIndex 2, power 100 and target 300 give 100 +
                // 200 / 2 = 200. With currentStepIndex 0 and loopsteps above 1 the float divisor
                // is infinite, so the start power is written.
                Chamber.GeneratorBiasSetpower(biasUnit.BiasRFPower + ((biasUnit.TargetBiasRFPower - biasUnit.BiasRFPower) / ((float)(loopsteps - 1) / currentStepIndex)));
            }
            if (biasUnit.ToleranceMode != ToleranceMode.Null)
            {
                return _BiasRFToleranceChecker.Monitor(Chamber.BiasForwardPower);
            }
            return State.Running;
        }

        /// <summary>
        /// Averages the bias samples from the fifth one onward into AutoBiasC1 and AutoBiasC2 when
        /// at least six were taken, using the same truncation as TCPUnit_End, and then resets the
        /// sampling state and the ramp flag.
        /// </summary>
        void BiasUnit_End(ProcessUnitBase unit, RecipeStep step)
        {
            BiasUnit biasUnit = unit as BiasUnit;
            if (biasRfMatchC1.Count >= 6)
            {
                float totalC1 = 0;
                for (int i = 4; i < biasRfMatchC1.Count; i++)
                {
                    totalC1 += biasRfMatchC1[i];
                }
                float avgC1 = totalC1 / (biasRfMatchC1.Count - 4);
                biasUnit.AutoBiasC1 = (int)avgC1;
            }

            if (biasRfMatchC2.Count >= 6)
            {
                float totalC2 = 0;
                for (int i = 4; i < biasRfMatchC2.Count; i++)
                {
                    totalC2 += biasRfMatchC2[i];
                }
                float avgC2 = totalC2 / (biasRfMatchC2.Count - 4);
                biasUnit.AutoBiasC2 = (int)avgC2;
            }

            biasRfMatchC1.Clear();
            biasRfMatchC2.Clear();
            biasRfMatchC1C2Index = 0;
            biasRFSetPointFlag = true;

            if (biasUnit.ToleranceMode != ToleranceMode.Null)
            {
                _BiasRFToleranceChecker.End();
            }
        }

        /// <summary>
        /// Opens the process gas valve and writes eight MFC setpoints. Any flow below 1 is written
        /// as 0. Tolerance for all eight channels is then armed against the recipe start flows.
        /// </summary>
        State GasControlUnit_Start(ProcessUnitBase unit, RecipeStep step)
        {
            Chamber.OpenValve(ValveType.ProcessGas, true);
            GasControlUnit gasUnit = unit as GasControlUnit;
            if (gasUnit.Gas1 >= 1)
            {
                Chamber.FlowGas(0, gasUnit.Gas1);
            }
            else
            {
                Chamber.FlowGas(0, 0);
            }
            if (gasUnit.Gas2 >= 1)
            {
                Chamber.FlowGas(1, gasUnit.Gas2);
            }
            else
            {
                Chamber.FlowGas(1, 0);
            }
            if (gasUnit.Gas3 >= 1)
            {
                Chamber.FlowGas(2, gasUnit.Gas3);
            }
            else
            {
                Chamber.FlowGas(2, 0);
            }
            if (gasUnit.Gas4 >= 1)
            {
                Chamber.FlowGas(3, gasUnit.Gas4);
            }
            else
            {
                Chamber.FlowGas(3, 0);
            }
            if (gasUnit.Gas5 >= 1)
            {
                Chamber.FlowGas(4, gasUnit.Gas5);
            }
            else
            {
                Chamber.FlowGas(4, 0);
            }
            if (gasUnit.Gas6 >= 1)
            {
                Chamber.FlowGas(5, gasUnit.Gas6);
            }
            else
            {
                Chamber.FlowGas(5, 0);
            }
            if (gasUnit.Gas7 >= 1)
            {
                Chamber.FlowGas(6, gasUnit.Gas7);
            }
            else
            {
                Chamber.FlowGas(6, 0);
            }
            if (gasUnit.Gas8 >= 1)
            {
                Chamber.FlowGas(7, gasUnit.Gas8);
            }
            else
            {
                Chamber.FlowGas(7, 0);
            }

            // Reset so that a gas unit without tolerance does not hold a Stable or Async step on a
            // stale false from an earlier unit.
            _GasFlowToleranceChecker.IsStable = true;//限容初始值，必须添加
            // All eight channels share the unit's delay time and mode. Each channel has its own
            // warning and alarm ranges, and the setpoint is the start flow.
            if (gasUnit.ToleranceMode != ToleranceMode.Null)
            {
                List<Torrozo.Core.RT.Tolerance.ToleranceObject> tolerances = new List<Torrozo.Core.RT.Tolerance.ToleranceObject>();
                tolerances.Add(new Torrozo.Core.RT.Tolerance.ToleranceObject("Gas1", gasUnit.Gas1, gasUnit.Gas1WarningRange, gasUnit.Gas1AlarmRange, gasUnit.ToleranceDelayTime, gasUnit.ToleranceMode, 1));
                tolerances.Add(new Torrozo.Core.RT.Tolerance.ToleranceObject("Gas2", gasUnit.Gas2, gasUnit.Gas2WarningRange, gasUnit.Gas2AlarmRange, gasUnit.ToleranceDelayTime, gasUnit.ToleranceMode, 1));
                tolerances.Add(new Torrozo.Core.RT.Tolerance.ToleranceObject("Gas3", gasUnit.Gas3, gasUnit.Gas3WarningRange, gasUnit.Gas3AlarmRange, gasUnit.ToleranceDelayTime, gasUnit.ToleranceMode, 1));
                tolerances.Add(new Torrozo.Core.RT.Tolerance.ToleranceObject("Gas4", gasUnit.Gas4, gasUnit.Gas4WarningRange, gasUnit.Gas4AlarmRange, gasUnit.ToleranceDelayTime, gasUnit.ToleranceMode, 1));
                tolerances.Add(new Torrozo.Core.RT.Tolerance.ToleranceObject("Gas5", gasUnit.Gas5, gasUnit.Gas5WarningRange, gasUnit.Gas5AlarmRange, gasUnit.ToleranceDelayTime, gasUnit.ToleranceMode, 1));
                tolerances.Add(new Torrozo.Core.RT.Tolerance.ToleranceObject("Gas6", gasUnit.Gas6, gasUnit.Gas6WarningRange, gasUnit.Gas6AlarmRange, gasUnit.ToleranceDelayTime, gasUnit.ToleranceMode, 1));
                tolerances.Add(new Torrozo.Core.RT.Tolerance.ToleranceObject("Gas7", gasUnit.Gas7, gasUnit.Gas7WarningRange, gasUnit.Gas7AlarmRange, gasUnit.ToleranceDelayTime, gasUnit.ToleranceMode, 1));
                tolerances.Add(new Torrozo.Core.RT.Tolerance.ToleranceObject("Gas8", gasUnit.Gas8, gasUnit.Gas8WarningRange, gasUnit.Gas8AlarmRange, gasUnit.ToleranceDelayTime, gasUnit.ToleranceMode, 1));
                _GasFlowToleranceChecker.Start(tolerances, step.Type == StepType.Async || step.Type == StepType.Stable);
            }
            return State.Running;
        }

        /// <summary>
        /// With ramping, each poll writes start + (target − start) × ramp factor per channel. For
        /// example, Gas1 50, target 100 and factor 0.4 give 70. The tolerance objects still hold
        /// the start flows armed in GasControlUnit_Start.
        /// </summary>
        State GasControlUnit_Check(ProcessUnitBase unit, RecipeStep step)
        {
            GasControlUnit gasUnit = unit as GasControlUnit;
            if (gasUnit.EnableRamp)
            {
                var ramp = step.RampFactor();
                Chamber.FlowGas(0, gasUnit.Gas1 + (gasUnit.Gas1Target - gasUnit.Gas1) * ramp);
                Chamber.FlowGas(1, gasUnit.Gas2 + (gasUnit.Gas2Target - gasUnit.Gas2) * ramp);
                Chamber.FlowGas(2, gasUnit.Gas3 + (gasUnit.Gas3Target - gasUnit.Gas3) * ramp);
                Chamber.FlowGas(3, gasUnit.Gas4 + (gasUnit.Gas4Target - gasUnit.Gas4) * ramp);
                Chamber.FlowGas(4, gasUnit.Gas5 + (gasUnit.Gas5Target - gasUnit.Gas5) * ramp);
                Chamber.FlowGas(5, gasUnit.Gas6 + (gasUnit.Gas6Target - gasUnit.Gas6) * ramp);
                Chamber.FlowGas(6, gasUnit.Gas7 + (gasUnit.Gas7Target - gasUnit.Gas7) * ramp);
                Chamber.FlowGas(7, gasUnit.Gas8 + (gasUnit.Gas8Target - gasUnit.Gas8) * ramp);
            }

            // The feedback arguments are in channel order 1 to 8, matching the order in which the
            // tolerance objects were added, so each reading is judged against its own channel.
            if (gasUnit.ToleranceMode != ToleranceMode.Null)
            {
                return _GasFlowToleranceChecker.Monitor(Chamber.MFC1FeedBack, Chamber.MFC2FeedBack, Chamber.MFC3FeedBack, Chamber.MFC4FeedBack, Chamber.MFC5FeedBack, Chamber.MFC6FeedBack, Chamber.MFC7FeedBack, Chamber.MFC8FeedBack);
            }

            return State.Running;
        }

        /// <summary>
        /// Ends tolerance only when the start handler armed it. Flows and valves are left as they
        /// are for the next unit or step.
        /// </summary>
        void GasControlUnit_End(ProcessUnitBase unit, RecipeStep step)
        {
            if ((unit as GasControlUnit).ToleranceMode != ToleranceMode.Null)
            {
                _GasFlowToleranceChecker.End();
            }
        }

        /// <summary>
        /// Writes all 12 flows as given and opens each channel's valve only when its flow is at
        /// least 1. Tolerance for 12 channels is then armed against these flows. There is no
        /// ramping for this unit type.
        /// </summary>
        State VenusSEGasControlUnit_Start(ProcessUnitBase unit, RecipeStep step)
        {
            Chamber.OpenValve(ValveType.ProcessGas, true);
            VenusSEGasControlUnit gasUnit = unit as VenusSEGasControlUnit;
            Chamber.FlowGas(0, gasUnit.Gas1);
            if (gasUnit.Gas1 >= 1f)
            {
                Chamber.OpenValve(ValveType.Gas1, true);
            }
            Chamber.FlowGas(1, gasUnit.Gas2);
            if (gasUnit.Gas2 >= 1f)
            {
                Chamber.OpenValve(ValveType.Gas2, true);
            }
            Chamber.FlowGas(2, gasUnit.Gas3);
            if (gasUnit.Gas3 >= 1f)
            {
                Chamber.OpenValve(ValveType.Gas3, true);
            }
            Chamber.FlowGas(3, gasUnit.Gas4);
            if (gasUnit.Gas4 >= 1f)
            {
                Chamber.OpenValve(ValveType.Gas4, true);
            }
            Chamber.FlowGas(4, gasUnit.Gas5);
            if (gasUnit.Gas5 >= 1f)
            {
                Chamber.OpenValve(ValveType.Gas5, true);
            }
            Chamber.FlowGas(5, gasUnit.Gas6);
            if (gasUnit.Gas6 >= 1f)
            {
                Chamber.OpenValve(ValveType.Gas6, true);
            }
            Chamber.FlowGas(6, gasUnit.Gas7);
            if (gasUnit.Gas7 >= 1f)
            {
                Chamber.OpenValve(ValveType.Gas7, true);
            }
            Chamber.FlowGas(7, gasUnit.Gas8);
            if (gasUnit.Gas8 >= 1f)
            {
                Chamber.OpenValve(ValveType.Gas8, true);
            }
            Chamber.FlowGas(8, gasUnit.Gas9);
            if (gasUnit.Gas9 >= 1f)
            {
                Chamber.OpenValve(ValveType.Gas9, true);
            }
            Chamber.FlowGas(9, gasUnit.Gas10);
            if (gasUnit.Gas10 >= 1f)
            {
                Chamber.OpenValve(ValveType.Gas10, true);
            }
            Chamber.FlowGas(10, gasUnit.Gas11);
            if (gasUnit.Gas11 >= 1f)
            {
                Chamber.OpenValve(ValveType.Gas11, true);
            }
            Chamber.FlowGas(11, gasUnit.Gas12);
            if (gasUnit.Gas12 >= 1f)
            {
                Chamber.OpenValve(ValveType.Gas12, true);
            }

            // The existing note means this initial IsStable value must be set; it serves the same
            // purpose as in the other gas and pressure start handlers.
            _GasFlowToleranceChecker.IsStable = true;
            //限容初始值，必须添加
            if (gasUnit.ToleranceMode != ToleranceMode.Null)
            {
                List<Torrozo.Core.RT.Tolerance.ToleranceObject> tolerances = new List<Torrozo.Core.RT.Tolerance.ToleranceObject>();
                tolerances.Add(new Torrozo.Core.RT.Tolerance.ToleranceObject("Gas1", gasUnit.Gas1, gasUnit.Gas1WarningRange, gasUnit.Gas1AlarmRange, gasUnit.ToleranceDelayTime, gasUnit.ToleranceMode, 1));
                tolerances.Add(new Torrozo.Core.RT.Tolerance.ToleranceObject("Gas2", gasUnit.Gas2, gasUnit.Gas2WarningRange, gasUnit.Gas2AlarmRange, gasUnit.ToleranceDelayTime, gasUnit.ToleranceMode, 1));
                tolerances.Add(new Torrozo.Core.RT.Tolerance.ToleranceObject("Gas3", gasUnit.Gas3, gasUnit.Gas3WarningRange, gasUnit.Gas3AlarmRange, gasUnit.ToleranceDelayTime, gasUnit.ToleranceMode, 1));
                tolerances.Add(new Torrozo.Core.RT.Tolerance.ToleranceObject("Gas4", gasUnit.Gas4, gasUnit.Gas4WarningRange, gasUnit.Gas4AlarmRange, gasUnit.ToleranceDelayTime, gasUnit.ToleranceMode, 1));
                tolerances.Add(new Torrozo.Core.RT.Tolerance.ToleranceObject("Gas5", gasUnit.Gas5, gasUnit.Gas5WarningRange, gasUnit.Gas5AlarmRange, gasUnit.ToleranceDelayTime, gasUnit.ToleranceMode, 1));
                tolerances.Add(new Torrozo.Core.RT.Tolerance.ToleranceObject("Gas6", gasUnit.Gas6, gasUnit.Gas6WarningRange, gasUnit.Gas6AlarmRange, gasUnit.ToleranceDelayTime, gasUnit.ToleranceMode, 1));
                tolerances.Add(new Torrozo.Core.RT.Tolerance.ToleranceObject("Gas7", gasUnit.Gas7, gasUnit.Gas7WarningRange, gasUnit.Gas7AlarmRange, gasUnit.ToleranceDelayTime, gasUnit.ToleranceMode, 1));
                tolerances.Add(new Torrozo.Core.RT.Tolerance.ToleranceObject("Gas8", gasUnit.Gas8, gasUnit.Gas8WarningRange, gasUnit.Gas8AlarmRange, gasUnit.ToleranceDelayTime, gasUnit.ToleranceMode, 1));
                tolerances.Add(new Torrozo.Core.RT.Tolerance.ToleranceObject("Gas9", gasUnit.Gas9, gasUnit.Gas9WarningRange, gasUnit.Gas9AlarmRange, gasUnit.ToleranceDelayTime, gasUnit.ToleranceMode, 1));
                tolerances.Add(new Torrozo.Core.RT.Tolerance.ToleranceObject("Gas10", gasUnit.Gas10, gasUnit.Gas10WarningRange, gasUnit.Gas10AlarmRange, gasUnit.ToleranceDelayTime, gasUnit.ToleranceMode, 1));
                tolerances.Add(new Torrozo.Core.RT.Tolerance.ToleranceObject("Gas11", gasUnit.Gas11, gasUnit.Gas11WarningRange, gasUnit.Gas11AlarmRange, gasUnit.ToleranceDelayTime, gasUnit.ToleranceMode, 1));
                tolerances.Add(new Torrozo.Core.RT.Tolerance.ToleranceObject("Gas12", gasUnit.Gas12, gasUnit.Gas12WarningRange, gasUnit.Gas12AlarmRange, gasUnit.ToleranceDelayTime, gasUnit.ToleranceMode, 1));
                _GasFlowToleranceChecker.Start(tolerances, step.Type == StepType.Async || step.Type == StepType.Stable);
            }
            return State.Running;
        }

        /// <summary>
        /// Checks the 12 MFC feedbacks in channel order against the tolerances armed at start. With
        /// tolerance off, this check never ends or fails the step.
        /// </summary>
        State VenusSEGasControlUnit_Check(ProcessUnitBase unit, RecipeStep step)
        {
            VenusSEGasControlUnit gasControlUnit = unit as VenusSEGasControlUnit;
            if (gasControlUnit.ToleranceMode != ToleranceMode.Null)
            {
                return _GasFlowToleranceChecker.Monitor(Chamber.MFC1FeedBack, Chamber.MFC2FeedBack, Chamber.MFC3FeedBack, Chamber.MFC4FeedBack, Chamber.MFC5FeedBack, Chamber.MFC6FeedBack,
                Chamber.MFC7FeedBack, Chamber.MFC8FeedBack, Chamber.MFC9FeedBack, Chamber.MFC10FeedBack, Chamber.MFC11FeedBack, Chamber.MFC12FeedBack);
            }

            return State.Running;
        }

        /// <summary>
        /// Unlike GasControlUnit_End, this closes every channel valve and zeroes the flows, so gas
        /// stops when the unit ends, whatever the next step sets.
        /// </summary>
        void VenusSEGasControlUnit_End(ProcessUnitBase unit, RecipeStep step)
        {
            Chamber.OpenValve(ValveType.Gas1, false);
            Chamber.OpenValve(ValveType.Gas2, false);
            Chamber.OpenValve(ValveType.Gas3, false);
            Chamber.OpenValve(ValveType.Gas4, false);
            Chamber.OpenValve(ValveType.Gas5, false);
            Chamber.OpenValve(ValveType.Gas6, false);
            Chamber.OpenValve(ValveType.Gas7, false);
            Chamber.OpenValve(ValveType.Gas8, false);
            Chamber.OpenValve(ValveType.Gas9, false);
            Chamber.OpenValve(ValveType.Gas10, false);
            Chamber.OpenValve(ValveType.Gas11, false);
            Chamber.OpenValve(ValveType.Gas12, false);

            Chamber.FlowGas(0, 0);
            Chamber.FlowGas(1, 0);
            Chamber.FlowGas(2, 0);
            Chamber.FlowGas(3, 0);
            Chamber.FlowGas(4, 0);
            Chamber.FlowGas(5, 0);
            Chamber.FlowGas(6, 0);
            Chamber.FlowGas(7, 0);
            Chamber.FlowGas(8, 0);
            Chamber.FlowGas(9, 0);
            Chamber.FlowGas(10, 0);
            Chamber.FlowGas(11, 0);
            Chamber.FlowGas(12, 0);

            if ((unit as VenusSEGasControlUnit).ToleranceMode != ToleranceMode.Null)
            {
                _GasFlowToleranceChecker.End();
            }
        }

        /// <summary>
        /// Same sequence as the VenusSE gas start: 12 flows written as given, valves opened for
        /// flows of at least 1, and tolerance armed on all 12 channels.
        /// </summary>
        State VenusDEGasControlUnit_Start(ProcessUnitBase unit, RecipeStep step)
        {
            Chamber.OpenValve(ValveType.ProcessGas, true);
            VenusDEGasControlUnit gasUnit = unit as VenusDEGasControlUnit;
            Chamber.FlowGas(0, gasUnit.Gas1);
            if (gasUnit.Gas1 >= 1f)
            {
                Chamber.OpenValve(ValveType.Gas1, true);
            }
            Chamber.FlowGas(1, gasUnit.Gas2);
            if (gasUnit.Gas2 >= 1f)
            {
                Chamber.OpenValve(ValveType.Gas2, true);
            }
            Chamber.FlowGas(2, gasUnit.Gas3);
            if (gasUnit.Gas3 >= 1f)
            {
                Chamber.OpenValve(ValveType.Gas3, true);
            }
            Chamber.FlowGas(3, gasUnit.Gas4);
            if (gasUnit.Gas4 >= 1f)
            {
                Chamber.OpenValve(ValveType.Gas4, true);
            }
            Chamber.FlowGas(4, gasUnit.Gas5);
            if (gasUnit.Gas5 >= 1f)
            {
                Chamber.OpenValve(ValveType.Gas5, true);
            }
            Chamber.FlowGas(5, gasUnit.Gas6);
            if (gasUnit.Gas6 >= 1f)
            {
                Chamber.OpenValve(ValveType.Gas6, true);
            }
            Chamber.FlowGas(6, gasUnit.Gas7);
            if (gasUnit.Gas7 >= 1f)
            {
                Chamber.OpenValve(ValveType.Gas7, true);
            }
            Chamber.FlowGas(7, gasUnit.Gas8);
            if (gasUnit.Gas8 >= 1f)
            {
                Chamber.OpenValve(ValveType.Gas8, true);
            }
            Chamber.FlowGas(8, gasUnit.Gas9);
            if (gasUnit.Gas9 >= 1f)
            {
                Chamber.OpenValve(ValveType.Gas9, true);
            }
            Chamber.FlowGas(9, gasUnit.Gas10);
            if (gasUnit.Gas10 >= 1f)
            {
                Chamber.OpenValve(ValveType.Gas10, true);
            }
            Chamber.FlowGas(10, gasUnit.Gas11);
            if (gasUnit.Gas11 >= 1f)
            {
                Chamber.OpenValve(ValveType.Gas11, true);
            }
            Chamber.FlowGas(11, gasUnit.Gas12);
            if (gasUnit.Gas12 >= 1f)
            {
                Chamber.OpenValve(ValveType.Gas12, true);
            }

            _GasFlowToleranceChecker.IsStable = true;
            //限容初始值，必须添加
            if (gasUnit.ToleranceMode != ToleranceMode.Null)
            {
                List<Torrozo.Core.RT.Tolerance.ToleranceObject> tolerances = new List<Torrozo.Core.RT.Tolerance.ToleranceObject>();
                tolerances.Add(new Torrozo.Core.RT.Tolerance.ToleranceObject("Gas1", gasUnit.Gas1, gasUnit.Gas1WarningRange, gasUnit.Gas1AlarmRange, gasUnit.ToleranceDelayTime, gasUnit.ToleranceMode, 1));
                tolerances.Add(new Torrozo.Core.RT.Tolerance.ToleranceObject("Gas2", gasUnit.Gas2, gasUnit.Gas2WarningRange, gasUnit.Gas2AlarmRange, gasUnit.ToleranceDelayTime, gasUnit.ToleranceMode, 1));
                tolerances.Add(new Torrozo.Core.RT.Tolerance.ToleranceObject("Gas3", gasUnit.Gas3, gasUnit.Gas3WarningRange, gasUnit.Gas3AlarmRange, gasUnit.ToleranceDelayTime, gasUnit.ToleranceMode, 1));
                tolerances.Add(new Torrozo.Core.RT.Tolerance.ToleranceObject("Gas4", gasUnit.Gas4, gasUnit.Gas4WarningRange, gasUnit.Gas4AlarmRange, gasUnit.ToleranceDelayTime, gasUnit.ToleranceMode, 1));
                tolerances.Add(new Torrozo.Core.RT.Tolerance.ToleranceObject("Gas5", gasUnit.Gas5, gasUnit.Gas5WarningRange, gasUnit.Gas5AlarmRange, gasUnit.ToleranceDelayTime, gasUnit.ToleranceMode, 1));
                tolerances.Add(new Torrozo.Core.RT.Tolerance.ToleranceObject("Gas6", gasUnit.Gas6, gasUnit.Gas6WarningRange, gasUnit.Gas6AlarmRange, gasUnit.ToleranceDelayTime, gasUnit.ToleranceMode, 1));
                tolerances.Add(new Torrozo.Core.RT.Tolerance.ToleranceObject("Gas7", gasUnit.Gas7, gasUnit.Gas7WarningRange, gasUnit.Gas7AlarmRange, gasUnit.ToleranceDelayTime, gasUnit.ToleranceMode, 1));
                tolerances.Add(new Torrozo.Core.RT.Tolerance.ToleranceObject("Gas8", gasUnit.Gas8, gasUnit.Gas8WarningRange, gasUnit.Gas8AlarmRange, gasUnit.ToleranceDelayTime, gasUnit.ToleranceMode, 1));
                tolerances.Add(new Torrozo.Core.RT.Tolerance.ToleranceObject("Gas9", gasUnit.Gas9, gasUnit.Gas9WarningRange, gasUnit.Gas9AlarmRange, gasUnit.ToleranceDelayTime, gasUnit.ToleranceMode, 1));
                tolerances.Add(new Torrozo.Core.RT.Tolerance.ToleranceObject("Gas10", gasUnit.Gas10, gasUnit.Gas10WarningRange, gasUnit.Gas10AlarmRange, gasUnit.ToleranceDelayTime, gasUnit.ToleranceMode, 1));
                tolerances.Add(new Torrozo.Core.RT.Tolerance.ToleranceObject("Gas11", gasUnit.Gas11, gasUnit.Gas11WarningRange, gasUnit.Gas11AlarmRange, gasUnit.ToleranceDelayTime, gasUnit.ToleranceMode, 1));
                tolerances.Add(new Torrozo.Core.RT.Tolerance.ToleranceObject("Gas12", gasUnit.Gas12, gasUnit.Gas12WarningRange, gasUnit.Gas12AlarmRange, gasUnit.ToleranceDelayTime, gasUnit.ToleranceMode, 1));
                _GasFlowToleranceChecker.Start(tolerances, step.Type == StepType.Async || step.Type == StepType.Stable);
            }

            return State.Running;
        }

        /// <summary>
        /// Checks the 12 MFC feedbacks against the tolerances armed at start, in channel order.
        /// </summary>
        State VenusDEGasControlUnit_Check(ProcessUnitBase unit, RecipeStep step)
        {
            VenusDEGasControlUnit gasControlUnit = unit as VenusDEGasControlUnit;
            if (gasControlUnit.ToleranceMode != ToleranceMode.Null)
            {
                return _GasFlowToleranceChecker.Monitor(Chamber.MFC1FeedBack, Chamber.MFC2FeedBack, Chamber.MFC3FeedBack, Chamber.MFC4FeedBack, Chamber.MFC5FeedBack, Chamber.MFC6FeedBack,
                Chamber.MFC7FeedBack, Chamber.MFC8FeedBack, Chamber.MFC9FeedBack, Chamber.MFC10FeedBack, Chamber.MFC11FeedBack, Chamber.MFC12FeedBack);
            }

            return State.Running;
        }

        /// <summary>
        /// Closes all 12 channel valves and zeroes the flows before ending tolerance, like the
        /// VenusSE end handler.
        /// </summary>
        void VenusDEGasControlUnit_End(ProcessUnitBase unit, RecipeStep step)
        {
            Chamber.OpenValve(ValveType.Gas1, false);
            Chamber.OpenValve(ValveType.Gas2, false);
            Chamber.OpenValve(ValveType.Gas3, false);
            Chamber.OpenValve(ValveType.Gas4, false);
            Chamber.OpenValve(ValveType.Gas5, false);
            Chamber.OpenValve(ValveType.Gas6, false);
            Chamber.OpenValve(ValveType.Gas7, false);
            Chamber.OpenValve(ValveType.Gas8, false);
            Chamber.OpenValve(ValveType.Gas9, false);
            Chamber.OpenValve(ValveType.Gas10, false);
            Chamber.OpenValve(ValveType.Gas11, false);
            Chamber.OpenValve(ValveType.Gas12, false);

            Chamber.FlowGas(0, 0);
            Chamber.FlowGas(1, 0);
            Chamber.FlowGas(2, 0);
            Chamber.FlowGas(3, 0);
            Chamber.FlowGas(4, 0);
            Chamber.FlowGas(5, 0);
            Chamber.FlowGas(6, 0);
            Chamber.FlowGas(7, 0);
            Chamber.FlowGas(8, 0);
            Chamber.FlowGas(9, 0);
            Chamber.FlowGas(10, 0);
            Chamber.FlowGas(11, 0);
            Chamber.FlowGas(12, 0);

            if ((unit as VenusDEGasControlUnit).ToleranceMode != ToleranceMode.Null)
            {
                _GasFlowToleranceChecker.End();
            }
        }

        /// <summary>
        /// Sets ESC clamp voltage and backside helium pressure, plus the flow window that
        /// BackSideHeOutOfRange is judged against.
        /// </summary>
        State ESCHVUnit_Start(ProcessUnitBase unit, RecipeStep step)
        {
            ESCHVUnit eschvUnit = unit as ESCHVUnit;

            // A positive voltage is only written as a setpoint, and no HV on command is sent here.
            // Zero or less writes 0 and also switches the HV output off.
            if (eschvUnit.ESCClampValtage > 0)
            {
                Chamber.SetESCClampVoltage(eschvUnit.ESCClampValtage);
            }
            else
            {
                Chamber.SetESCClampVoltage(0);
                Chamber.OnOffSetESCHV(false);
            }
            Chamber.SetBacksideHePressure(eschvUnit.BacksideHelium);
            Chamber.SetBacksideHeThreshold(eschvUnit.MinHeFlow, eschvUnit.MaxHeFlow);
            return State.Running;
        }

        /// <summary>
        /// Fails the step when backside helium is out of range after CheckDelay. CheckDelay is
        /// compared directly with ElapsedTime, with no seconds-to-milliseconds scaling. Before the
        /// delay an out-of-range reading is ignored.
        /// </summary>
        State ESCHVUnit_Check(ProcessUnitBase unit, RecipeStep step)
        {
            ESCHVUnit eschvUnit = unit as ESCHVUnit;
            if (Chamber.BackSideHeOutOfRange)
            {
                if (step.ElapsedTime() > eschvUnit.CheckDelay)
                {
                    LOG.Write(eEvent.ERR_PROCESS, Chamber.Module, $"Step:{step.StepNo} failed, Backside Helium out of range.");
                    return State.Error;
                }
            }

            return State.Running;
        }

        /// <summary>
        /// Zeroes the helium flow window once the unit ends.
        /// </summary>
        void ESCHVUnit_End(ProcessUnitBase unit, RecipeStep step)
        {
            Chamber.SetBacksideHeThreshold(0f, 0f);
        }

        /// <summary>
        /// Same as ESCHVUnit_Start, plus a second (outer) helium zone with its own pressure and
        /// flow window.
        /// </summary>
        State ESCHV8InchUnit_Start(ProcessUnitBase unit, RecipeStep step)
        {
            ESCHV8InchUnit eschvUnit = unit as ESCHV8InchUnit;

            if (eschvUnit.ESCClampValtage > 0)
            {
                Chamber.SetESCClampVoltage(eschvUnit.ESCClampValtage);
            }
            else
            {
                Chamber.SetESCClampVoltage(0);
                Chamber.OnOffSetESCHV(false);
            }
            Chamber.SetBacksideHePressure(eschvUnit.BacksideHelium);
            Chamber.SetBacksideOutHePressure(eschvUnit.BacksideOutHelium);
            Chamber.SetBacksideHeThreshold(eschvUnit.MinHeFlow, eschvUnit.MaxHeFlow);
            Chamber.SetBacksideOutHeThreshold(eschvUnit.MinOutHeFlow, eschvUnit.MaxOutHeFlow);
            return State.Running;
        }

        /// <summary>
        /// Checks both helium zones, each with its own delay compared directly with ElapsedTime.
        /// The inner zone is tested first, so when both are out of range the inner message is the
        /// one logged.
        /// </summary>
        State ESCHV8InchUnit_Check(ProcessUnitBase unit, RecipeStep step)
        {
            ESCHV8InchUnit eschvUnit = unit as ESCHV8InchUnit;
            if (Chamber.BackSideHeOutOfRange)
            {
                if (step.ElapsedTime() > eschvUnit.CheckDelay)
                {
                    LOG.Write(eEvent.ERR_PROCESS, Chamber.Module, $"Step:{step.StepNo} failed, Backside Helium1 out of range.");
                    return State.Error;
                }
            }

            if (Chamber.BackSideOutHeOutOfRange)
            {
                if (step.ElapsedTime() > eschvUnit.OutCheckDelay)
                {
                    LOG.Write(eEvent.ERR_PROCESS, Chamber.Module, $"Step:{step.StepNo} failed, Backside Helium2 out of range.");
                    return State.Error;
                }
            }

            return State.Running;
        }

        /// <summary>
        /// Zeroes both helium flow windows.
        /// </summary>
        void ESCHV8InchUnit_End(ProcessUnitBase unit, RecipeStep step)
        {
            Chamber.SetBacksideHeThreshold(0f, 0f);
            Chamber.SetBacksideOutHeThreshold(0f, 0f);
        }

        /// <summary>
        /// Moves the lift pins to the recipe position. Running is returned when the command is
        /// accepted, and a rejected command fails the step.
        /// </summary>
        State ProcessKitUnit_Start(ProcessUnitBase unit, RecipeStep step)
        {
            ProcessKitUnit processKitUnit = unit as ProcessKitUnit;
            string msg;
            // The message returned by SetLiftPin is not used; the logged error shows only the step
            // and the target position.
            if (Chamber.SetLiftPin(processKitUnit.LiftPinPostion, out msg))
            {
                return State.Running;
            }
            LOG.Write(eEvent.ERR_PROCESS, Chamber.Module, $"Step:{step.StepNo} failed. Target Position:{processKitUnit.LiftPinPostion}");
            return State.Error;
        }

        /// <summary>
        /// No monitoring once the lift pin command has been accepted.
        /// </summary>
        State ProcessKitUnit_Check(ProcessUnitBase unit, RecipeStep step)
        {
            return State.Running;
        }

        void ProcessKitUnit_End(ProcessUnitBase unit, RecipeStep step)
        {
        }

        /// <summary>
        /// A false pump state means this unit does nothing at start or at end. Otherwise the pump
        /// is switched on, and both pumps are switched on for a chamber wafer size of 8.
        /// </summary>
        State HeliumPumpUnit_Start(ProcessUnitBase unit, RecipeStep step)
        {
            HeliumPumpUnit heliumPumpUnit = unit as HeliumPumpUnit;

            if (heliumPumpUnit.HeliumPumpState == false)
            {
                return State.Running;
            }
            if (Chamber.ChamberWaferSize == 8)
            {
                // Because of &&, the outer pump command is not sent if the inner one fails, and
                // the unit returns Error.
                if (Chamber.SetHeliumPump(heliumPumpUnit.HeliumPumpState)
                    && Chamber.SetOutHeliumPump(heliumPumpUnit.HeliumPumpState))
                {
                    return State.Running;
                }
                LOG.Write(eEvent.ERR_PROCESS, Chamber.Module, $"Step:{step.StepNo} failed. Target Helium Pump:{heliumPumpUnit.HeliumPumpState}");
                return State.Error;
            }
            else
            {
                if (Chamber.SetHeliumPump(heliumPumpUnit.HeliumPumpState))
                {
                    return State.Running;
                }
                LOG.Write(eEvent.ERR_PROCESS, Chamber.Module, $"Step:{step.StepNo} failed. Target Helium Pump:{heliumPumpUnit.HeliumPumpState}");
                return State.Error;
            }
        }

        State HeliumPumpUnit_Check(ProcessUnitBase unit, RecipeStep step)
        {
            return State.Running;
        }

        /// <summary>
        /// Undoes the start only when the recipe turned the pumps on. Failures are logged but
        /// cannot fail the step, since an end handler returns nothing.
        /// </summary>
        void HeliumPumpUnit_End(ProcessUnitBase unit, RecipeStep step)
        {
            HeliumPumpUnit heliumPumpUnit = unit as HeliumPumpUnit;

            if (heliumPumpUnit.HeliumPumpState == false)
            {
                return;
            }
            if (Chamber.ChamberWaferSize == 8)
            {
                // The || short-circuits, so if switching the inner pump off fails, no off command
                // is sent to the outer pump.
                if (!Chamber.SetHeliumPump(false) || !Chamber.SetOutHeliumPump(false))
                {
                    LOG.Write(eEvent.ERR_PROCESS, Chamber.Module, $"Step:{step.StepNo} failed. Target Helium Pump:{heliumPumpUnit.HeliumPumpState}");
                    return;
                }
            }
            else
            {
                if (!Chamber.SetHeliumPump(false))
                {
                    LOG.Write(eEvent.ERR_PROCESS, Chamber.Module, $"Step:{step.StepNo} failed. Target Helium Pump:{heliumPumpUnit.HeliumPumpState}");
                    return;
                }
            }
        }

        /// <summary>
        /// Writes intensity, field ratio and waveform in that order. The &amp;&amp; chain stops at
        /// the first failed write, and any failure is logged with the intensity message.
        /// </summary>
        State MagnetUnit_Start(ProcessUnitBase unit, RecipeStep step)
        {
            MagnetUnit magnetUnit = unit as MagnetUnit;
            if (Chamber.MagnetSetpower(magnetUnit.MagnetIntensity)
                && Chamber.SetFieldRatio(magnetUnit.FieldRatio)
                && Chamber.SetWaveform(magnetUnit.MagnetWaveform))
            {
                return State.Running;
            }
            LOG.Write(eEvent.ERR_PROCESS, Chamber.Module, $"Step:{step.StepNo} failed duo to Magnet Write Intensity failed");
            return State.Error;
        }

        /// <summary>
        /// Compares the measured magnet intensity through the magnet checker when tolerance is
        /// enabled.
        /// </summary>
        State MagnetUnit_Check(ProcessUnitBase unit, RecipeStep step)
        {
            MagnetUnit magnetUnit = unit as MagnetUnit;
            if (magnetUnit.ToleranceMode != ToleranceMode.Null)
            {
                return _MagnetToleranceChecker.Monitor(Chamber.MagnetIntensity);
            }
            return State.Running;
        }

        /// <summary>
        /// Ends the magnet checker under the same ToleranceMode test used by the check.
        /// </summary>
        void MagnetUnit_End(ProcessUnitBase unit, RecipeStep step)
        {
            MagnetUnit magnetUnit = unit as MagnetUnit;
            if (magnetUnit.ToleranceMode != ToleranceMode.Null)
            {
                _MagnetToleranceChecker.End();
            }
        }

        /// <summary>
        /// Same as PressureByPressureModeUnit_Start: resets IsStable, arms tolerance on the start
        /// value, then writes pressure or valve position by mode. The tolerance object is built
        /// with 10 as its last argument instead of 1.
        /// </summary>
        State Kepler2200PressureByPressureModeUnit_Start(ProcessUnitBase unit, RecipeStep step)
        {
            Kepler2200PressureByPressureModeUnit pressureUnit = unit as Kepler2200PressureByPressureModeUnit;

            List<Torrozo.Core.RT.Tolerance.ToleranceObject> tolerances = new List<Torrozo.Core.RT.Tolerance.ToleranceObject>();
            _PressureToleranceChecker.IsStable = true;//限容初始值，必须添加
            if (pressureUnit.ToleranceMode != ToleranceMode.Null)
            {
                tolerances.Add(new Torrozo.Core.RT.Tolerance.ToleranceObject("Pressure", pressureUnit.StartValue, pressureUnit.StartValueWarningRange,
                                pressureUnit.StartValueAlarmRange, pressureUnit.ToleranceDelayTime, pressureUnit.ToleranceMode, 10));
                _PressureToleranceChecker.Start(tolerances, step.Type == StepType.Async || step.Type == StepType.Stable);
            }

            if (pressureUnit.PressureUnitMode == PressureUnitMode.ChamberPressure)
            {
                if (Chamber.SetPVPressure(pressureUnit.StartValue))
                {
                    return State.Running;
                }
            }
            else if (pressureUnit.PressureUnitMode == PressureUnitMode.PendulumPosition)
            {
                if (Chamber.SetPVPostion(pressureUnit.StartValue))
                {
                    return State.Running;
                }
            }
            return State.Error;
        }

        /// <summary>
        /// No ramping for this unit type. The mode only selects which pendulum reading is handed to
        /// the pressure checker.
        /// </summary>
        State Kepler2200PressureByPressureModeUnit_Check(ProcessUnitBase unit, RecipeStep step)
        {
            Kepler2200PressureByPressureModeUnit pressureUnit = unit as Kepler2200PressureByPressureModeUnit;
            if (pressureUnit.PressureUnitMode == PressureUnitMode.ChamberPressure && pressureUnit.ToleranceMode != ToleranceMode.Null)
            {
                return _PressureToleranceChecker.Monitor(Chamber.PendulumPressure);
            }
            else if (pressureUnit.PressureUnitMode == PressureUnitMode.PendulumPosition && pressureUnit.ToleranceMode != ToleranceMode.Null)
            {
                return _PressureToleranceChecker.Monitor(Chamber.PendulumPosition);
            }
            return State.Running;
        }

        /// <summary>
        /// Ends the pressure checker only when tolerance was armed.
        /// </summary>
        void Kepler2200PressureByPressureModeUnit_End(ProcessUnitBase unit, RecipeStep step)
        {
            if ((unit as Kepler2200PressureByPressureModeUnit).ToleranceMode != ToleranceMode.Null)
            {
                _PressureToleranceChecker.End();
            }
        }

        /// <summary>
        /// Source RF start for RFUnit. It follows TCPUnit_Start, but also arms a reflected-power
        /// tolerance and does not zero the setpoint when power is 5 or less.
        /// </summary>
        State RFUnit_Start(ProcessUnitBase unit, RecipeStep step)
        {
            _isEnableMatchC1C2Offset = SC.GetValue<bool>($"{Module}.Match.EnableC1C2StepOffset");
            _matchC1C2OffsetValue = SC.GetValue<int>($"{Module}.Match.C1C2StepOffsetValue");
            RFUnit rfUnit = unit as RFUnit;

            List<Torrozo.Core.RT.Tolerance.ToleranceObject> tolerances = new List<Torrozo.Core.RT.Tolerance.ToleranceObject>();
            if (rfUnit.ToleranceMode != ToleranceMode.Null)
            {
                tolerances.Add(new Torrozo.Core.RT.Tolerance.ToleranceObject("RFPower", rfUnit.RFPower, rfUnit.RFPowerWarningRange, rfUnit.RFPowerAlarmRange, rfUnit.ToleranceDelayTime, rfUnit.ToleranceMode, 10));
                // Reflected power is judged against a setpoint of 0, always in Alarm mode,
                // whatever the unit's own ToleranceMode. It is added only when that mode is not
                // Null, and it is second in the list, matching the argument order in RFUnit_Check.
                tolerances.Add(new Torrozo.Core.RT.Tolerance.ToleranceObject("RFReflectedPower", 0, rfUnit.RFReflectedPowerWarningRange, rfUnit.RFReflectedPowerAlarmRange, rfUnit.ToleranceDelayTime, ToleranceMode.Alarm, 10));
                _RFToleranceChecker.Start(tolerances, step.Type == StepType.Async || step.Type == StepType.Stable);
            }

            float c1 = rfUnit.C1 > 0 ? rfUnit.C1 : rfUnit.AutoC1;
            float c2 = rfUnit.C2 > 0 ? rfUnit.C2 : rfUnit.AutoC2;
            if (!_isEnableMatchC1C2Offset
                || Math.Abs(Chamber.RFMatchC1 - c1) > _matchC1C2OffsetValue
                || Math.Abs(Chamber.RFMatchC2 - c2) > _matchC1C2OffsetValue)
            {
                if (!Chamber.SetMatchPosition(c1, c2))
                {
                    LOG.Write(eEvent.ERR_PROCESS, Chamber.Module, $"Step:{step.StepNo} failed duo to Source RF Match Write C1 C2 failed ");
                    return State.Error;
                }
            }
            // At 5 or less only the generator output is switched off; the earlier setpoint is left
            // in place.
            if (rfUnit.RFPower > 5)
            {
                Chamber.GeneratorSetpower(rfUnit.RFPower);
                Chamber.GeneratorPowerOn(true);
            }
            else
            {
                Chamber.GeneratorPowerOn(false);
            }
            if (rfUnit.MatchWorkMode == MatchWorkMode.ControlMode)
            {
                Chamber.SetMatchWorkMode(MatchWorkMode.ControlMode);
            }
            else if (rfUnit.MatchWorkMode == MatchWorkMode.StorageMode)
            {
                Chamber.SetMatchWorkMode(MatchWorkMode.StorageMode);
            }

            // Resets the shared source match samples for this unit, as TCPUnit_Start does.
            _scRFPowerAlarmTime = SC.GetValue<double>($"{Chamber.Name}.Rf.ReflectPowerAlarmTime");
            rfMatchC1.Clear();
            rfMatchC2.Clear();
            rfMatchC1C2Index = 0;
            return State.Running;
        }

        /// <summary>
        /// Polled while an RF unit runs: enforces the hold time, samples the match once per second,
        /// and monitors forward and reflected power together.
        /// </summary>
        State RFUnit_Check(ProcessUnitBase unit, RecipeStep step)
        {
            RFUnit rfUnit = unit as RFUnit;
            // Unlike the TCP check, the hold time only counts while forward power is above 5 W, so
            // a step whose RF stays off can run past RFHoldTime.
            if (Chamber.ForwardPower > 5f && step.ElapsedTime() > m_RecipeHead.RFHoldTime * 1000)
            {
                Chamber.GeneratorSetpower(0);
                Chamber.GeneratorPowerOn(false);
                LOG.Write(eEvent.ERR_PROCESS, Chamber.Module, $"Step:{step.StepNo} failed, RF On Over {m_RecipeHead.RFHoldTime} s");
                return State.Error;
            }

            if (step.ElapsedTime() > rfMatchC1C2Index * 1000)
            {
                rfMatchC1.Add(Chamber.RFMatchC1);
                rfMatchC2.Add(Chamber.RFMatchC2);
                rfMatchC1C2Index++;
            }

            if (rfUnit.ToleranceMode != ToleranceMode.Null)
            {
                // Forward power first and reflected power second, matching the order of the two
                // tolerance objects armed at start.
                return _RFToleranceChecker.Monitor(Chamber.ForwardPower, Chamber.ReflectPower);
            }
            return State.Running;
        }

        /// <summary>
        /// Learns AutoC1 and AutoC2 from the samples after the first four when at least six exist,
        /// and then ends RF tolerance.
        /// </summary>
        void RFUnit_End(ProcessUnitBase unit, RecipeStep step)
        {
            RFUnit rfUnit = unit as RFUnit;
            if (rfMatchC1.Count >= 6)
            {
                float totalC1 = 0;
                for (int i = 4; i < rfMatchC1.Count; i++)
                {
                    totalC1 += rfMatchC1[i];
                }
                float avgC1 = totalC1 / (rfMatchC1.Count - 4);
                rfUnit.AutoC1 = (int)avgC1;
            }

            if (rfMatchC2.Count >= 6)
            {
                float totalC2 = 0;
                for (int i = 4; i < rfMatchC2.Count; i++)
                {
                    totalC2 += rfMatchC2[i];
                }
                float avgC2 = totalC2 / (rfMatchC2.Count - 4);
                rfUnit.AutoC2 = (int)avgC2;
            }

            rfMatchC1.Clear();
            rfMatchC2.Clear();

            if (rfUnit.ToleranceMode != ToleranceMode.Null)
            {
                _RFToleranceChecker.End();
            }
        }

        /// <summary>
        /// Eight-channel gas start like GasControlUnit_Start: process valve opened, flows below 1
        /// written as 0, and tolerance armed on the start flows. There is no ramp handling in this
        /// unit type's check.
        /// </summary>
        State Kepler2200GasControlUnit_Start(ProcessUnitBase unit, RecipeStep step)
        {
            List<Torrozo.Core.RT.Tolerance.ToleranceObject> tolerances = new List<Torrozo.Core.RT.Tolerance.ToleranceObject>();
            Chamber.OpenValve(ValveType.ProcessGas, true);
            Kepler2200GasControlUnit gasUnit = unit as Kepler2200GasControlUnit;
            if (gasUnit.Gas1 >= 1f)
            {
                Chamber.FlowGas(0, gasUnit.Gas1);
            }
            else
            {
                Chamber.FlowGas(0, 0);
            }
            if (gasUnit.Gas2 >= 1)
            {
                Chamber.FlowGas(1, gasUnit.Gas2);
            }
            else
            {
                Chamber.FlowGas(1, 0);
            }
            if (gasUnit.Gas3 >= 1)
            {
                Chamber.FlowGas(2, gasUnit.Gas3);
            }
            else
            {
                Chamber.FlowGas(2, 0);
            }
            if (gasUnit.Gas4 >= 1)
            {
                Chamber.FlowGas(3, gasUnit.Gas4);
            }
            else
            {
                Chamber.FlowGas(3, 0);
            }
            if (gasUnit.Gas5 >= 1)
            {
                Chamber.FlowGas(4, gasUnit.Gas5);
            }
            else
            {
                Chamber.FlowGas(4, 0);
            }
            if (gasUnit.Gas6 >= 1)
            {
                Chamber.FlowGas(5, gasUnit.Gas6);
            }
            else
            {
                Chamber.FlowGas(5, 0);
            }
            if (gasUnit.Gas7 >= 1)
            {
                Chamber.FlowGas(6, gasUnit.Gas7);
            }
            else
            {
                Chamber.FlowGas(6, 0);
            }
            if (gasUnit.Gas8 >= 1)
            {
                Chamber.FlowGas(7, gasUnit.Gas8);
            }
            else
            {
                Chamber.FlowGas(7, 0);
            }

            _GasFlowToleranceChecker.IsStable = true;//限容初始值，必须添加
            if (gasUnit.ToleranceMode != ToleranceMode.Null)
            {
                tolerances.Add(new Torrozo.Core.RT.Tolerance.ToleranceObject("Gas1", gasUnit.Gas1, gasUnit.Gas1WarningRange, gasUnit.Gas1AlarmRange, gasUnit.ToleranceDelayTime, gasUnit.ToleranceMode, 10));
                tolerances.Add(new Torrozo.Core.RT.Tolerance.ToleranceObject("Gas2", gasUnit.Gas2, gasUnit.Gas2WarningRange, gasUnit.Gas2AlarmRange, gasUnit.ToleranceDelayTime, gasUnit.ToleranceMode, 10));
                tolerances.Add(new Torrozo.Core.RT.Tolerance.ToleranceObject("Gas3", gasUnit.Gas3, gasUnit.Gas3WarningRange, gasUnit.Gas3AlarmRange, gasUnit.ToleranceDelayTime, gasUnit.ToleranceMode, 10));
                tolerances.Add(new Torrozo.Core.RT.Tolerance.ToleranceObject("Gas4", gasUnit.Gas4, gasUnit.Gas4WarningRange, gasUnit.Gas4AlarmRange, gasUnit.ToleranceDelayTime, gasUnit.ToleranceMode, 10));
                tolerances.Add(new Torrozo.Core.RT.Tolerance.ToleranceObject("Gas5", gasUnit.Gas5, gasUnit.Gas5WarningRange, gasUnit.Gas5AlarmRange, gasUnit.ToleranceDelayTime, gasUnit.ToleranceMode, 10));
                tolerances.Add(new Torrozo.Core.RT.Tolerance.ToleranceObject("Gas6", gasUnit.Gas6, gasUnit.Gas6WarningRange, gasUnit.Gas6AlarmRange, gasUnit.ToleranceDelayTime, gasUnit.ToleranceMode, 10));
                tolerances.Add(new Torrozo.Core.RT.Tolerance.ToleranceObject("Gas7", gasUnit.Gas7, gasUnit.Gas7WarningRange, gasUnit.Gas7AlarmRange, gasUnit.ToleranceDelayTime, gasUnit.ToleranceMode, 10));
                tolerances.Add(new Torrozo.Core.RT.Tolerance.ToleranceObject("Gas8", gasUnit.Gas8, gasUnit.Gas8WarningRange, gasUnit.Gas8AlarmRange, gasUnit.ToleranceDelayTime, gasUnit.ToleranceMode, 10));
                _GasFlowToleranceChecker.Start(tolerances, step.Type == StepType.Async || step.Type == StepType.Stable);
            }
            return State.Running;
        }

        /// <summary>
        /// Checks the eight MFC feedbacks in channel order against the tolerances armed at start.
        /// </summary>
        State Kepler2200GasControlUnit_Check(ProcessUnitBase unit, RecipeStep step)
        {
            Kepler2200GasControlUnit gasUnit = unit as Kepler2200GasControlUnit;
            if (gasUnit.ToleranceMode != ToleranceMode.Null)
            {
                return _GasFlowToleranceChecker.Monitor(Chamber.MFC1FeedBack, Chamber.MFC2FeedBack, Chamber.MFC3FeedBack, Chamber.MFC4FeedBack, Chamber.MFC5FeedBack, Chamber.MFC6FeedBack, Chamber.MFC7FeedBack, Chamber.MFC8FeedBack);
            }

            return State.Running;
        }

        void Kepler2200GasControlUnit_End(ProcessUnitBase unit, RecipeStep step)
        {
            if ((unit as Kepler2200GasControlUnit).ToleranceMode != ToleranceMode.Null)
            {
                _GasFlowToleranceChecker.End();
            }
        }

        /// <summary>
        /// Writes the RF box capacitor position once. A rejected write fails the step with Error,
        /// and there is nothing to monitor afterwards.
        /// </summary>
        State RFBoxUnit_Start(ProcessUnitBase unit, RecipeStep step)
        {
            RFBoxUnit rfUnit = unit as RFBoxUnit;
            if (Chamber.SetRFBoxC1Position(rfUnit.RFC))
            {
                return State.Running;
            }
            else
            {
                LOG.Write(eEvent.ERR_PROCESS, Chamber.Module, $"Step:{step.StepNo} failed duo to RFBox Write C1 failed ");
                return State.Error;
            }
        }

        State RFBoxUnit_Check(ProcessUnitBase unit, RecipeStep step)
        {
            return State.Running;
        }

        void RFBoxUnit_End(ProcessUnitBase unit, RecipeStep step)
        {
        }

        /// <summary>
        /// Positions the high-temperature heater and sets its temperature and ratio. The heater's
        /// auto-ratio option is turned off in configuration first, so the recipe ratio is the one
        /// applied.
        /// </summary>
        State HeaterUnit_Start(ProcessUnitBase unit, RecipeStep step)
        {
            HeaterUnit heaterUnit = unit as HeaterUnit;
            if (SC.GetValue<bool>($"{Chamber.Module}.HighTemperatureHeater.IsEnableAutoRatio"))
            {
                SC.SetItemValue($"{Chamber.Module}.HighTemperatureHeater.IsEnableAutoRatio", false);
            }
            // Converts between the two enums by name. Enum.Parse throws if the name of
            // SuspectPosition does not exist in HighTemperatureHeaterPosition.
            HighTemperatureHeaterPosition targetPosition = (HighTemperatureHeaterPosition)Enum.Parse(typeof(HighTemperatureHeaterPosition), heaterUnit.SuspectPosition.ToString());
            if (!Chamber.HighTemperatureHeaterGotoPosition(targetPosition))
            {
                return State.Error;
            }

            // Temperature and ratio are written only when positive, so a recipe value of 0 keeps
            // the heater's current setting.
            if (heaterUnit.HeaterTemp > 0)
            {
                Chamber.SetHighTemperatureHeaterTemperature(heaterUnit.HeaterTemp);
            }

            if (heaterUnit.HeaterRatio > 0)
            {
                Chamber.SetHighTemperatureHeaterRatio(heaterUnit.HeaterRatio);
            }

            // The heater checker takes part in the Stable/Async decision in stepChecker, so it is
            // reset to true here for units without tolerance.
            _HighTemperatureToleranceChecker.IsStable = true;//限容初始值，必须添加
            if (heaterUnit.ToleranceMode != ToleranceMode.Null)
            {
                List<Torrozo.Core.RT.Tolerance.ToleranceObject> tolerances = new List<Torrozo.Core.RT.Tolerance.ToleranceObject>();
                tolerances.Add(new Torrozo.Core.RT.Tolerance.ToleranceObject("HighTemperatureHeater Temperature", heaterUnit.HeaterTemp, heaterUnit.HeaterTempWarningRange, heaterUnit.HeaterTempAlarmRange, heaterUnit.ToleranceDelayTime, heaterUnit.ToleranceMode, 10));
                _HighTemperatureToleranceChecker.Start(tolerances, step.Type == StepType.Async || step.Type == StepType.Stable);
            }
            return State.Running;
        }

        /// <summary>
        /// With tolerance enabled, only chamber temperature is judged. Otherwise, during the last
        /// 500 ms of a Sync or Time step, the heater must report the recipe position (compared by
        /// enum name) or the step fails. For example, a 10 s step is checked from 9500 ms on.
        /// </summary>
        State HeaterUnit_Check(ProcessUnitBase unit, RecipeStep step)
        {
            HeaterUnit heaterUnit = unit as HeaterUnit;
            if (heaterUnit.ToleranceMode != ToleranceMode.Null)
            {
                return _HighTemperatureToleranceChecker.Monitor(Chamber.ChamberTemperature);
            }
            else if (step.ElapsedTime() >= step.Time * 1000 - 500 && (step.Type == StepType.Sync || step.Type == StepType.Time))
            {
                if (heaterUnit.SuspectPosition.ToString() != Chamber.HighTemperatureHeaterPosition.ToString())
                {
                    LOG.Write(eEvent.ERR_PROCESS, Chamber.Module, $"Step:{step.StepNo} failed duo to High Temperature Heater 在setp结束前未到达 {heaterUnit.SuspectPosition.ToString()}");
                    return State.Error;
                }
            }
            return State.Running;
        }

        /// <summary>
        /// Ends the heater checker under the same ToleranceMode test used at start and in the
        /// check.
        /// </summary>
        void HeaterUnit_End(ProcessUnitBase unit, RecipeStep step)
        {
            HeaterUnit heaterUnit = unit as HeaterUnit;
            if (heaterUnit.ToleranceMode != ToleranceMode.Null)
            {
                _HighTemperatureToleranceChecker.End();
            }
        }

        //Start func. after the unit is loaded from recipe.
        public bool LoadMethods(ProcessUnitBase unit)
        {
            // Builds the same Module.TypeName key that Init registered. The unit gets delegates
            // only if all three dictionaries contain the key; otherwise false is returned and the
            // unit's delegates are left untouched.
            string module = Module + "." + unit.GetType().Name;
            if (startHelper.ContainsKey(module) && checkerHelper.ContainsKey(module) && endHelper.ContainsKey(module))
            {
                unit.starter = startHelper[module];
                unit.checker = checkerHelper[module];
                unit.end = endHelper[module];

                return true;
            }
            return false;
        }

        /// <summary>
        /// Runs once at step start. It starts the step timer that every ElapsedTime call in this
        /// class depends on, and, with EPD installed, starts EPD for every step and restarts the
        /// stopwatch for EPD-type steps.
        /// </summary>
        State stepStarter(RecipeStep step)
        {
            step.StartStepTimer();

            if (_isInstalledEPD)
            {
                Chamber.EPDStepStart(step.EPDConfig, step.StepNo);
                if (step.Type == StepType.EPD)
                {
                    // Only EPD-type steps restart the stopwatch, so a later over-etch step is
                    // sized from the most recent EPD step.
                    _lastEPDStepTimeStopwatch.Restart();
                }
            }
            return State.Running;
        }

        /// <summary>
        /// Decides step completion from the step type. Unit checkers run alongside and can fail the
        /// step on their own; this method only returns Done, Running or Error for the step itself.
        /// </summary>
        State stepChecker(RecipeStep step)
        {
            switch (step.Type)
            {
                case StepType.Time:
                case StepType.Sync:
                    {
                        // Time and Sync steps finish once the elapsed milliseconds reach Time
                        // seconds × 1000.
                        if (step.ElapsedTime() < step.Time * 1000)
                            return State.Running;

                        return State.Done;
                    }

                case StepType.OverEtch:
                case StepType.EPDOvertime:
                    {
                        // The over-etch target is the last EPD step's duration scaled by the
                        // percent. For example, 40000 ms at 50 % gives 20000 ms. A null percent
                        // gives 0, so the step finishes on its first poll.
                        lastEPDStepTime = step.OverEtchPercent == null ? 0 : _lastEPDStepTimeStopwatch.ElapsedMilliseconds * step.OverEtchPercent / 100;
                        if (step.ElapsedTime() >= lastEPDStepTime)
                        {
                            return State.Done;
                        }
                        return State.Running;
                    }

                case StepType.EndPoint:
                case StepType.EPD:
                    {
                        // A null MaxEndPointTime means no timeout; otherwise the step fails if no
                        // endpoint is seen within that many seconds.
                        if (step.MaxEndPointTime != null)
                        {
                            if (step.ElapsedTime() > step.MaxEndPointTime * 1000)
                            {
                                LOG.Write(eEvent.ERR_PROCESS, Chamber.Module, $"Step:{step.StepNo} timeout, did not capture endpoint signal in {step.MaxEndPointTime} seconds");
                                return State.Error;
                            }
                        }
                        // An endpoint captured before MinEndPointTime seconds fails the step
                        // instead of finishing it.
                        if (Chamber.EPDCaptured)
                        {
                            if (step.MinEndPointTime != null)
                            {
                                if (step.ElapsedTime() < step.MinEndPointTime * 1000)
                                {
                                    LOG.Write(eEvent.ERR_PROCESS, Chamber.Module, $"Step:{step.StepNo} timeout,  capture endpoint signal less than {step.MinEndPointTime} seconds");
                                    return State.Error;
                                }
                            }
                            return State.Done;
                        }
                        return State.Running;
                    }

                // Stable and Async steps fail at Time seconds. Before that they finish once the
                // gas, pressure and heater checkers all report stable and at least 2000 ms have
                // passed. The RF, bias and magnet checkers are not part of this test.
                case StepType.Stable:
                case StepType.Async:
                    {
                        //--------Step times out while waiting for stable. Error
                        if (step.ElapsedTime() >= step.Time * 1000)
                        {
                            LOG.Write(eEvent.ERR_PROCESS, Chamber.Module, $"Step:{step.StepNo} timeout, did not Stable in {step.Time} seconds");
                            return State.Error;
                        }

                        //--------Exactly cross the check stable line. Pass a small
                        if (_GasFlowToleranceChecker.IsStable == true && _PressureToleranceChecker.IsStable == true &&
                           _HighTemperatureToleranceChecker.IsStable == true && step.ElapsedTime() >= 2000)
                        {
                            return State.Done;
                        }

                        return State.Running;
                    }
            }
            // Any step type not listed above keeps running and never finishes through this method.
            return State.Running;
        }

        /// <summary>
        /// Records the step duration in seconds for EAP_StepTime, then stops EPD for the step and,
        /// for EPD-type steps, freezes the stopwatch that the next over-etch step reads.
        /// </summary>
        State stepEnder(RecipeStep step)
        {
            EAP_StepTime = Convert.ToInt32(step.ElapsedTime() / 1000);
            if (_isInstalledEPD)
            {
                Chamber.EPDStepStop();
                if (step.Type == StepType.EPD)
                {
                    _lastEPDStepTimeStopwatch.Stop();
                }
            }
            return State.Done;
        }

        //Start func. after the RecipeStep is loaded from recipe.
        public bool LoadStepFuns(RecipeStep step)
        {
            // Every step gets the same three handlers whatever its type; stepChecker branches on
            // the type each time it is called. The method always returns true.
            step.starter = new Func<RecipeStep, RState>(stepStarter);
            step.checker = new Func<RecipeStep, RState>(stepChecker);
            step.ender = new Func<RecipeStep, RState>(stepEnder);
            return true;
        }

        /// <summary>
        /// Static, so the delegate tables are shared by every instance; keys carry the module name
        /// to keep each chamber's handlers apart. A delegate runs against the instance that
        /// registered it, not the one calling LoadMethods.
        /// </summary>
        static private Dictionary<string, Func<ProcessUnitBase, RecipeStep, State>> startHelper = new Dictionary<string, Func<ProcessUnitBase, RecipeStep, State>>();
        static private Dictionary<string, Func<ProcessUnitBase, RecipeStep, State>> checkerHelper = new Dictionary<string, Func<ProcessUnitBase, RecipeStep, State>>();
        static private Dictionary<string, Action<ProcessUnitBase, RecipeStep>> endHelper = new Dictionary<string, Action<ProcessUnitBase, RecipeStep>>();
    }
}
