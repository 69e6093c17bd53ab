/*
 * Adapts one process-module chamber to the common JetPMBase interface. The constructor looks up
 * each hardware device object in the device registry by a name prefixed with the module, and it
 * picks the concrete driver type from system-config settings. The rest of the class forwards reads
 * and commands to those objects. Many status properties return fixed values instead of reading
 * hardware, so every check that consults them sees those constants. Chillers, RF generators and
 * matches stay null unless configured, and their command methods test for null before use.
 * GasIsOff keeps a stopwatch across calls, so the gas check in RFInterlock depends on being called
 * repeatedly.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using Venus_RT.Devices.IODevices;
using Venus_RT.Modules;
using MECF.Framework.Common.Device.Bases;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.SubstrateTrackings;
using Venus_Core;

namespace Venus_RT.Devices
{
    class JetKepler2300PM : JetPMBase
    {
        /// <summary>
        /// Main dry pump. It is first resolved as a generic pump, and the constructor may then
        /// replace it with a specific driver chosen by the DryPump config settings.
        /// </summary>
        readonly PumpBase _MainPump;
        readonly ESC5HighVoltage _ESCHV;
        readonly AdixenTurboPump _TurboPump;
        readonly PendulumValve _pendulumValve;
        /// <summary>
        /// Each chiller stays null unless its EnableChiller setting is true, its CommunicationType
        /// is 1 and its MFG is 1 or 2. The per-chiller running properties below read these fields
        /// directly, so they need the chiller configured.
        /// </summary>
        readonly ChillerBase _InnerChiller;
        readonly ChillerBase _OuterChiller;
        readonly ChillerBase _TopChiller;
        /// <summary>
        /// Source generator, set only when Rf.CommunicationType and Rf.MFG are both 1. The power
        /// readouts dereference it directly, while the command methods check it for null first.
        /// </summary>
        readonly RfPowerBase _Generator;
        readonly RfPowerBase _GeneratorBias;
        /// <summary>
        /// The matches stay null unless configured. The tune-position readouts return 0 in that
        /// case.
        /// </summary>
        readonly RfMatchBase _Match;
        readonly RfMatchBase _BiasMatch;
        readonly IoSignalTower _SignalTower;
        readonly IoHeater _ForelineTC;
        readonly IoHeater _WallTC;
        readonly IoPressureControl _pressureController;

        /// <summary>
        /// Eight gas sticks at indices 0 to 7, resolved from the names GasStick1 to GasStick8.
        /// FlowGas and StopGas take this zero-based index.
        /// </summary>
        readonly IoGasStick[] _gasLines;
        readonly IoGasStick _gasLineN2;
        readonly IoBacksideHe _backsideHe;
        readonly IoMfc _heMfc;
        /// <summary>
        /// These status properties return constants rather than hardware readings. Slit-door,
        /// interlock and transfer-ready checks that read them get exactly the value shown.
        /// </summary>
        public override bool IsLidClosed { get { return false; } }
        public override bool IsSlitDoorClosed { get { return false; } }
        public override bool IsPumpRunning { get { return _MainPump.IsRunning; } }
        public override bool IsTurboPumpRunning { get { return _TurboPump.IsRunning; } }
        public override bool IsTurboPumpAtSpeed { get { return _TurboPump.AtSpeed; } }
        public override float TurboPumpSpeed { get { return _TurboPump.Speed; } }
        public override bool IsISOOpen { get { return false; } }
        /// <summary>
        /// A stopped pump counts as an error here as well. The result is therefore true whenever
        /// the pump is not running, even when no fault flag is set.
        /// </summary>
        public override bool HasPumpError { get { return _MainPump.IsError || !_MainPump.IsRunning; } }
        public override bool HasTurboPumpError { get { return _TurboPump.IsError || !_TurboPump.IsRunning; } }
        public override bool IsCDA_OK { get { return false; } }
        public override bool IsFastPumpOpened { get { return false; } }
        public override bool IsSoftPumpOpened { get { return false; } }
        public override bool IsMfc1ValveOpened { get { return false; } }
        public override bool IsMfc2ValveOpened { get { return false; } }
        public override bool IsMfc3ValveOpened { get { return false; } }
        public override bool IsMfc4ValveOpened { get { return false; } }
        public override bool IsMfc5ValveOpened { get { return false; } }
        public override bool IsMfc6ValveOpened { get { return false; } }
        public override bool IsMfc7ValveOpened { get { return false; } }
        public override bool IsMfc8ValveOpened { get { return false; } }
        public override bool IsGuageValveOpened { get { return false; } }

        public override bool IsATM { get { return false; } }
        public override bool PVN22ValveIsOpen { get { return false; } }
        public override bool LiftPinIsDown { get { return false; } }
        public override bool LiftPinIsUp { get { return false; } }
        public override bool IsVAC { get { return false; } }

        /// <summary>
        /// Of the interlock-style flags in this group, only water flow reports true.
        /// </summary>
        public override bool IsWaterFlowOk { get { return true; } }
        public override bool IsWLK { get { return false; } }
        public override bool IsRFGInterlockOn { get { return false; } }
        public override bool TurboPumpInterlock { get { return false; } }
        public override bool SourceRFFanInterlock { get { return false; } }
        public override bool SlitDoorClosed { get { return false; } }
        /// <summary>
        /// The field starts at 750, but the constructor overwrites it from the
        /// ForelineInterlockPressure setting. A readonly field may still be assigned inside the
        /// constructor.
        /// </summary>
        readonly double _foreline_interlock_pressure = 750;
        public override double ProcessPressure { get { return 0; } }
        public override double ChamberPressure { get { return 0; } }
        public override double ForelinePressure { get { return 0; } }
        public override double TargetPressure { get { return 0; } }
        public override double ESCHePressure { get { return 0; } }
        /// <summary>
        /// The ESC voltage, currents and on-state are read straight from the high-voltage supply
        /// object.
        /// </summary>
        public override int ESCOutputVoltage { get { return _ESCHV.OutputVoltage; } }

        public override double ESCPositiveOutputCurrent { get { return _ESCHV.PositiveOutputCurrent; } }
        public override double ESCNegativeOutputCurrent { get { return _ESCHV.NegativeOutputCurrent; } }
        public override bool IsHVOn { get { return _ESCHV.IsOn; } }

        public override float CoolantInletTempFB
        {
            get
            {

                return 0f;

            }
        }

        public override float CoolantOutletTempFB
        {
            get
            {

                return 0f;

            }
        }

        public override bool ChillerIsRunning
        {
            get
            {
                return false;


            }
        }

        /// <summary>
        /// The three per-chiller flags read their chiller objects without a null check, unlike the
        /// chiller commands, which use null-conditional calls.
        /// </summary>
        public bool innerChillerIsRunning
        {
            get
            {
                return _InnerChiller.IsRunning;
            }
        }
        public bool outerChillerIsRunning
        {
            get
            {
                return _OuterChiller.IsRunning;
            }
        }

        public bool topChillerIsRunning
        {
            get
            {
                return _TopChiller.IsRunning;
            }
        }

        /// <summary>
        /// Power readouts go straight to the generator objects and are not guarded against a null
        /// generator.
        /// </summary>
        public override float ReflectPower { get { return _Generator.ReflectPower; } }
        public override float BiasReflectPower { get { return _GeneratorBias.ReflectPower; } }
        public override float ForwardPower { get { return _Generator.ForwardPower; } }
        public override float BiasForwardPower { get { return _GeneratorBias.ForwardPower; } }

        public override bool BackSideHeOutOfRange { get { return _backsideHe.OutOfRange; } }
        /// <summary>
        /// A missing match reads as position 0 rather than raising an error.
        /// </summary>
        public override float RFMatchC1 { get { return _Match == null ? 0 : _Match.TunePosition1; } }
        public override float RFMatchC2 { get { return _Match == null ? 0 : _Match.TunePosition2; } }
        public override float BiasRFMatchC1 { get { return _BiasMatch == null ? 0 : _BiasMatch.TunePosition1; } }

        public override float BiasRFMatchC2 { get { return _BiasMatch == null ? 0 : _BiasMatch.TunePosition2; } }

        /// <summary>
        /// Adds up the flow setpoint of the eight gas sticks; the N2 stick is not included. For
        /// example, setpoints of 100 and 50 on the first two sticks, with 0 on the rest, give 150.
        /// </summary>
        public override double TotalGasSetpoint
        {
            get
            {
                double gasSetPoint = 0;
                foreach (var gas in _gasLines)
                    gasSetPoint += gas.FlowSP;
                return gasSetPoint;
            }
        }
        public override bool HasGasOutOfRange
        {
            get
            {
                // Returns true when any gas line is out of range; the result is false only when
                // every line is in range.
                foreach (var gas in _gasLines)
                {
                    if (gas.IsOutOfRange)
                        return true;
                }

                return false;
            }
        }
        //mfc
        public override double MFC1FeedBack
        {
            // Each MFC feedback read resolves the device by name on every call, using the module
            // name followed by ".MfcGas" and the MFC number. Nothing is cached between reads.
            get
            {
                IoMfc mfc = DEVICE.GetDevice<IoMfc>(this.Module + ".MfcGas1");
                return mfc.FeedBack;
            }
        }
        public override double MFC2FeedBack
        {
            get
            {
                IoMfc mfc = DEVICE.GetDevice<IoMfc>(this.Module + ".MfcGas2");
                return mfc.FeedBack;
            }
        }
        public override double MFC3FeedBack
        {
            get
            {
                IoMfc mfc = DEVICE.GetDevice<IoMfc>(this.Module + ".MfcGas3");
                return mfc.FeedBack;
            }
        }
        public override double MFC4FeedBack
        {
            get
            {
                IoMfc mfc = DEVICE.GetDevice<IoMfc>(this.Module + ".MfcGas4");
                return mfc.FeedBack;
            }
        }
        public override double MFC5FeedBack
        {
            get
            {
                IoMfc mfc = DEVICE.GetDevice<IoMfc>(this.Module + ".MfcGas5");
                return mfc.FeedBack;
            }
        }
        public override double MFC6FeedBack
        {
            get
            {
                IoMfc mfc = DEVICE.GetDevice<IoMfc>(this.Module + ".MfcGas6");
                return mfc.FeedBack;
            }
        }
        public override double MFC7FeedBack
        {
            get { 
                
                IoMfc mfc = DEVICE.GetDevice<IoMfc>(this.Module + ".MfcGas7");
                return mfc.FeedBack;
            }
        }
        public override double MFC8FeedBack
        {
            get
            {
                IoMfc mfc = DEVICE.GetDevice<IoMfc>(this.Module + ".MfcGas8");
                return mfc.FeedBack;
            }
        }
        //pendulum valve
        public override float PendulumPressure { get { return _pendulumValve.Pressure; } }
        /// <summary>
        /// The pendulum readouts forward to the valve object, which the constructor resolves
        /// without any config condition.
        /// </summary>
        public override float PendulumPosition { get { return _pendulumValve.Position; } }
        public override bool PendulumValveIsOpen() { return _pendulumValve.IsOpen; }


        /// <summary>
        /// Times how long every MFC valve has been reported closed. GasIsOff starts, reads and
        /// resets it.
        /// </summary>
        readonly Stopwatch _GasRFStopWatch = new Stopwatch();
        readonly Stopwatch _pendulumValveStopWatch = new Stopwatch();
        /// <summary>
        /// Module name used as the prefix of every device lookup and as the source in log entries.
        /// </summary>
        public ModuleName Module { get; }

        /// <summary>
        /// The lookups must run here because the device fields are readonly. The main pump is
        /// assigned its generic device first so that it has a value even when no config branch
        /// below replaces it.
        /// </summary>
        public JetKepler2300PM(ModuleName moduleName) : base(moduleName)
        {
            Module = moduleName;

            _ForelineTC = DEVICE.GetDevice<IoHeater>(Module + ".ForelineHeater");
            _WallTC = DEVICE.GetDevice<IoHeater>(Module + ".WallHeater");
            _SignalTower = DEVICE.GetDevice<IoSignalTower>(Module + ".SignalTower");
            _pressureController = DEVICE.GetDevice<IoPressureControl>(Module + "." + nameof(VenusDevice.PressureController));

            // The array size and loop bound are both 8, matching the eight per-MFC properties.
            _gasLines = new IoGasStick[8];
            for (int i = 0; i < 8; i++)
            {
                _gasLines[i] = DEVICE.GetDevice<IoGasStick>($"{Module}.GasStick{i + 1}");
            }

            _gasLineN2 = DEVICE.GetDevice<IoGasStick>(Module + ".GasStickN2");

            _backsideHe = DEVICE.GetDevice<IoBacksideHe>(Module + ".BacksideHelium");
         
            _MainPump = DEVICE.GetDevice<PumpBase>(Module + "." + nameof(VenusDevice.PM_Pump));
            // With DryPump.CommunicationType equal to 1, MFG 1 selects one driver under the
            // Dry_Pump name and MFG 2 another under the PUMP name. Any other combination keeps the
            // generic PM_Pump device.
            if (SC.GetValue<int>($"{Module}.DryPump.CommunicationType") == 1)
            {
                if (SC.GetValue<int>($"{Module}.DryPump.MFG") == 1)
                {
                    _MainPump = DEVICE.GetDevice<SkyPump>(Module + "." + VenusDevice.Dry_Pump);
                }
                if (SC.GetValue<int>($"{Module}.DryPump.MFG") == 2)
                {
                    _MainPump = DEVICE.GetDevice<EdwardsPump>(Module + "." + VenusDevice.PUMP);
                }

            }

            _ESCHV = DEVICE.GetDevice<ESC5HighVoltage>(Module + "." + VenusDevice.ESC5_HV);
            _TurboPump = DEVICE.GetDevice<AdixenTurboPump>(Module + "." + VenusDevice.TMP);
            _pendulumValve = DEVICE.GetDevice<PendulumValve>(Module + "." + VenusDevice.PENDULUM_VALVE);

            // Each chiller uses the same selection rule: enabled, CommunicationType 1, then MFG 1
            // or 2 picks the driver type under the chiller's own device name.
            if (SC.GetValue<bool>($"{Module}.InnerChiller.EnableChiller"))
            {
                    if (SC.GetValue<int>($"{Module}.InnerChiller.CommunicationType") == 1)
                    {
                        if (SC.GetValue<int>($"{Module}.InnerChiller.MFG") == 1)
                        {
                            _InnerChiller = DEVICE.GetDevice<SMCChiller>(Module + "." + nameof(VenusDevice.InnerChiller));
                        }
                        if (SC.GetValue<int>($"{Module}.InnerChiller.MFG") == 2)
                        {
                            _InnerChiller = DEVICE.GetDevice<AIRSYSChiller>(Module + "." + nameof(VenusDevice.InnerChiller));
                        }
                    }
                
            }

            if (SC.GetValue<bool>($"{Module}.OuterChiller.EnableChiller"))
            {
                
                    if (SC.GetValue<int>($"{Module}.OuterChiller.CommunicationType") == 1)
                    {
                        if (SC.GetValue<int>($"{Module}.OuterChiller.MFG") == 1)
                        {
                            _OuterChiller = DEVICE.GetDevice<SMCChiller>(Module + "." + nameof(VenusDevice.OuterChiller));
                        }
                        if (SC.GetValue<int>($"{Module}.OuterChiller.MFG") == 2)
                        {
                            _OuterChiller = DEVICE.GetDevice<AIRSYSChiller>(Module + "." + nameof(VenusDevice.OuterChiller));
                        }
                    }
                

            }

            if (SC.GetValue<bool>($"{Module}.TopChiller.EnableChiller"))
            {

                if (SC.GetValue<int>($"{Module}.TopChiller.CommunicationType") == 1)
                {
                    if (SC.GetValue<int>($"{Module}.TopChiller.MFG") == 1)
                    {
                        _TopChiller = DEVICE.GetDevice<SMCChiller>(Module + "." + nameof(VenusDevice.TopChiller));
                    }
                    if (SC.GetValue<int>($"{Module}.TopChiller.MFG") == 2)
                    {
                        _TopChiller = DEVICE.GetDevice<AIRSYSChiller>(Module + "." + nameof(VenusDevice.TopChiller));
                    }
                }


            }

            // Only the combination CommunicationType 1 with MFG 1 yields a source generator; any
            // other values leave it null.
            if (SC.GetValue<int>($"{Module}.Rf.CommunicationType") == 1)
            {
                if (SC.GetValue<int>($"{Module}.Rf.MFG") == 1)
                {
                    _Generator = DEVICE.GetDevice<AdTecGenerator>(Module + "." + VenusDevice.Rf);
                }

            }


            if (SC.GetValue<bool>($"{Module}.BiasRf.EnableBiasRF"))
            {
                // If CommunicationType is 2 and MFG is 2, the bias generator is resolved under the
                // RF name. Otherwise MFG 1 picks a different driver under the BiasRf name,
                // whatever the communication type. For example, CommunicationType 1 with MFG 2
                // matches neither branch and leaves the bias generator null.
                if (SC.GetValue<int>($"{Module}.BiasRf.CommunicationType") == 2 && SC.GetValue<int>($"{Module}.BiasRf.MFG") == 2)
                {
                    _GeneratorBias = DEVICE.GetDevice<CometRF>(Module + "." + VenusDevice.RF);
                }
                else if (SC.GetValue<int>($"{Module}.BiasRf.MFG") == 1)
                    _GeneratorBias = DEVICE.GetDevice<AdTecGenerator>(Module + "." + VenusDevice.BiasRf);

            }

            // The source match follows the same rule as the generator: CommunicationType 1 and MFG
            // 1, otherwise null.
            if (SC.GetValue<int>($"{Module}.Match.CommunicationType") == 1)
            {
                if (SC.GetValue<int>($"{Module}.Match.MFG") == 1)
                {
                    _Match = DEVICE.GetDevice<AdTecMatch>(Module + "." + VenusDevice.Match);
                }

            }

            // The bias match is created only when EnableBiasMatch is true and both of its settings
            // are 1.
            if (SC.GetValue<bool>($"{Module}.BiasMatch.EnableBiasMatch"))
            {
                if (SC.GetValue<int>($"{Module}.BiasMatch.CommunicationType") == 1)
                {
                    if (SC.GetValue<int>($"{Module}.BiasMatch.MFG") == 1)
                    {
                        _BiasMatch = DEVICE.GetDevice<AdTecMatch>(Module + "." + VenusDevice.BiasMatch);
                    }
                }

            }

            _foreline_interlock_pressure = SC.GetValue<double>($"{Module}.ForelineInterlockPressure");
            // Stopping a freshly created stopwatch leaves it at zero and not running. GasIsOff
            // starts it only when it first sees all valves closed.
            _GasRFStopWatch.Stop();
            _pendulumValveStopWatch.Start();
        }

        public override async void CloseValves(int? delayTime = null)
        {

        }


        /// <summary>
        /// The null-conditional call turns a missing pump into a silent no-op.
        /// </summary>
        public override void TurnDryPump(bool on)
        {
            _MainPump?.SetPumpOnOff(on);
        }

        public override void TurnTurboPump(bool on)
        {
            _TurboPump?.SetPumpOnOff(on);
        }

        public override void OpenValve(ValveType vlvType, bool on)
        {

        }

        public override void Monitor()
        {
            IoMfc mfc = DEVICE.GetDevice<IoMfc>(this.Module + ".MfcGas1");
            var fb = mfc.FeedBack;
            var all_devices = DEVICE.GetAllDevice();
        }


        #region Override - Process


        protected override void CheckPermanentInterlock()
        {

        }

        public override void CheckIdleInterlock(int delaytime)
        {
                      
        }

        
        #endregion

        #region Methods - Module


        public override void BuzzerBlinking(double time)
        {
            _SignalTower.BuzzerBlinking(time);
        }

        public override void SwitchOnBuzzerAndRed()
        {
            _SignalTower.SwitchOnBuzzerAndRed();
        }

        /// <summary>
        /// Home runs three steps in order: reconnect the pendulum valve, request lift pins down
        /// (the reason is ignored), then open the PVN22 valve.
        /// </summary>
        public override void Home()
        {
            _pendulumValve.ReConnect();

            string reason;
            SetLiftPin(MovementPosition.Down, out reason);

            OpenValve(ValveType.PVN22, true);
        }

        #endregion

        public override bool SetLiftPin(MovementPosition dirt, out string reason)
        {
            reason = string.Empty;
            return true;
        }

        /// <summary>
        /// Only opening is checked. A close request skips every condition and returns true. Each
        /// refusal is logged, and the reason is returned to the caller.
        /// </summary>
        public override bool SetSlitDoor(bool open, out string reason)
        {
            if (open)
            {
                if (RouteManager.IsATMMode)
                {
                    if (!IsATM)
                    {
                        reason = $"{Module} is not ATM, can not open slit door";
                        LOG.Write(eEvent.ERR_DI, Module, reason);
                        return false;
                    }

                    // In ATM mode, both this chamber and the transfer side must report ATM, and
                    // this chamber is checked first.
                    if (!IsTMATM)
                    {
                        reason = "LoadLock is not ATM, can not open slit door";
                        LOG.Write(eEvent.ERR_DI, Module, reason);
                        return false;
                    }
                }
                else
                {
                    // In vacuum mode, the absolute pressure difference is compared with a
                    // system-wide limit. For example, TM pressure 100 and chamber pressure 0
                    // against a limit of 50 gives 100 > 50, so the open is refused.
                    double maxDifference = SC.GetValue<double>("System.PMTMMaxPressureDifference");
                    if (Math.Abs(TMPressure - ChamberPressure) > maxDifference)
                    {
                        reason = $"{Module} and TM pressure difference exceeds the max limit {maxDifference}, TMPressure:{TMPressure}, {Module}Pressure:{ChamberPressure}";
                        LOG.Write(eEvent.ERR_DI, Module, reason);
                        return false;
                    }
                }
            }

            reason = string.Empty;
            return true;
        }

        #region Methods - Gas, Valve

        /// <summary>
        /// Indices at or above the array length return false without touching hardware. For
        /// example, gasNum 8 is rejected, while gasNum 5 drives GasStick6.
        /// </summary>
        public override bool FlowGas(int gasNum, double val)
        {
            if (_gasLines.Length <= gasNum)
            {
                return false;
            }
            _gasLines[gasNum].Flow(val);
            return true;
        }

        public override bool StopGas(int gasNum)
        {
            if (_gasLines.Length <= gasNum)
            {
                return false;
            }
            _gasLines[gasNum].Stop();
            return true;
        }

        /// <summary>
        /// N2 has its own stick outside the eight-line array, so StopAllGases and TotalGasSetpoint
        /// leave it out.
        /// </summary>
        public override bool FlowN2(double val)
        {
            _gasLineN2.Flow(val);
            return true;
        }

        public override bool StopN2()
        {
            _gasLineN2.Stop();
            return true;
        }

        /// <summary>
        /// Stops the eight process lines only; N2 keeps flowing until StopN2 is called.
        /// </summary>
        public override void StopAllGases()
        {
            foreach (var gas in _gasLines)
                gas.Stop();
        }

        //气动阀
        public override bool TurnPendulumValve(bool on)
        {
            // The pendulum valve wrappers return the valve object's own result, so a refused
            // command reaches the caller as false.
            return _pendulumValve.TurnValve(on);
        }

        public override bool SetPVPressure(float pressure)
        {
            return _pendulumValve.SetPressure(pressure);
        }

        public override bool SetPVPostion(float position)
        {
            return _pendulumValve.SetPosition(position);
        }

        public override float GetPVPosition()
        {
            return _pendulumValve.Position;
        }
        #endregion

        /// <summary>
        /// Because the method is async void, it returns to the caller at the first await, and the
        /// caller cannot wait for it. The on-command follows about one second after the temperature
        /// setpoint. A null chiller skips both calls, but the delay still runs, and an unknown
        /// chiller type does nothing.
        /// </summary>
        public override async void HeatChiller(ChillerType chillerType, double value, double offset)
        {
            switch (chillerType)
            {
                case ChillerType.InnerChiller:
                    _InnerChiller?.SetChillerTemp((float)value, (float)offset);
                    await Task.Delay(1000);
                    _InnerChiller?.SetChillerOnOff(true);
                    break;
                case ChillerType.OuterChiller:
                    _OuterChiller?.SetChillerTemp((float)value, (float)offset);
                    await Task.Delay(1000);
                    _OuterChiller?.SetChillerOnOff(true);
                    break;
                case ChillerType.TopChiller:
                    _TopChiller?.SetChillerTemp((float)value, (float)offset);
                    await Task.Delay(1000);
                    _TopChiller?.SetChillerOnOff(true);
                    break;

                default:
                    break;

            }

        }


        /// <summary>
        /// An unknown chiller type or a null chiller leaves everything unchanged.
        /// </summary>
        public override void OnOffChiller(ChillerType chillerType, bool onoff)
        {
            switch (chillerType)
            {
                case ChillerType.InnerChiller:
                    _InnerChiller?.SetChillerOnOff(onoff);
                    break;

                case ChillerType.OuterChiller:
                    _OuterChiller?.SetChillerOnOff(onoff);
                    break;

                case ChillerType.TopChiller:
                    _TopChiller?.SetChillerOnOff(onoff);
                    break;

                default:
                    break;
                    


            }                      

        }

       

        /// <summary>
        /// The null-conditional call makes this a no-op when no source generator is configured.
        /// </summary>
        public override void SetGeneratorCommunicationMode(int mode)
        {
            _Generator?.SetCommunicationMode(mode);
        }

        /// <summary>
        /// Switching off is never blocked, because the interlock test applies only when on is true.
        /// The driver's reason string is discarded, so callers see only the bool.
        /// </summary>
        public override bool GeneratorPowerOn(bool on)
        {
            if (_Generator == null)
                return false;
            if (on && !IsRFGInterlockOn)
            {
                LOG.Write(eEvent.ERR_PM, Module, "射频电源 Interlock条件不满足");
                return false;
            }

            return _Generator.SetPowerOnOff(on, out _);
            
        }

        /// <summary>
        /// Values within 0.01 of zero send nothing but still return true. Otherwise the cast drops
        /// the fraction, so 150.7 is sent as 150.
        /// </summary>
        public override bool GeneratorSetpower(float val)
        {
            if (_Generator == null)
                return false;
            if (Math.Abs(val) > 0.01)
            {
                _Generator.SetPower((ushort)val);
            }

            return true;
        }

        /// <summary>
        /// The same interlock rule as the source generator applies: only power-on needs
        /// IsRFGInterlockOn.
        /// </summary>
        public override bool GeneratorBiasPowerOn(bool on)
        {
            if (_GeneratorBias == null)
                return false;
            if (on && !IsRFGInterlockOn)
            {
                LOG.Write(eEvent.ERR_PM, Module, "Bias射频电源 Interlock条件不满足");
                return false;
            }

            return _GeneratorBias.SetPowerOnOff(on, out _);
            
        }

        /// <summary>
        /// The same rounding and near-zero skip as GeneratorSetpower apply: 0.005 sends nothing,
        /// and 80.9 sends 80.
        /// </summary>
        public override bool GeneratorBiasSetpower(float val)
        {
            if (_GeneratorBias == null)
                return false;

            if (Math.Abs(val) > 0.01) { 
            _GeneratorBias.SetPower((ushort)val);
            }
            return true;
        }

        /// <summary>
        /// Unlike SetESCClampVoltage, this method does not check the supply for null before calling
        /// it.
        /// </summary>
        public override bool OnOffSetESCHV(bool val)
        {
            
            return _ESCHV.SetPowerOnOff(val);
        }

        public override bool SetWallTCTemperature(float value)
        {
            return _WallTC.RampTemp(value);
        }

        /// <summary>
        /// Returns true whenever a bias generator exists, whatever the driver reports. The reason
        /// it returns is discarded.
        /// </summary>
        public override bool GeneratorBiasSetMatchMode(bool val)
        {
            if (_GeneratorBias == null)
                return false;

            string reason = string.Empty;
            _GeneratorBias.SetMatchingAutoMode(val, out reason);
            return true;
        }

        /// <summary>
        /// The driver's result is not checked, so true means only that a match exists.
        /// </summary>
        public override bool SetMatchPosition(float c1, float c2)
        {
            if (_Match == null)
            {
                return false;
            } 

            string reason = string.Empty;
            _Match.SetMatchPosition(c1, c2, out reason);
            return true;
        }

        /// <summary>
        /// Returns the driver's result for Manual or Auto. Any other mode value returns false
        /// without a call.
        /// </summary>
        public override bool SetMatchWorkMode(MatchWorkMode matchWorkMode)
        {
            if (_Match == null)
            {
                return false;
            }
            if (matchWorkMode == MatchWorkMode.Manual)
                return _Match.SetMatchMode(EnumRfMatchTuneMode.Manual, out var reason);
            else if (matchWorkMode == MatchWorkMode.Auto)
                return _Match.SetMatchMode(EnumRfMatchTuneMode.Auto, out var reason);
            return false;
        }

        /// <summary>
        /// Mirrors SetMatchPosition for the bias match: false only when it is absent.
        /// </summary>
        public override bool SetBiasMatchPosition(float c1, float c2)
        {

            if (_BiasMatch == null)
            {
                return false;
            }

            string reason = string.Empty;
            _BiasMatch.SetMatchPosition(c1, c2, out reason);
            return true;
        }

        /// <summary>
        /// Follows the same mode mapping as SetMatchWorkMode, applied to the bias match.
        /// </summary>
        public override bool SetBiasMatchWorkMode(MatchWorkMode matchWorkMode)
        {
            if (_BiasMatch == null)
            {
                return false;
            }
            if (matchWorkMode == MatchWorkMode.Manual)
                return _BiasMatch.SetMatchMode(EnumRfMatchTuneMode.Manual, out var reason);
            else if (matchWorkMode == MatchWorkMode.Auto)
                return _BiasMatch.SetMatchMode(EnumRfMatchTuneMode.Auto, out var reason);
            return false;
        }

        // jetpm api--------------------

        public override bool SetBiasPulseMode(bool on)
        {
            // The three pulse setters act only on the bias generator. Each returns false when it
            // is absent and otherwise true, without checking the driver's response.
            if (_GeneratorBias == null)
                return false;
            _GeneratorBias.SetPulseMode(on);
            return true;
        }

        public override bool SetBiasPulseRateFreq(int nFreq)
        {
            if (_GeneratorBias == null)
                return false;
            _GeneratorBias.SetPulseRateFreq(nFreq);
            return true;
        }

        public override bool SetDiasPulseDutyCycle(int percentage)
        {
            if (_GeneratorBias == null)
                return false;
            _GeneratorBias.SetPulseDutyCycle(percentage);
            return true;
        }

        /// <summary>
        /// Returns the supply's own result, so a rejected voltage comes back as false.
        /// </summary>
        public override bool SetESCClampVoltage(int nVoltage)
        {
            if (_ESCHV == null)
                return false;
            return _ESCHV.SetOutputVoltage(nVoltage);
        }

        /// <summary>
        /// The conditions are checked in a fixed order, and only the first failing one is logged
        /// before returning false. The log event is ERR_PM for the source generator and ERR_PM_HV
        /// for every other device.
        /// </summary>
        public override bool CheckGeneratorAndHVInterlock(VenusDevice device)
        {
            eEvent evt = device == VenusDevice.PM_Generator ? eEvent.ERR_PM : eEvent.ERR_PM_HV;

            if (!IsLidClosed)
            {
                LOG.Write(evt, Module, $"Cannot Power ON {device} as PM Lid is Open.");
                return false;
            }

            if (!IsVAC)
            {
                LOG.Write(evt, Module, $"Cannot Power ON {device} as PM is not Vacuum.");
                return false;
            }

            if (!IsWaterFlowOk)
            {
                LOG.Write(evt, Module, $"Cannot Power ON {device} as Water Flow is OFF.");
                return false;
            }

            if (!IsRFGInterlockOn)
            {
                LOG.Write(evt, Module, $"Cannot Power ON {device} as Generator Interlock is OFF.");
                return false;
            }

            if (!SourceRFFanInterlock)
            {
                LOG.Write(evt, Module, $"Cannot Power ON {device} as Source RF Fan is OFF.");
                return false;
            }

            if (!SlitDoorClosed)
            {
                LOG.Write(evt, Module, $"Cannot Power ON {device} as Slit Door is open.");
                return false;
            }

            // A wafer must be present only for ESC high voltage and the bias generator. This is
            // checked last, against slot 0 of the module.
            if (device == VenusDevice.PM_ESCHV || device== VenusDevice.PM_Generator_BIAS)
            {
                if (WaferManager.Instance.CheckNoWafer(Module, 0))
                {
                    LOG.Write(evt, Module, $"Cannot Power ON {device} as {Module} has no wafer");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Does nothing when no backside helium device is resolved, instead of throwing.
        /// </summary>
        public override void SetBacksideHeFlow(double flow)
        {

            if (_backsideHe == null)
                return;

            _backsideHe.Flow(flow);
        }
        /// <summary>
        /// Returns false without a device; otherwise it returns the device's own result for the
        /// pressure setpoint.
        /// </summary>
        public override bool SetBacksideHePressure(float mTorr)
        {
            if (_backsideHe == null)
                return false;

            return _backsideHe.SetBacksideHelium(mTorr);
        }

        /// <summary>
        /// Runs in order: open PVN22, flow gas index 5 (GasStick6) at the flow setpoint, open the
        /// pendulum valve, then hand the pressure target to the valve. The step results are not
        /// checked, and the method returns true.
        /// </summary>
        public override bool StartControlPressure(int pressureSetpoint, int flowSetpoint)
        {
            OpenValve(ValveType.PVN22, true);
            FlowGas(5, flowSetpoint);
            TurnPendulumValve(true);
            SetPVPressure(pressureSetpoint);
            return true;
        }

        /// <summary>
        /// Stops gas index 5 and sets the valve position to 1000, then closes PVN22 after 500 ms.
        /// As async void, it returns to the caller before the PVN22 step runs.
        /// </summary>
        public override async void AbortControlPressure()
        {
            FlowGas(5, 0);
            SetPVPostion(1000);
            await Task.Delay(500);
            OpenValve(ValveType.PVN22, false);
        }

        /// <summary>
        /// Opens the slit door before lowering the lift pins and stops at the first failure. The
        /// same reason variable is reused for the second step.
        /// </summary>
        public override bool PreparePlace()
        {
            if (!SetSlitDoor(true, out var reason))
            {
                LOG.Write(eEvent.ERR_PM, Module, "Set Slit Door Open failed:" + reason);
                return false;

            }

            if (!SetLiftPin(MovementPosition.Down, out reason))
            {
                LOG.Write(eEvent.ERR_PM, Module, "Set Lift Pin down failed:" + reason);
                return false;

            }

            return true;
        }

        /// <summary>
        /// Same sequence as PreparePlace, but the lift pins go up so the wafer can be picked.
        /// </summary>
        public override bool PreparePick()
        {
            if (!SetSlitDoor(true, out var reason))
            {
                LOG.Write(eEvent.ERR_PM, Module, "Set Slit Door Open failed:" + reason);
                return false;

            }

            if (!SetLiftPin(MovementPosition.Up, out reason))
            {
                LOG.Write(eEvent.ERR_PM, Module, "Set Lift Pin down failed:" + reason);
                return false;

            }
            return true;
        }


        /// <summary>
        /// Ready for place means the base class reports the door open and the lift pins report
        /// down.
        /// </summary>
        public override bool PreparePlaceIsOK()
        {
            return CheckSlitDoorOpen() && LiftPinIsDown;
        }

        public override bool PreparePickIsOK()
        {
            return CheckSlitDoorOpen() && LiftPinIsUp;
        }

        /// <summary>
        /// The lift pins are lowered before the slit door is closed; if lowering fails, the door is
        /// left as it is.
        /// </summary>
        public override bool EndPlace()
        {
            if (!SetLiftPin(MovementPosition.Down, out var reason))
            {
                LOG.Write(eEvent.ERR_PM, Module, "Set Lift Pin Down failed:" + reason);
                return false;

            }

            if (!SetSlitDoor(false, out reason))
            {
                LOG.Write(eEvent.ERR_PM, Module, "Set Slit Door Close failed:" + reason);
                return false;
            }

            return true;
        }

        /// <summary>
        /// A pick needs only the door closed; the lift pins are not moved.
        /// </summary>
        public override bool EndPick()
        {            
            if (!SetSlitDoor(false, out var reason))
            {
                LOG.Write(eEvent.ERR_PM, Module, "Set Slit Door Close failed:" + reason);
                return false;
            }

            return true;
        }

        public override bool EndPlaceIsOK()
        {
            return CheckSlitDoorClose() && LiftPinIsDown;
        }
        /// <summary>
        /// Completion of a pick is judged on the door state alone, matching EndPick.
        /// </summary>
        public override bool EndPickIsOK()
        {
            return CheckSlitDoorClose() ;
        }

        /// <summary>
        /// Only generators that report power on are switched off, and the pendulum valve is closed
        /// only if it is open. Power-off goes through GeneratorPowerOn(false), so the interlock is
        /// not consulted.
        /// </summary>
        public override void RTCloseEvent()
        {
            if (_Generator?.IsPowerOn == true)
            {
                GeneratorPowerOn(false);
            }

            if (_GeneratorBias?.IsPowerOn == true)
            {
                GeneratorBiasPowerOn(false);
            }

            if (PendulumValveIsOpen())
            {
                TurnPendulumValve(false);
            }
        }

        /// <summary>
        /// Uses a smaller set of checks than CheckGeneratorAndHVInterlock: there is no lid, vacuum,
        /// slit-door or wafer condition. It adds a gas-off check, and the first failing condition
        /// is logged and returns false.
        /// </summary>
        public override bool RFInterlock(VenusDevice device)
        {
            eEvent evt = eEvent.ERR_PM;

            if (!IsWaterFlowOk)
            {
                LOG.Write(evt, Module, $"Cannot Power ON {device} as Water Flow is OFF.");
                return false;
            }

            if (!IsRFGInterlockOn)
            {
                LOG.Write(evt, Module, $"Cannot Power ON {device} as Generator Interlock is OFF.");
                return false;
            }

            if (!SourceRFFanInterlock)
            {
                LOG.Write(evt, Module, $"Cannot Power ON {device} as Source RF Fan is OFF.");
                return false;
            }

            if (GasIsOff())
            {
                LOG.Write(evt, Module, $"Cannot Power ON {device} as Gas is OFF.");
                return false;
            }


            return true;
        }

        /// <summary>
        /// Returns true only after every MFC valve has been reported closed for more than 1000 ms,
        /// measured across repeated calls. Any open valve resets the timer. For example, calls at
        /// 0, 600 and 1200 ms with all valves closed return false, false, then true.
        /// </summary>
        private bool GasIsOff()
        {
            if (IsMfc1ValveOpened || IsMfc2ValveOpened || IsMfc3ValveOpened || IsMfc4ValveOpened ||
                IsMfc5ValveOpened || IsMfc6ValveOpened || IsMfc7ValveOpened || IsMfc8ValveOpened)
            {
                _GasRFStopWatch.Reset();
            }
            else
            {
                if (!_GasRFStopWatch.IsRunning)
                {
                    _GasRFStopWatch.Start();
                }

                if (_GasRFStopWatch.ElapsedMilliseconds > 1000)
                {
                    // Resetting before returning true means the next call starts a fresh 1000 ms
                    // window.
                    _GasRFStopWatch.Reset();
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Runs in order: close valves, power off both generators (turning off bypasses the
        /// interlock test), then open Valve1 and Valve2.
        /// </summary>
        public override void PMInError()
        {
            CloseValves();
            GeneratorPowerOn(false);
            GeneratorBiasPowerOn(false);
            OpenValve(ValveType.Valve1, true);
            OpenValve(ValveType.Valve2, true);
        }
    }
}
