/*
 * Drives one process chamber module by binding the base class's abstract status and command
 * members to concrete valves, sensors, pumps, heater, RF and pressure devices. The constructor
 * looks every device up by "{Module}.<name>" in the device registry and uses configuration values
 * to pick the main pump, turbo pump, RF generator and match classes. It also wires sensor warnings
 * to log-only handlers and publishes analog input values through DATA subscriptions. Status
 * properties read the devices live on each access, and command methods switch them directly.
 * Monitor, when called, runs the scrubber edge check, each numbered gas stick's own monitor, the
 * gauge valve pressure interlock and the heater N2-flow interlock. The only state kept beyond
 * device references is two stopwatches, a gas flag and a scrubber edge trigger.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Device.Unit;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using MECF.Framework.Common.Device.Bases;
using MECF.Framework.Common.Equipment;
using Venus_Core;
using Venus_RT.Devices;
using Venus_RT.Devices.IODevices;

namespace Venus_RT.Devices
{
    /// <summary>
    /// Every override here maps a base-class member onto one device of this module, or onto a short
    /// sequence of device calls. The timing helpers keep their state in fields between calls, so
    /// the results of Monitor, GasIsOff and the heater interlock depend on how often they are
    /// called.
    /// </summary>
    class JetKepler2200APM : JetPMBase
    {
        #region Members

        /// <summary>
        /// Closed is taken from the lid device's OFF feedback, not from a separate closed sensor.
        /// </summary>
        public override bool IsLidClosed => _Lid.OFFFeedback;
        /// <summary>
        /// Closed means the cylinder reports Retract, and CheckSlitDoorOpen treats Extend as open.
        /// Any other cylinder state therefore counts as neither open nor closed.
        /// </summary>
        public override bool IsSlitDoorClosed => _slitDoor.State == CylinderState.Retract;

        public override bool IsPumpRunning => _MainPump.IsRunning;
        /// <summary>
        /// The ISO state is the turbo pumping valve's status. OpenValve switches this valve for the
        /// TMPSRFPumping, PdV2 and LlVlv1to3 valve types.
        /// </summary>
        public override bool IsISOOpen => _TurboPumpPumpingValve.Status;

        public override bool IsTurboPumpRunning => _TurboPump?.IsRunning == true;

        public override bool IsTurboPumpAtSpeed => _TurboPump?.AtSpeed == true;
        public override float TurboPumpSpeed => _TurboPump?.Speed ?? 0;

        /// <summary>
        /// A stopped main pump also counts as an error. For example, IsError false and IsRunning
        /// false give true, so this reads false only while the pump runs without error.
        /// </summary>
        public override bool HasPumpError => _MainPump.IsError || !_MainPump.IsRunning;

        /// <summary>
        /// With no turbo pump resolved, the IsError test gives false but IsTurboPumpRunning is also
        /// false, so this property reads true. A module without a configured turbo pump therefore
        /// always reports a turbo pump error.
        /// </summary>
        public override bool HasTurboPumpError => _TurboPump?.IsError == true || !IsTurboPumpRunning;


        /// <summary>
        /// Sensor-backed flags like this one return the raw IoSensor Value. Several of the same
        /// sensors also raise WarningAction into the log handlers wired at the end of the
        /// constructor.
        /// </summary>
        public override bool IsCDA_OK => _CDAPressure.Value;


        /// <summary>
        /// Fast and soft pumping valve states come from each valve's Status feedback, not from its
        /// commanded SetPoint.
        /// </summary>
        public override bool IsFastPumpOpened => _FastPumpValve.Status;

        public override bool IsSoftPumpOpened => _SoftPumpValve.Status;

        /// <summary>
        /// These eight states feed GasIsOff, where all eight being closed is one of the two ways
        /// gas counts as off.
        /// </summary>
        public override bool IsMfc1ValveOpened => _Mfc1Valve.Status;
        public override bool IsMfc2ValveOpened => _Mfc2Valve.Status;
        public override bool IsMfc3ValveOpened => _Mfc3Valve.Status;
        public override bool IsMfc4ValveOpened => _Mfc4Valve.Status;
        public override bool IsMfc5ValveOpened => _Mfc5Valve.Status;
        public override bool IsMfc6ValveOpened => _Mfc6Valve.Status;
        public override bool IsMfc7ValveOpened => _Mfc7Valve.Status;
        public override bool IsMfc8ValveOpened => _Mfc8Valve.Status;

        /// <summary>
        /// This state decides which pressure CalculationPressure returns. CheckPermanentInterlock
        /// switches the same valve automatically.
        /// </summary>
        public override bool IsGuageValveOpened => _GuageValve.Status;

        public override bool IsATM => _ATM_sw.Value;

        /// <summary>
        /// PVN22 is opened by StartControlPressure and closed by AbortControlPressure. CloseValves
        /// does not touch it.
        /// </summary>
        public override bool PVN22ValveIsOpen => _PVN22Valve.Status;

        public override bool IsVAC => _VAC_sw.Value;

        public override bool IsWaterFlowOk => _Chamber_Water_Flow.Value;

        public override bool IsWLK => _WLK_sw.Value;

        /// <summary>
        /// These interlock flags are plain sensor reads. GeneratorPowerOn,
        /// CheckGeneratorAndHVInterlock and RFInterlock check IsRFGInterlockOn before allowing RF
        /// power.
        /// </summary>
        public override bool IsRFGInterlockOn => _RFG_Interlock.Value;
        public override bool TurboPumpInterlock => _TurboPumpInterlock.Value;
        public override bool SourceRFMatchInterlock => _Source_RF_Match_Interlock.Value;

        /// <summary>
        /// Heater position drives the transfer handshake: Position2 is required before a place or
        /// pick, and Position3 after a place.
        /// </summary>
        public override HighTemperatureHeaterPosition HighTemperatureHeaterPosition => _highTemperatureHeater.CurrentPosition;


        /// <summary>
        /// With the gauge valve open, the pendulum valve's pressure reading is returned; otherwise
        /// the pressure controller's chamber gauge is used. For example, once
        /// CheckPermanentInterlock closes the gauge valve at 260 or more, callers get the chamber
        /// gauge value.
        /// </summary>
        public override double CalculationPressure
        {
            get
            {
                if (_GuageValve.Status)
                {
                    return ProcessPressure;
                }
                else
                {
                    return ChamberPressure;
                }
            }
        }


        /// <summary>
        /// ProcessPressure and PendulumPressure read the same pendulum valve pressure; this one
        /// returns it as a double.
        /// </summary>
        public override double ProcessPressure => _pendulumValve.Pressure;

        /// <summary>
        /// Chamber, foreline and penning readings all come from gauges owned by the pressure
        /// controller device.
        /// </summary>
        public override double ChamberPressure => _pressureController.PressureGauge.Value;

        public override double ForelinePressure => _pressureController.ForelineGauge.Value;
        public override double PenningGuagePressure => _pressureController.PenningGauge.Value;

        /// <summary>
        /// The target is the current chamber gauge reading, not a stored setpoint.
        /// </summary>
        public override double TargetPressure => ChamberPressure;


        public override float ReflectPower => _Generator.ReflectPower;

        public override float ForwardPower => _Generator.ForwardPower;

        /// <summary>
        /// Match tune positions read 0 when no match device was selected in the constructor.
        /// </summary>
        public override float RFMatchC1 => _Match == null ? 0 : _Match.TunePosition1;

        public override float RFMatchC2 => _Match == null ? 0 : _Match.TunePosition2;



        /// <summary>
        /// Each MFC feedback getter looks up the IoMfc by the name "{Module}.MfcGasN" on every read
        /// instead of holding a field. GasIsOff reads all eight and treats values below 1 as no
        /// flow.
        /// </summary>
        public override double MFC1FeedBack
        {
            get
            {
                return DEVICE.GetDevice<IoMfc>($"{Module}.MfcGas1").FeedBack;
            }
        }

        public override double MFC2FeedBack
        {
            get
            {
                return DEVICE.GetDevice<IoMfc>($"{Module}.MfcGas2").FeedBack;
            }
        }

        public override double MFC3FeedBack
        {
            get
            {
                return DEVICE.GetDevice<IoMfc>($"{Module}.MfcGas3").FeedBack;
            }
        }

        public override double MFC4FeedBack
        {
            get
            {
                return DEVICE.GetDevice<IoMfc>($"{Module}.MfcGas4").FeedBack;
            }
        }

        public override double MFC5FeedBack
        {
            get
            {
                return DEVICE.GetDevice<IoMfc>($"{Module}.MfcGas5").FeedBack;
            }
        }

        public override double MFC6FeedBack
        {
            get
            {
                return DEVICE.GetDevice<IoMfc>($"{Module}.MfcGas6").FeedBack;
            }
        }

        public override double MFC7FeedBack
        {
            get
            {
                return DEVICE.GetDevice<IoMfc>($"{Module}.MfcGas7").FeedBack;
            }
        }
        public override double MFC8FeedBack
        {
            get
            {
                return DEVICE.GetDevice<IoMfc>($"{Module}.MfcGas8").FeedBack;
            }
        }
        /// <summary>
        /// This reads the heater's HighTemperatureHighHeaterTemperature, the same property
        /// SetHighTemperatureHeaterTemperature writes. CheckHighTemperatureHeaterInterlock compares
        /// its N2 warning limit against this value.
        /// </summary>
        public override float ChamberTemperature => _highTemperatureHeater.HighTemperatureHighHeaterTemperature;
        public override float PendulumPressure => _pendulumValve.Pressure;

        /// <summary>
        /// Position comes straight from the pendulum valve, the same value GetPVPosition returns.
        /// </summary>
        public override float PendulumPosition => _pendulumValve.Position;


        /// <summary>
        /// Robot transfer is allowed purely on the wafer transfer position switch. PreparePlaceIsOK
        /// and PreparePickIsOK also require this switch.
        /// </summary>
        public override bool IsAllowRobotTransfer => _WaferTransferPosi_sw.Value;

        /// <summary>
        /// Edge trigger for the scrubber OK signal. CheckScrubber feeds it on every pass, so a log
        /// entry is written once per edge rather than on every pass while the scrubber stays bad.
        /// </summary>
        readonly F_TRIG ScrubberTrigger = new F_TRIG();



        public override bool ScrubberIsOK => _ScrubberIsOK.Value;

        /// <summary>
        /// Every device name and configuration key in this class is built from this value as
        /// "{Module}.&lt;name&gt;".
        /// </summary>
        public ModuleName Module { get; }

        /// <summary>
        /// Open means the cylinder reports Extend. An intermediate state makes both this and
        /// CheckSlitDoorClose false.
        /// </summary>
        public override bool CheckSlitDoorOpen()
        {
            return _slitDoor.State == CylinderState.Extend;
        }

        public override bool CheckSlitDoorClose()
        {
            return _slitDoor.State == CylinderState.Retract;
        }

        /// <summary>
        /// Sums FlowSP over the eight numbered gas sticks only; the N2 stick is not included. For
        /// example, sticks set to 100 and 50 with the rest at 0 give 150.
        /// </summary>
        public override double TotalGasSetpoint
        {
            get
            {
                double total = 0;
                foreach (var line in _gasLines)
                {
                    total += line.FlowSP;
                }

                return total;
            }
        }

        /// <summary>
        /// True when any gas stick is out of range; false only when every stick is in range.
        /// With an empty array it would be false, but the constructor always creates 8 sticks.
        /// </summary>
        public override bool HasGasOutOfRange
        {
            get
            {
                foreach (var line in _gasLines)
                {
                    if (line.IsOutOfRange)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Uses the pendulum valve's own open flag. RTCloseEvent and StartControlPressure check it
        /// before switching the valve.
        /// </summary>
        public override bool PendulumValveIsOpen()
        {
            return _pendulumValve.IsOpen;
        }

        /// <summary>
        /// This module always reports bias RF as unavailable.
        /// </summary>
        public override bool IsBiasRFAble()
        {
            return false;
        }
        #endregion

        #region IoDevice

        /// <summary>
        /// All device fields are assigned once in the constructor and are readonly afterwards.
        /// Devices not matched by configuration stay null.
        /// </summary>
        readonly IoCylinder _slitDoor;

        readonly IoValve _SoftPumpValve;
        readonly IoValve _FastPumpValve;
        readonly IoValve _GuageValve;

        readonly IoValve _TurboPumpPumpingValve;
        readonly IoValve _TurboPumpPurgeValve;

        readonly IoValve _Mfc1Valve;
        readonly IoValve _Mfc2Valve;
        readonly IoValve _Mfc3Valve;
        readonly IoValve _Mfc4Valve;
        readonly IoValve _Mfc5Valve;
        readonly IoValve _Mfc6Valve;
        readonly IoValve _Mfc7Valve;
        readonly IoValve _Mfc8Valve;

        /// <summary>
        /// Only some of these sensors have WarningAction handlers. Others, such as the ATM, vacuum
        /// and wafer transfer switches, are only read by the status properties and checks.
        /// </summary>
        readonly IoSensor _ATM_sw;
        readonly IoSensor _CDAPressure;
        readonly IoSensor _N2Pressure_sw;
        readonly IoSensor _VAC_sw;
        readonly IoSensor _WLK_sw;
        readonly IoSensor _TMP_Water_Flow;
        readonly IoSensor _Chamber_Water_Flow;
        readonly IoSensor _Lid_Water_Flow;
        readonly IoSensor _RFG_Interlock;
        readonly IoSensor _Source_RF_Match_Interlock;
        readonly IoSensor _TurboPumpInterlock;
        readonly IoSensor _GasBoxDoor;
        readonly IoSensor _GasBoxPressure;
        readonly IoSensor _GasBoxN2Flow_sw;
        readonly IoSensor _N2PurgePressure_sw;
        readonly IoSensor _WaferTransferPosi_sw;

        /// <summary>
        /// CloseValves closes every valve in this block except PVN22, N2Purge1 and the penning
        /// gauge valve. Those three change only through OpenValve and the methods that call it.
        /// </summary>
        readonly IoValve _PVN21Valve;
        readonly IoValve _PVN22Valve;
        readonly IoValve _PV11Valve;
        readonly IoValve _PV12Valve;
        readonly IoValve _PV21Valve;
        readonly IoValve _PV22Valve;
        readonly IoValve _PV31Valve;
        readonly IoValve _PV32Valve;
        readonly IoValve _PV41Valve;
        readonly IoValve _PV42Valve;
        readonly IoValve _N2Valve;
        readonly IoValve _O2Valve;
        readonly IoValve _PurgeValve;
        readonly IoValve _GasFinalValve;
        readonly IoValve _N2Purge1Valve;
        readonly IoValve _N2Purge2Valve;
        readonly IoValve _PenningGuageValve;

        readonly IoLid _Lid;

        readonly IoSensor _TopShieldCoverClosedAlarm;
        readonly IoSensor _ScrubberIsOK;
        readonly IoSensor _GasDetector1Alarm1;
        readonly IoSensor _GasDetector1Alarm2;
        readonly IoSensor _GasDetector2Alarm1;
        readonly IoSensor _GasDetector2Alarm2;

        /// <summary>
        /// Besides temperature, the heater device provides the position moves and the lift status
        /// used by the transfer methods and HomeIsOK.
        /// </summary>
        readonly IoHighTemperatureHeater _highTemperatureHeater;

        readonly IoHeater _WallTC;

        /// <summary>
        /// Starts as the MainPump device and may be replaced in the constructor by a pump class
        /// chosen from configuration.
        /// </summary>
        readonly PumpBase _MainPump;

        readonly PumpBase _TurboPump;

        private readonly PendulumValve _pendulumValve;

        /// <summary>
        /// Null unless Rf.CommunicationType is 1 and Rf.MFG is 1 or 5. The command methods below
        /// check for null before use.
        /// </summary>
        private readonly RfPowerBase _Generator;
        /// <summary>
        /// Null unless Match.MFG is 3, or Match.CommunicationType is 1 together with Match.MFG 1.
        /// </summary>
        private readonly RfMatchBase _Match;

        /// <summary>
        /// Supplies the chamber, foreline and penning gauges read by the pressure properties and
        /// the interlocks.
        /// </summary>
        readonly IoPressureControl _pressureController;

        readonly IoSwitch _leakCheckMode;

        /// <summary>
        /// Holds eight sticks at indexes 0 to 7, mapped to GasStick1 through GasStick8. The gasNum
        /// argument of FlowGas, PumpGas, PurgeGas and StopGas is this index.
        /// </summary>
        readonly IoGasStick[] _gasLines;

        /// <summary>
        /// The N2 stick is driven only by FlowN2 and StopN2. It is left out of TotalGasSetpoint,
        /// HasGasOutOfRange, Monitor, CloseValves and StopAllGases.
        /// </summary>
        private readonly IoGasStick _gasLineN2;
        /// <summary>
        /// GasIsOff sets this on the call where it reports gas off and clears it on the next call,
        /// so a true result never comes twice in a row.
        /// </summary>
        private bool _GasFlag;
        /// <summary>
        /// Measures how long the gas box N2 flow switch has stayed off while the heater is on. It
        /// is started in the constructor.
        /// </summary>
        Stopwatch _GasBoxN2FlowSwitchStopWatch = new Stopwatch();
        /// <summary>
        /// Times how long the gas-off condition has held, for GasIsOff.
        /// </summary>
        private Stopwatch _GasRFStopWatch = new Stopwatch();
        #endregion

        #region interlock parameter

        /// <summary>
        /// 750 is only the initializer; the constructor replaces it with the configured
        /// PendulumValve.ForelinePressureLimit, read as an integer.
        /// </summary>
        readonly double _foreline_interlock_pressure = 750;

        /// <summary>
        /// Chamber pressure threshold for the gauge valve interlock. The constructor sets it to
        /// 260, and the interlock log states it in Pa.
        /// </summary>
        double processPressureLimit;
        /// <summary>
        /// The last scrubber mode read from configuration, refreshed on each scrubber edge.
        /// </summary>
        ScrubberMode _scrubberMode;

        #endregion

        #region constructor

        /// <summary>
        /// The device lookups come first because the event wiring and DATA subscriptions at the end
        /// dereference the devices resolved above.
        /// </summary>
        public JetKepler2200APM(ModuleName moduleName) : base(moduleName)
        {
            Module = moduleName;

            // get ioDevice
            _Lid = DEVICE.GetDevice<IoLid>(Module + "." + VenusDevice.DO_LED_TOP_LID_OPEN_OR_CLOSE);


            _slitDoor = DEVICE.GetDevice<IoCylinder>(Module + "." + VenusDevice.DO_PM_SLIT_DOOR_OPEN_OR_CLOSE);
            _PVN21Valve = DEVICE.GetDevice<IoValve>(Module + "." + VenusDevice.DO_PVN21_VALVE);
            _PVN22Valve = DEVICE.GetDevice<IoValve>(Module + "." + VenusDevice.DO_PVN22_VALVE);
            _PV11Valve = DEVICE.GetDevice<IoValve>(Module + "." + VenusDevice.DO_PV11_VALVE);
            _PV12Valve = DEVICE.GetDevice<IoValve>(Module + "." + VenusDevice.DO_PV12_VALVE);
            _PV21Valve = DEVICE.GetDevice<IoValve>(Module + "." + VenusDevice.DO_PV21_VALVE);
            _PV22Valve = DEVICE.GetDevice<IoValve>(Module + "." + VenusDevice.DO_PV22_VALVE);
            _PV31Valve = DEVICE.GetDevice<IoValve>(Module + "." + VenusDevice.DO_PV31_VALVE);
            _PV32Valve = DEVICE.GetDevice<IoValve>(Module + "." + VenusDevice.DO_PV32_VALVE);
            _PV41Valve = DEVICE.GetDevice<IoValve>(Module + "." + VenusDevice.DO_PV41_VALVE);
            _PV42Valve = DEVICE.GetDevice<IoValve>(Module + "." + VenusDevice.DO_PV42_VALVE);
            _N2Valve = DEVICE.GetDevice<IoValve>(Module + "." + VenusDevice.DO_N2_VALVE);
            _O2Valve = DEVICE.GetDevice<IoValve>(Module + "." + VenusDevice.DO_O2_VALVE);
            _PurgeValve = DEVICE.GetDevice<IoValve>(Module + "." + VenusDevice.DO_PURGE_VALVE);

            _Mfc1Valve = DEVICE.GetDevice<IoValve>(Module + "." + VenusDevice.DO_MFC1_VALVE);
            _Mfc2Valve = DEVICE.GetDevice<IoValve>(Module + "." + VenusDevice.DO_MFC2_VALVE);
            _Mfc3Valve = DEVICE.GetDevice<IoValve>(Module + "." + VenusDevice.DO_MFC3_VALVE);
            _Mfc4Valve = DEVICE.GetDevice<IoValve>(Module + "." + VenusDevice.DO_MFC4_VALVE);
            _Mfc5Valve = DEVICE.GetDevice<IoValve>(Module + "." + VenusDevice.DO_MFC5_VALVE);
            _Mfc6Valve = DEVICE.GetDevice<IoValve>(Module + "." + VenusDevice.DO_MFC6_VALVE);
            _Mfc7Valve = DEVICE.GetDevice<IoValve>(Module + "." + VenusDevice.DO_MFC7_VALVE);
            _Mfc8Valve = DEVICE.GetDevice<IoValve>(Module + "." + VenusDevice.DO_MFC8_VALVE);

            _GasFinalValve = DEVICE.GetDevice<IoValve>(Module + "." + VenusDevice.DO_MAIN_GAS_VALVE);
            _SoftPumpValve = DEVICE.GetDevice<IoValve>(Module + "." + VenusDevice.DO_SOFT_PUMPING_VALVE);
            _FastPumpValve = DEVICE.GetDevice<IoValve>(Module + "." + VenusDevice.DO_FAST_PUMPING_VALVE);
            _TurboPumpPumpingValve = DEVICE.GetDevice<IoValve>(Module + "." + VenusDevice.DO_TMP_SRF_PUMPING_VALVE);
            _TurboPumpPurgeValve = DEVICE.GetDevice<IoValve>(Module + "." + VenusDevice.DO_TMP_SRF_PURGE_VALVE);
            _GuageValve = DEVICE.GetDevice<IoValve>(Module + "." + VenusDevice.DO_GUAGE_VALVE);

            _N2Purge1Valve = DEVICE.GetDevice<IoValve>(Module + "." + VenusDevice.DO_N2_PURGE1_VALVE);
            _N2Purge2Valve = DEVICE.GetDevice<IoValve>(Module + "." + VenusDevice.DO_N2_PURGE2_VALVE);

            _PenningGuageValve = DEVICE.GetDevice<IoValve>(Module + "." + VenusDevice.DO_PENNING_GUAGE_VALVE);

            _ATM_sw = DEVICE.GetDevice<IoSensor>(Module + ".SensorATMSwitch");
            _N2Pressure_sw = DEVICE.GetDevice<IoSensor>(Module + ".N2PressureOk");
            _VAC_sw = DEVICE.GetDevice<IoSensor>(Module + ".SensorVacSwitch");

            _TMP_Water_Flow = DEVICE.GetDevice<IoSensor>(Module + ".TMPWaterFlowOk");
            _Chamber_Water_Flow = DEVICE.GetDevice<IoSensor>(Module + ".ChamberWaterFlowOk");
            _Lid_Water_Flow = DEVICE.GetDevice<IoSensor>(Module + ".LidWaterFlowOk");
            _WLK_sw = DEVICE.GetDevice<IoSensor>(Module + ".SensorWaterLeakOk");
            _CDAPressure = DEVICE.GetDevice<IoSensor>(Module + ".SensorCDAPressureOk");
            _RFG_Interlock = DEVICE.GetDevice<IoSensor>(Module + ".GeneratorInterlock");
            _Source_RF_Match_Interlock = DEVICE.GetDevice<IoSensor>(Module + ".RFMatchInterlock");
            _TurboPumpInterlock = DEVICE.GetDevice<IoSensor>(Module + ".TurboPumpInterlock");

            _GasBoxDoor = DEVICE.GetDevice<IoSensor>(Module + ".GasBoxDoorSW");
            _GasBoxPressure = DEVICE.GetDevice<IoSensor>(Module + ".GasBoxPressureSW");
            _GasBoxN2Flow_sw = DEVICE.GetDevice<IoSensor>(Module + ".GasBoxN2FlowSwitch");
            _N2PurgePressure_sw = DEVICE.GetDevice<IoSensor>(Module + ".N2PurgePressureSwitch");

            _WallTC = DEVICE.GetDevice<IoHeater>(Module + ".WallHeater");

            _WaferTransferPosi_sw = DEVICE.GetDevice<IoSensor>(Module + ".WaferTransferPosi");

            _TopShieldCoverClosedAlarm = DEVICE.GetDevice<IoSensor>(Module + ".TOPShieldCoverClosedAlarm");
            _ScrubberIsOK = DEVICE.GetDevice<IoSensor>(Module + ".SCRUBBEROK");

            _GasDetector1Alarm1 = DEVICE.GetDevice<IoSensor>(Module + ".GasDetector1Alarm1");
            _GasDetector1Alarm2 = DEVICE.GetDevice<IoSensor>(Module + ".GasDetector1Alarm2");
            _GasDetector2Alarm1 = DEVICE.GetDevice<IoSensor>(Module + ".GasDetector2Alarm1");
            _GasDetector2Alarm2 = DEVICE.GetDevice<IoSensor>(Module + ".GasDetector2Alarm2");

            _CDAPressure = DEVICE.GetDevice<IoSensor>(Module + ".SensorCDAPressureOk");

            _pressureController = DEVICE.GetDevice<IoPressureControl>(Module + "." + VenusDevice.PressureController);
            _leakCheckMode = DEVICE.GetDevice<IoSwitch>(Module + ".LeakCheckModeSwitch");

            // Device names are 1-based, so index 0 gets GasStick1 and index 7 gets GasStick8.
            _gasLines = new IoGasStick[8];
            for (int i = 0; i < 8; i++)
            {
                _gasLines[i] = DEVICE.GetDevice<IoGasStick>(Module + ".GasStick" + (i + 1));
            }

            _gasLineN2 = DEVICE.GetDevice<IoGasStick>(Module + ".GasStickN2");
            _highTemperatureHeater = DEVICE.GetDevice<IoHighTemperatureHeater>(Module + ".HighTemperatureHeater");

            // This default main pump is replaced only when DryPump.CommunicationType is 1 and
            // DryPump.MFG is 1 or 2. With any other combination this device stays in use.
            _MainPump = DEVICE.GetDevice<PumpBase>(Module + "." + VenusDevice.MainPump);
            if (SC.GetValue<int>($"{Module}.DryPump.CommunicationType") == 1) //I/O
            {
                if (SC.GetValue<int>($"{Module}.DryPump.MFG") == 1) //天巡泵
                {
                    _MainPump = DEVICE.GetDevice<SkyPump>($"{Module}.{VenusDevice.Dry_Pump}");
                }
                else if (SC.GetValue<int>($"{Module}.DryPump.MFG") == 2)
                {
                    _MainPump = DEVICE.GetDevice<EdwardsPump>($"{Module}.{VenusDevice.PUMP}");
                }
            }

            // If TurboPump.MFG is not 1, 2 or 3, _TurboPump stays null. The null-conditional calls
            // on it are then skipped, and the status properties above read a stopped pump.
            if (SC.GetValue<int>($"{Module}.TurboPump.MFG") == 1)
            {
                _TurboPump = DEVICE.GetDevice<AdixenTurboPump>($"{Module}.{VenusDevice.TMP}");
            }
            else if (SC.GetValue<int>($"{Module}.TurboPump.MFG") == 2)
            {
                _TurboPump = DEVICE.GetDevice<ShimTurboPump>($"{Module}.{VenusDevice.TURBOPUMP}");
            }
            else if (SC.GetValue<int>($"{Module}.TurboPump.MFG") == 3)
            {
                _TurboPump = DEVICE.GetDevice<EdwardsTurboPump>($"{Module}.{VenusDevice.TURBOPUMP}");
            }


            // The pendulum valve is always resolved, unlike the pumps and RF devices, so pressure
            // methods use it without null checks.
            _pendulumValve = DEVICE.GetDevice<PendulumValve>($"{Module}.{VenusDevice.PENDULUM_VALVE}");

            // CommunicationType 1 must be combined with MFG 1 or 5. Any other pair of values
            // leaves _Generator null.
            if (SC.GetValue<int>($"{Module}.Rf.CommunicationType") == 1 && SC.GetValue<int>($"{Module}.Rf.MFG") == 1)//I/O
            {
                _Generator = DEVICE.GetDevice<AdTecGenerator>($"{Module}.{VenusDevice.Rf}");
            }
            else if (SC.GetValue<int>($"{Module}.Rf.CommunicationType") == 1 && SC.GetValue<int>($"{Module}.Rf.MFG") == 5)
            {
                _Generator = DEVICE.GetDevice<MegaRF>($"{Module}.{VenusDevice.Rf}");
            }

            // The first branch needs communication type 1 with MFG 1. The second branch selects on
            // MFG 3 alone, whatever the communication type.
            if (SC.GetValue<int>($"{Module}.Match.CommunicationType") == 1 && SC.GetValue<int>($"{Module}.Match.MFG") == 1)//I/O
            {
                _Match = DEVICE.GetDevice<AdTecMatch>($"{Module}.{VenusDevice.Match}");
            }
            else if (SC.GetValue<int>($"{Module}.Match.MFG") == 3)
            {
                _Match = DEVICE.GetDevice<RevtechMatch>($"{Module}.{VenusDevice.Match}");
            }


            _foreline_interlock_pressure = SC.GetValue<int>($"{Module}.PendulumValve.ForelinePressureLimit");

            // Stop on a new stopwatch leaves it at zero and not running, so GasIsOff starts timing
            // on its first gas-off call.
            _GasRFStopWatch.Stop();
            processPressureLimit = 260;
            // Because this stopwatch runs from construction, elapsed time builds up until
            // CheckHighTemperatureHeaterInterlock first sees the N2 flow switch on and resets it.
            _GasBoxN2FlowSwitchStopWatch.Start();
            // The lambda runs on each read, so the published value is the gauge's reading at that
            // moment.
            DATA.Subscribe($"{Name}.PenningPressure", () => { return _pressureController.PenningGauge.Value; });
            // Each WarningAction handler wired below only writes a log event. None of them
            // switches valves or changes process state itself.
            _CDAPressure.WarningAction += CDAPressureNotify;
            _TMP_Water_Flow.WarningAction += TMPWATERFLOWNotify;
            _Chamber_Water_Flow.WarningAction += WATERFLOWNotify;
            _Lid_Water_Flow.WarningAction += LIDWATERFLOWNotify;

            _GasDetector1Alarm1.WarningAction += GasDetector1Alarm1;
            _GasDetector1Alarm2.WarningAction += GasDetector1Alarm2;
            _GasDetector2Alarm1.WarningAction += GasDetector2Alarm1;
            _GasDetector2Alarm2.WarningAction += GasDetector2Alarm2;

            _WLK_sw.WarningAction += WATERLEAKNotify;
            _GasBoxDoor.WarningAction += GasBoxDoorNotify;
            _GasBoxPressure.WarningAction += GasBoxPressureNotify;
            _N2PurgePressure_sw.WarningAction += N2PurgePressureNotify;
            _GasBoxN2Flow_sw.WarningAction += GasBoxN2FlowNotify;



            // Analog data subscription
            DATA.Subscribe($"{Name}.PV.PN2_Pressure", () => { return GetAiValue($"{Module}.AI_PN2_Pressure_PV"); });
            // Each key is published under the module Name and reads its AI channel through
            // GetAiValue on demand, not at construction.
            DATA.Subscribe($"{Name}.PV.MFC1_Pressure", () => { return GetAiValue($"{Module}.AI_MFC1_Pressure_PV"); });
            DATA.Subscribe($"{Name}.PV.MFC2_Pressure", () => { return GetAiValue($"{Module}.AI_MFC2_Pressure_PV"); });
            DATA.Subscribe($"{Name}.PV.MFC3_Pressure", () => { return GetAiValue($"{Module}.AI_MFC3_Pressure_PV"); });
            DATA.Subscribe($"{Name}.PV.MFC4_Pressure", () => { return GetAiValue($"{Module}.AI_MFC4_Pressure_PV"); });
            DATA.Subscribe($"{Name}.PV.MFC5_Pressure", () => { return GetAiValue($"{Module}.AI_MFC5_Pressure_PV"); });
            DATA.Subscribe($"{Name}.PV.MFC6_Pressure", () => { return GetAiValue($"{Module}.AI_MFC6_Pressure_PV"); });
            DATA.Subscribe($"{Name}.PV.MFC7_Pressure", () => { return GetAiValue($"{Module}.AI_MFC7_Pressure_PV"); });
            DATA.Subscribe($"{Name}.PV.MFC8_Pressure", () => { return GetAiValue($"{Module}.AI_MFC8_Pressure_PV"); });
            DATA.Subscribe($"{Name}.PV.N2_Purge_Pressure", () => { return GetAiValue($"{Module}.AI_N2_Purge_Pressure_PV"); });
            DATA.Subscribe($"{Name}.PV.Gasbox_Pressure", () => { return GetAiValue($"{Module}.AI_Gasbox_Pressure_PV"); });
            DATA.Subscribe($"{Name}.PV.TMP-SRF_Water_Flow", () => { return GetAiValue($"{Module}.AI_TMP-SRF_Water_Flow_PV"); });
            DATA.Subscribe($"{Name}.PV.CHB_Water_Flow", () => { return GetAiValue($"{Module}.AI_CHB_Water_Flow_PV"); });
            DATA.Subscribe($"{Name}.PV.LID_Water_Flow", () => { return GetAiValue($"{Module}.AI_LID_Water_Flow_PV"); });
        }

        /// <summary>
        /// Runs when the CDA pressure sensor raises WarningAction and logs an ERR_UTILITY event for
        /// this module.
        /// </summary>
        void CDAPressureNotify()
        {
            LOG.Write(eEvent.ERR_UTILITY, Module, "CDA Pressure Abnormal");
        }

        void TMPWATERFLOWNotify()
        {
            LOG.Write(eEvent.ERR_TMP_WATER_FLOW, Module, "TMP Water Flow Abnormal");
        }

        void LIDWATERFLOWNotify()
        {
            LOG.Write(eEvent.ERR_LID_WATER_FLOW, Module, "LID Water Flow Abnormal");
        }

        /// <summary>
        /// Detector 1 alarms both use ERR_GAS_DETECTOR_1, and detector 2 alarms both use
        /// ERR_GAS_DETECTOR_2. Only the message text tells alarm 1 from alarm 2.
        /// </summary>
        void GasDetector1Alarm1()
        {
            LOG.Write(eEvent.ERR_GAS_DETECTOR_1, Module, "H2 Detector1 Alarm1");
        }

        void GasDetector1Alarm2()
        {
            LOG.Write(eEvent.ERR_GAS_DETECTOR_1, Module, "H2 Detector1 Alarm2");
        }

        void GasDetector2Alarm1()
        {
            LOG.Write(eEvent.ERR_GAS_DETECTOR_2, Module, "NH3 Detector2 Alarm1");
        }

        void GasDetector2Alarm2()
        {
            LOG.Write(eEvent.ERR_GAS_DETECTOR_2, Module, "NH3 Detector2 Alarm2");
        }

        /// <summary>
        /// The reaction is chosen by the WaterFlowMode configuration value, read fresh at each
        /// warning, and each mode writes a different event. A configured value outside the three
        /// listed modes logs nothing.
        /// </summary>
        void WATERFLOWNotify()
        {
            //报警操作工艺继续
            //报警操作立即停止工艺
            //报警操作当前工艺手动暂停，后续工艺不再进行。
            switch ((WaterFlowMode)SC.GetValue<int>($"{Module}.WaterFlowMode"))
            {
                case WaterFlowMode.EQP_Alarm_ProcessNoAction:
                    LOG.Write(eEvent.ERR_PM_WATER_FLOW, Module, "Chamber Water Flow Abnormal");
                    break;
                case WaterFlowMode.EQP_Alarm_ImmediatelyPause:
                    LOG.Write(eEvent.ERR_ABORT_DUE_TO_WATERFLOW, Module, "Chamber Water Flow Abnormal,立即停止工艺");
                    break;
                case WaterFlowMode.EQP_Alarm_ProcedePauseAfter:
                    LOG.Write(eEvent.ERR_PAUSE_AFTER_DUE_TO_WATERFLOW, Module,
                        "Chamber Water Flow Abnormal,继续当前工艺，后续工艺不再进行");
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Called from the water leak sensor's warning; IsWLK reads the same sensor directly.
        /// </summary>
        void WATERLEAKNotify()
        {
            LOG.Write(eEvent.ERR_WATER_LEAK, Module, "Water Leak");
        }

        void GasBoxDoorNotify()
        {
            LOG.Write(eEvent.WARN_GAS_BOX_DOOR_SW, Module, "Gas Box Door SW Abnormal");
        }

        void GasBoxPressureNotify()
        {
            LOG.Write(eEvent.WARN_GAS_BOX_PRESSURE, Module, "Gas Box Pressure Abnormal");
        }

        void N2PurgePressureNotify()
        {
            LOG.Write(eEvent.WARN_N2_PURGE_PRESSURE, Module, "N2 Purge Pressure Abnormal");
        }

        void GasBoxN2FlowNotify()
        {
            LOG.Write(eEvent.ERR_GAS_BOX_N2_FLOW, Module, "Gas Box N2 Flow Abnormal");
        }

        /// <summary>
        /// Closes the listed valves and stops all eight gas sticks first. When delayTime is given,
        /// it then waits that many milliseconds before closing the final gas and purge valves, so
        /// those two stay open for the delay. As an async void method, the caller resumes at the
        /// await and cannot wait for or catch the delayed part. The messages returned by TurnValve
        /// are ignored.
        /// </summary>
        public override async void CloseValves(int? delayTime = null)
        {
            _PVN21Valve.TurnValve(false, out var msg);

            _PV11Valve.TurnValve(false, out msg);
            _PV12Valve.TurnValve(false, out msg);

            _PV21Valve.TurnValve(false, out msg);
            _PV22Valve.TurnValve(false, out msg);

            _PV31Valve.TurnValve(false, out msg);
            _PV32Valve.TurnValve(false, out msg);

            _PV41Valve.TurnValve(false, out msg);
            _PV42Valve.TurnValve(false, out msg);

            _SoftPumpValve.TurnValve(false, out msg);
            _FastPumpValve.TurnValve(false, out msg);


            _TurboPumpPurgeValve.TurnValve(false, out msg);

            _N2Valve.TurnValve(false, out msg);
            _O2Valve.TurnValve(false, out msg);
            _N2Purge2Valve.TurnValve(false, out msg);
            _FastPumpValve.TurnValve(false, out msg);

            _Mfc1Valve.TurnValve(false, out msg);
            _Mfc2Valve.TurnValve(false, out msg);
            _Mfc3Valve.TurnValve(false, out msg);
            _Mfc4Valve.TurnValve(false, out msg);
            _Mfc5Valve.TurnValve(false, out msg);
            _Mfc6Valve.TurnValve(false, out msg);
            _Mfc7Valve.TurnValve(false, out msg);
            _Mfc8Valve.TurnValve(false, out msg);

            foreach (var gas in _gasLines)
            {
                gas.Stop();
            }

            // Null means no wait, and the method then finishes before returning. For example,
            // delayTime 2000 keeps the final gas and purge valves open about two seconds after the
            // sticks stop.
            if (delayTime != null)
            {
                await Task.Delay(delayTime.Value);
            }

            _GasFinalValve.TurnValve(false, out msg);
            _PurgeValve.TurnValve(false, out msg);
        }

        /// <summary>
        /// The null-conditional call does nothing when no main pump is resolved. The same holds for
        /// the turbo pump below.
        /// </summary>
        public override void TurnDryPump(bool on)
        {
            _MainPump?.SetPumpOnOff(on);
        }

        public override void TurnTurboPump(bool on)
        {
            _TurboPump?.SetPumpOnOff(on);
        }

        /// <summary>
        /// Several ValveType names switch the same physical valve; for example, PcV2, SoftPump and
        /// SoftPumpVlv_1 all switch the soft pump valve. ValveType values without a case are
        /// ignored, and the TurnValve message is discarded.
        /// </summary>
        public override void OpenValve(ValveType vlvType, bool on)
        {
            switch (vlvType)
            {
                case ValveType.PVN21:
                    _PVN21Valve.TurnValve(on, out _);
                    break;

                case ValveType.PVN22:
                    _PVN22Valve.TurnValve(on, out _);
                    break;

                case ValveType.PV11:
                    _PV11Valve.TurnValve(on, out _);
                    break;

                case ValveType.PV12:
                    _PV12Valve.TurnValve(on, out _);
                    break;

                case ValveType.PV21:
                    _PV21Valve.TurnValve(on, out _);
                    break;

                case ValveType.PV22:
                    _PV22Valve.TurnValve(on, out _);
                    break;

                case ValveType.PV31:
                    _PV31Valve.TurnValve(on, out _);
                    break;

                case ValveType.PV32:
                    _PV32Valve.TurnValve(on, out _);
                    break;

                case ValveType.PV41:
                    _PV41Valve.TurnValve(on, out _);
                    break;

                case ValveType.PV42:
                    _PV42Valve.TurnValve(on, out _);
                    break;

                case ValveType.N2:
                    _N2Valve.TurnValve(on, out _);
                    break;

               
                case ValveType.Purge:
                    _PurgeValve.TurnValve(on, out _);
                    break;

                case ValveType.FinalGas:
                    _GasFinalValve.TurnValve(on, out _);
                    break;

                case ValveType.PcV2:
                case ValveType.SoftPump:
                case ValveType.SoftPumpVlv_1:
                    _SoftPumpValve.TurnValve(on, out _);
                    break;

                case ValveType.PcV1:
                case ValveType.FastPump:
                case ValveType.FastPumpVlv_1:
                    _FastPumpValve.TurnValve(on, out _);
                    break;
                case ValveType.PdV2:
                case ValveType.TMPSRFPumping:
                case ValveType.LlVlv1to3:
                    _TurboPumpPumpingValve.TurnValve(on, out _);
                    break;

                case ValveType.TurboPumpPurge:
                case ValveType.TMPSRFPurge:
                    _TurboPumpPurgeValve.TurnValve(on, out _);
                    break;

                case ValveType.PressureGuage:
                    _GuageValve.TurnValve(on, out _);
                    break;
                case ValveType.MFC1:
                    _Mfc1Valve.TurnValve(on, out _);
                    break;
                case ValveType.MFC2:
                    _Mfc2Valve.TurnValve(on, out _);
                    break;
                case ValveType.MFC3:
                    _Mfc3Valve.TurnValve(on, out _);
                    break;
                case ValveType.MFC4:
                    _Mfc4Valve.TurnValve(on, out _);
                    break;
                case ValveType.MFC5:
                    _Mfc5Valve.TurnValve(on, out _);
                    break;
                case ValveType.MFC6:
                    _Mfc6Valve.TurnValve(on, out _);
                    break;
                case ValveType.MFC7:
                    _Mfc7Valve.TurnValve(on, out _);
                    break;
                case ValveType.MFC8:
                    _Mfc8Valve.TurnValve(on, out _);
                    break;

                case ValveType.O2:
                    _O2Valve.TurnValve(on, out _);
                    break;
                case ValveType.N2Purge1:
                    _N2Purge1Valve.TurnValve(on, out _);
                    break;
                case ValveType.N2Purge2:
                    _N2Purge2Valve.TurnValve(on, out _);
                    break;
                case ValveType.PenningGuage:
                    _PenningGuageValve.TurnValve(on, out _);
                    break;
            }
        }

        /// <summary>
        /// Each pass runs, in order: the scrubber edge check, each numbered gas stick's own
        /// Monitor, the gauge valve pressure interlock, then the heater N2-flow interlock.
        /// </summary>
        public override void Monitor()
        {
            CheckScrubber();
            foreach (var line in _gasLines)
            {
                line.Monitor();
            }

            CheckPermanentInterlock();
            CheckHighTemperatureHeaterInterlock();
        }

        private void CheckScrubber()
        {
            // The trigger input is refreshed on every pass. Q is true only on the pass where the
            // trigger detects its edge, so the mode is read and one log line is written per
            // transition.
            ScrubberTrigger.CLK = ScrubberIsOK;
            if (ScrubberTrigger.Q)
            {
                // The mode is read at each edge. A configured mode other than the three listed
                // writes nothing.
                _scrubberMode = (ScrubberMode)SC.GetValue<int>($"{Module}.ScrubberMode");
                switch (_scrubberMode)
                {
                    case ScrubberMode.Notify:
                        LOG.Write(eEvent.WARN_NOTIFY_SCRUBBER_IS_NOT_OK, Module, $"{Module} Scrubber Warning");
                        break;
                    case ScrubberMode.Alarm_Pause:
                        LOG.Write(eEvent.WARN_PAUSE_SCRUBBER_IS_NOT_OK, Module,
                            $"{Module} Scrubber Alarm,Stop Process if Processing,Switch to Offline");
                        break;
                    case ScrubberMode.Alarm:
                        LOG.Write(eEvent.WARN_CONTINUE_SCRUBBER_IS_NOT_OK, Module,
                            $"{Module} Scrubber Alarm,Continue Process if Processing,Switch to Offline");
                        break;
                }
            }
        }

        /// <summary>
        /// Acts only while the heater is on. If the gas box N2 flow switch stays off for more than
        /// 10 s, the heater setpoint is lowered to the configured N2 warning limit.
        /// </summary>
        private void CheckHighTemperatureHeaterInterlock()
        {
            if (!_highTemperatureHeater.HighTemperatureHeaterIsOn)
            {
                return;
            }

            // The switch being on resets and stops the watch. The switch being off starts it or
            // lets it keep running, so the watch measures continuous off time.
            if (_GasBoxN2Flow_sw.Value)
            {
                _GasBoxN2FlowSwitchStopWatch.Reset();
            }
            else
            {
                _GasBoxN2FlowSwitchStopWatch.Start();
            }

            // For example, with the switch off for 10.2 s and the heater on, ElapsedMilliseconds
            // is 10200 and the watch is running, so this block runs. The reset means the next off
            // pass restarts timing, so the cooldown repeats about every 10 s while the switch
            // stays off.
            if (_GasBoxN2FlowSwitchStopWatch.ElapsedMilliseconds > 10000 && _GasBoxN2FlowSwitchStopWatch.IsRunning)
            {
                _GasBoxN2FlowSwitchStopWatch.Reset();
                double limit = SC.GetValue<double>($"{Module}.HighTemperatureHeater.N2WarningTemperatureLimit");
                // The setpoint only ever goes down here, and the limit is truncated to int. For
                // example, a limit of 450.7 with ChamberTemperature 500 sets 450.
                if (limit < ChamberTemperature)
                {
                    SetHighTemperatureHeaterTemperature((int)limit);
                    LOG.Write(eEvent.ERR_CLOSE_DUE_TO_PRESSURE, Module,
                        $"Gas Box N2 Flow Trigger Warning,HighTemperatureHeater Cool Down to {limit} ℃,Current Purge N2 Flow {_highTemperatureHeater.HighTemperatureHeaterN2Flow}");
                }
            }
        }

        /// <summary>
        /// Runs on every Monitor pass, with the threshold at processPressureLimit and no
        /// hysteresis. At or above the limit, a gauge valve commanded open is closed; below it, a
        /// valve commanded closed is reopened. Both tests use SetPoint, the commanded state, not
        /// the Status feedback. For example, 300 with SetPoint true closes the valve, and a later
        /// reading of 259.9 reopens it.
        /// </summary>
        protected override void CheckPermanentInterlock()
        {
            // Pressure interlock, guage closed directly.
            if (ChamberPressure >= processPressureLimit && _GuageValve.SetPoint)
            {
                _GuageValve.TurnValve(false, out var msg);
                LOG.Write(eEvent.ERR_INTERLOCK_DUE_TO_PRESSURE, Module,
                    $"Process pressure:{ChamberPressure} exceed {processPressureLimit} Pa, Guage Valve (DO-31) closed automaticlly.");
            }

            if (ChamberPressure < processPressureLimit && !_GuageValve.SetPoint)
            {
                _GuageValve.TurnValve(true, out var msg);
                LOG.Write(eEvent.ERR_INTERLOCK_DUE_TO_PRESSURE, Module,
                    $"Process pressure:{ChamberPressure} less than {processPressureLimit} Pa, Guage Valve (DO-31) open automaticlly.");
            }
        }

        /// <summary>
        /// When the foreline pressure is above the limit, it is checked again after 500 ms. If it
        /// is not then below the limit, the pendulum, turbo purge and turbo pumping valves are all
        /// closed, provided any of them is open or commanded open. The caller returns at the delay,
        /// because the method is async void.
        /// </summary>
        public override async void CheckIdleInterlock(int delaytime)
        {
            if (ForelinePressure > _foreline_interlock_pressure)
            {
                await Task.Delay(500);
                // Example with a limit of 750: 760 and then 740 after the wait returns here. 760
                // and then 750 goes on to close the valves, because equal is not below.
                if (ForelinePressure < _foreline_interlock_pressure)
                    return;

                // pendulum and PV6 PV7 must be closed
                if (_TurboPumpPumpingValve.SetPoint || _TurboPumpPurgeValve.SetPoint || _pendulumValve.IsOpen)
                {
                    _pendulumValve.TurnValve(false);
                    _TurboPumpPurgeValve.TurnValve(false, out var msg2);
                    _TurboPumpPumpingValve.TurnValve(false, out msg2);
                    LOG.Write(eEvent.ERR_CLOSE_DUE_TO_PRESSURE, Module,
                        $"Foreline pressure:{ForelinePressure} exceed {_foreline_interlock_pressure} Pa, Pendulum valve & PV6 & PV7 closed automaticlly.");
                }
            }

            // This check also runs when the foreline is within limits. A pendulum valve left open
            // while the turbo pumping valve is commanded closed is closed.
            if (!_TurboPumpPumpingValve.SetPoint && _pendulumValve.IsOpen)
            {
                _pendulumValve.TurnValve(false);
                LOG.Write(eEvent.ERR_CLOSE_DUE_TO_PRESSURE, Module,
                    $"ISO Valve Closed, Pendulum valve  closed automaticlly.");
            }
        }

        #region public function

        /// <summary>
        /// Asks each resolved device to reconnect and skips null ones. No valve, pump or position
        /// state is commanded here.
        /// </summary>
        public override void Home()
        {
            _Generator?.ReConnect();
            _Match?.ReConnect();
            _MainPump?.ReConnect();
            _TurboPump?.ReConnect();
            _pendulumValve?.ReConnect();
        }

        /// <summary>
        /// Checks run in order and the first failure is reported: slit door closed, then heater
        /// lift OK, then the pendulum valve NoCheck configuration flag, which must be false. reason
        /// is empty only on success.
        /// </summary>
        public override bool HomeIsOK(out string reason)
        {
            if (!IsSlitDoorClosed)
            {
                reason = "Door is not Close";
                return false;
            }

            if (!_highTemperatureHeater.LiftIsOK())
            {
                reason = "HighTemperatureHeater Lift is not OK";
                return false;
            }

            if (SC.GetValue<bool>($"{Module}.{VenusDevice.PendulumValve}.NoCheck"))
            {
                reason = "PendulumValve No Check is not Close";
                return false;
            }
            reason = "";
            return true;
        }
        /// <summary>
        /// gasNum is the zero-based stick index. For example, 7 drives GasStick8, while 8 returns
        /// false without acting.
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

        /// <summary>
        /// For indexes 0 to 3, the line's PV valve (PV12, PV22, PV32 or PV42) is opened first;
        /// indexes 4 to 7 switch no PV valve. The stick is then set to Pump and N2Purge2 is opened.
        /// </summary>
        public override bool PumpGas(int gasNum)
        {
            if (_gasLines.Length <= gasNum)
            {
                return false;
            }

            switch (gasNum)
            {
                case 0:
                    OpenValve(ValveType.PV12, true);
                    break;
                case 1:
                    OpenValve(ValveType.PV22, true);
                    break;
                case 2:
                    OpenValve(ValveType.PV32, true);
                    break;
                case 3:
                    OpenValve(ValveType.PV42, true);
                    break;
            }

            _gasLines[gasNum].Pump();
            OpenValve(ValveType.N2Purge2, true);
            return true;
        }

        /// <summary>
        /// Takes the same stick and PV valve steps as PumpGas, including the stick's Pump call, but
        /// opens PVN21 instead of N2Purge2 at the end.
        /// </summary>
        public override bool PurgeGas(int gasNum)
        {
            if (_gasLines.Length <= gasNum)
            {
                return false;
            }

            switch (gasNum)
            {
                case 0:
                    OpenValve(ValveType.PV12, true);
                    break;
                case 1:
                    OpenValve(ValveType.PV22, true);
                    break;
                case 2:
                    OpenValve(ValveType.PV32, true);
                    break;
                case 3:
                    OpenValve(ValveType.PV42, true);
                    break;
            }

            _gasLines[gasNum].Pump();
            OpenValve(ValveType.PVN21, true);
            return true;
        }

        /// <summary>
        /// Stops one numbered stick by index, with the same range check as FlowGas. No valves are
        /// touched.
        /// </summary>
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
        /// Always returns true, since the N2 stick's result is not checked.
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
        /// Stops only the eight numbered sticks; the N2 stick needs StopN2.
        /// </summary>
        public override void StopAllGases()
        {
            foreach (var gas in _gasLines)
            {
                gas.Stop();
            }
        }


        public override bool TurnPendulumValve(bool on)
        {
            return _pendulumValve.TurnValve(on);
        }

        /// <summary>
        /// The float setpoint goes straight to the pendulum valve, and the valve's result is
        /// returned.
        /// </summary>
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

        /// <summary>
        /// Does nothing when no generator was selected in the constructor.
        /// </summary>
        public override void SetGeneratorCommunicationMode(int mode)
        {
            _Generator?.SetCommunicationMode(mode);
        }

        /// <summary>
        /// Interlock checks apply only when turning on: the generator interlock sensor first, then
        /// the top shield cover sensor, which must read true. Turning off always reaches the
        /// generator. Returns false when there is no generator or a check fails; otherwise it
        /// returns the generator's own result.
        /// </summary>
        public override bool GeneratorPowerOn(bool on)
        {
            if (_Generator == null)
            {
                return false;
            }

            if (on && !IsRFGInterlockOn)
            {
                LOG.Write(eEvent.WARN_RF, Module, "射频电源 Interlock条件不满足");
                return false;
            }
            if (on && !_TopShieldCoverClosedAlarm.Value)
            {
                LOG.Write(eEvent.ERR_RF, Module, "DI-21 Top Shield Cover closed alarm,射频条件不满足");
                return false;
            }

            return _Generator.SetPowerOnOff(on, out var msg);
        }

        /// <summary>
        /// Values within 0.01 of zero are not sent, but the method still returns true. Other values
        /// are cast to ushort and back to float, which drops the fraction, so 150.7 is sent as 150.
        /// </summary>
        public override bool GeneratorSetpower(float val)
        {
            if (_Generator == null)
            {
                return false;
            }

            if (Math.Abs(val) > 0.01)
            {
                _Generator.SetPower((float)(ushort)val);
            }

            return true;
        }

        /// <summary>
        /// Forwards to the wall heater's ramp and returns its result.
        /// </summary>
        public override bool SetWallTCTemperature(float value)
        {
            return _WallTC.RampTemp(value);
        }

        /// <summary>
        /// Returns true whenever a match exists. The error text the device returns is not examined.
        /// </summary>
        public override bool SetMatchPosition(float c1, float c2)
        {
            if (_Match == null)
            {
                return false;
            }
            string error = string.Empty;
            _Match.SetMatchPosition(c1, c2, out error);
            return true;
        }

        /// <summary>
        /// Maps Auto and Manual onto the match's tune modes and returns the device's result. Any
        /// other mode, or no match device, returns false.
        /// </summary>
        public override bool SetMatchWorkMode(MatchWorkMode matchWorkMode)
        {
            if (_Match == null)
            {
                return false;
            }

            if (matchWorkMode == MatchWorkMode.Auto)
            {
                return _Match.SetMatchMode(EnumRfMatchTuneMode.Auto, out string errorMsg);
            }
            else if (matchWorkMode == MatchWorkMode.Manual)
            {
                return _Match.SetMatchMode(EnumRfMatchTuneMode.Manual, out string errorMsg);
            }

            return false;
        }

        /// <summary>
        /// Checks the lid, vacuum switch, chamber water flow, generator interlock and the base's
        /// SlitDoorClosed, in that order. The first failure is logged and returns false. The event
        /// is ERR_RF for GENERATOR and ERR_HV for any other device.
        /// </summary>
        public override bool CheckGeneratorAndHVInterlock(VenusDevice device)
        {
            eEvent error = device == VenusDevice.GENERATOR ? eEvent.ERR_RF : eEvent.ERR_HV;
            if (!IsLidClosed)
            {
                LOG.Write(error, Module, $"Cannot Power ON {device} as PM Lid is Open.");
                return false;
            }

            if (!IsVAC)
            {
                LOG.Write(error, Module, $"Cannot Power ON {device} as PM is not Vacuum.");
                return false;
            }

            if (!IsWaterFlowOk)
            {
                LOG.Write(error, Module, $"Cannot Power ON {device} as Water Flow is OFF.");
                return false;
            }

            if (!IsRFGInterlockOn)
            {
                LOG.Write(error, Module, $"Cannot Power ON {device} as Generator Interlock is OFF.");
                return false;
            }

            if (!SlitDoorClosed)
            {
                LOG.Write(error, Module, $"Cannot Power ON {device} as Slit Door is open.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Opens the purge and PVN22 valves, closes the final gas valve, and opens the turbo
        /// pumping valve. It opens the pendulum valve only if it is closed, then sets the pendulum
        /// pressure setpoint. Returns true without checking any valve or setpoint result.
        /// </summary>
        public override bool StartControlPressure(int pressureSetpoint, int flowSetpoint)
        {
            //震荡泵打开 N22和PV3阀门打开。
            OpenValve(ValveType.Purge, true);
            OpenValve(ValveType.PVN22, true);
            OpenValve(ValveType.FinalGas, false);

            OpenValve(ValveType.TMPSRFPumping, true);

            if (!_pendulumValve.IsOpen)
            {
                TurnPendulumValve(true);
            }

            SetPVPressure(pressureSetpoint);
          

            return true;
        }

        /// <summary>
        /// Closes PVN22, keeps the turbo pumping and pendulum valves open, then closes the purge
        /// valve. Task.Delay(0) returns an already completed task, so the await continues at once
        /// and the purge valve closes within the same call.
        /// </summary>
        public override async void AbortControlPressure()
        {
            //PV3阀门关闭，N22阀门关闭。
            OpenValve(ValveType.PVN22, false);

            //Foreline Vent Purge
            OpenValve(ValveType.TMPSRFPumping, true);
            TurnPendulumValve(true);
            await Task.Delay(0);
            OpenValve(ValveType.Purge, false);   
        }

        public override bool HighTemperatureHeaterGotoPosition(
            HighTemperatureHeaterPosition highTemperatureHeaterPosition)
        {
            return _highTemperatureHeater.GotoPosition(highTemperatureHeaterPosition);
        }

        /// <summary>
        /// Writes the heater setpoint property directly and always returns true.
        /// CheckHighTemperatureHeaterInterlock uses this method for its cooldown.
        /// </summary>
        public override bool SetHighTemperatureHeaterTemperature(int temperature)
        {
            _highTemperatureHeater.HighTemperatureHighHeaterTemperature = temperature;
            return true;
        }

        public override bool SetHighTemperatureHeaterRatio(int ratio)
        {
            _highTemperatureHeater.HighTemperatureHeaterRatio = ratio;
            return true;
        }

        /// <summary>
        /// Both place and pick are prepared by moving the heater to Position2.
        /// </summary>
        public override bool PreparePlace()
        {
            return _highTemperatureHeater.GotoPosition(HighTemperatureHeaterPosition.Position2);
        }

        public override bool PreparePick()
        {
            return _highTemperatureHeater.GotoPosition(HighTemperatureHeaterPosition.Position2);
        }

        /// <summary>
        /// Ready only when the heater reports Position2 and the wafer transfer switch is on.
        /// PreparePickIsOK uses the same test.
        /// </summary>
        public override bool PreparePlaceIsOK()
        {
            return _highTemperatureHeater.CurrentPosition == HighTemperatureHeaterPosition.Position2 &&
                   _WaferTransferPosi_sw.Value;
        }

        public override bool PreparePickIsOK()
        {
            return _highTemperatureHeater.CurrentPosition == HighTemperatureHeaterPosition.Position2 &&
                   _WaferTransferPosi_sw.Value;
        }

        /// <summary>
        /// After a place, the heater moves to Position3. If the move fails, this logs and returns
        /// false, and EndPlaceIsOK waits for Position3.
        /// </summary>
        public override bool EndPlace()
        {
            if (!_highTemperatureHeater.GotoPosition(HighTemperatureHeaterPosition.Position3))
            {
                LOG.Write(eEvent.ERR_EQUIPMENT, Module,"Set High Temperature Heater To Position2 failed");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Nothing is moved after a pick; EndPickIsOK judges completion by the slit door being
        /// retracted.
        /// </summary>
        public override bool EndPick()
        {
            return true;
        }

        public override bool EndPlaceIsOK()
        {
            return _highTemperatureHeater.CurrentPosition == HighTemperatureHeaterPosition.Position3;
        }

        public override bool EndPickIsOK()
        {
            return CheckSlitDoorClose();
        }

        /// <summary>
        /// Switches generator power off if a generator exists and is on, then closes the pendulum
        /// valve if it is open.
        /// </summary>
        public override void RTCloseEvent()
        {
            if (_Generator != null && _Generator.IsPowerOn)
            {
                GeneratorPowerOn(false);
            }

            if (PendulumValveIsOpen() == true)
            {
                TurnPendulumValve(false);
            }
        }

        /// <summary>
        /// Checks chamber water flow, the generator interlock and the gas state, in that order; the
        /// first failure is logged and returns false. Because GasIsOff keeps timing state, repeated
        /// calls can give different results for the same inputs.
        /// </summary>
        public override bool RFInterlock(VenusDevice device)
        {
            eEvent error = eEvent.ERR_RF;

            if (!IsWaterFlowOk)
            {
                LOG.Write(error, Module, $"Cannot Power ON {device} as Water Flow is OFF.");
                return false;
            }

            if (!IsRFGInterlockOn)
            {
                LOG.Write(error, Module, $"Cannot Power ON {device} as Generator Interlock is OFF.");
                return false;
            }

            if (GasIsOff())
            {
                LOG.Write(error, Module, $"Cannot Power ON {device} as Gas is OFF.");
                return false;
            }


            return true;
        }

        /// <summary>
        /// Gas counts as off when _GasFlag is clear and either all eight MFC valves are closed or
        /// all eight feedbacks are below 1. To return true, the off condition must have lasted more
        /// than 1500 ms and the call must come before 2500 ms. That call resets the watch and sets
        /// _GasFlag, so the next call takes the else branch, clears the flag and returns false.
        /// </summary>
        private bool GasIsOff()
        {
            if((!IsMfc1ValveOpened && !IsMfc2ValveOpened && !IsMfc3ValveOpened && !IsMfc4ValveOpened &&
                !IsMfc5ValveOpened && !IsMfc6ValveOpened && !IsMfc7ValveOpened && !IsMfc8ValveOpened&& !_GasFlag) ||
               (MFC1FeedBack < 1 &&
                MFC2FeedBack < 1 &&
                MFC3FeedBack < 1 &&
                MFC4FeedBack < 1 &&
                MFC5FeedBack < 1 &&
                MFC6FeedBack < 1 &&
                MFC7FeedBack < 1 &&
                MFC8FeedBack < 1 && !_GasFlag))
            {
                if (!_GasRFStopWatch.IsRunning)
                {
                    _GasRFStopWatch.Start();
                }

                // Example with gas off and polling every 500 ms: false at 0 (timing starts), 500,
                // 1000 and 1500; true at 2000; false at 2500 (flag cleared); timing restarts at
                // 3000.
                if (_GasRFStopWatch.ElapsedMilliseconds > 1500 && _GasRFStopWatch.ElapsedMilliseconds <2500)
                {
                    _GasRFStopWatch.Reset();
                    _GasFlag = true;
                    return true;
                }
            }
            else
            {
                _GasRFStopWatch.Reset();
                _GasFlag = false;
            }

            return false;
        }
        /// <summary>
        /// Closes valves with no delay, then switches generator and bias power off. Without a
        /// delay, CloseValves finishes before returning, so the valves are closed before the
        /// power-off calls.
        /// </summary>
        public override void PMInError()
        {
            CloseValves();
            GeneratorPowerOn(false);
            GeneratorBiasPowerOn(false);
        }

        /// <summary>
        /// Switches the leak check mode output on or off and always returns true.
        /// </summary>
        public override bool SetLeakCheckMode(bool ison)
        {
            if (ison)
            {
                _leakCheckMode.TurnOn();
            }
            else
            {
                _leakCheckMode.TurnOff();
            }

            return true;
        }

        #endregion
    }

    #endregion
}
