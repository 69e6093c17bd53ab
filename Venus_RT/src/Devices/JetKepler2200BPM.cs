/*
 * Maps one process chamber's valves, sensors, pumps, RF devices, pressure controller and
 * high-temperature heater onto the overrides of its base class, and keeps interlocks on them. The
 * constructor looks every device up by "{Module}.<name>", chooses pump, RF and match types from
 * configuration, publishes analog readings, and attaches a log handler to each sensor warning.
 * Monitor is the recurring entry point: it checks the scrubber edge, runs each gas stick's own
 * monitor, forces the gauge valve from chamber pressure, and cools the heater when gas-box N2 flow
 * stays off. Other methods carry out single commands for the caller, such as valve switching, gas
 * flow, RF power, pressure control and heater positions for wafer transfer, and some refuse to act
 * when a device is absent or an interlock input is off.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Device.Unit;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.Device.Bases;
using Venus_Core;
using Venus_RT.Devices.IODevices;
using Torrozo.Core.RT.DataCenter;

namespace Venus_RT.Devices
{
    /// <summary>
    /// Turbo pump, generator, match and RF box can be left null by configuration, so the members
    /// that touch them either use null checks or return false/0 when the device is missing.
    /// </summary>
    class JetKepler2200BPM : JetPMBase
    {
        /// <summary>
        /// Lid closure is read from this device's OFF feedback (see IsLidClosed).
        /// </summary>
        private IoLid _Lid;
        private IoCylinder _slitDoor;

        private IoValve _PVN21Valve;
        private IoValve _PVN22Valve;
        private IoValve _PV11Valve;
        private IoValve _PV12Valve;
        private IoValve _PV21Valve;
        private IoValve _PV22Valve;
        private IoValve _PV31Valve;
        private IoValve _PV32Valve;
        private IoValve _PV41Valve;
        private IoValve _PV42Valve;
        private IoValve _N2Valve;
        private IoValve _O2Valve;
        private IoValve _PurgeValve;


        private IoValve _Mfc1Valve;
        private IoValve _Mfc2Valve;
        private IoValve _Mfc3Valve;
        private IoValve _Mfc4Valve;
        private IoValve _Mfc5Valve;
        private IoValve _Mfc6Valve;
        private IoValve _Mfc7Valve;
        private IoValve _Mfc8Valve;

        private IoValve _GasFinalValve;
        private IoValve _SoftPumpValve;
        private IoValve _FastPumpValve;
        private IoValve _TurboPumpPumpingValve;
        private IoValve _TurboPumpPurgeValve;
        private IoValve _GuageValve;
        private IoValve _N2Purge1Valve;
        private IoValve _N2Purge2Valve;
        private IoValve _PenningGuageValve;



        private IoSensor _ATM_sw;
        private IoSensor _CDAPressure;
        private IoSensor _N2Pressure_sw;
        private IoSensor _VAC_sw;
        private IoSensor _WLK_sw;
        private IoSensor _TMP_Water_Flow;
        private IoSensor _Chamber_Water_Flow;
        private IoSensor _Lid_Water_Flow;
        private IoSensor _RFG_Interlock;
        private IoSensor _Source_RF_Match_Interlock;
        private IoSensor _TurboPumpInterlock;
        private IoSensor _GasBoxDoor;
        private IoSensor _GasBoxPressure;
        private IoSensor _GasBoxN2Flow_sw;
        private IoSensor _N2PurgePressure_sw;
        private IoSensor _RFBox_Interlock;

        private IoSensor _WaferTransferPosi_sw;
        private IoSensor _TopShieldCoverClosedAlarm;
        private IoSensor _ScrubberIsOK;
        private IoSensor _GasDetector1Alarm1;
        private IoSensor _GasDetector1Alarm2;
        private IoSensor _GasDetector2Alarm1;
        private IoSensor _GasDetector2Alarm2;
        private IoHighTemperatureHeater _highTemperatureHeater;


        private readonly PumpBase _MainPump;
        private readonly PumpBase _TurboPump;
        private readonly PendulumValve _pendulumValve;
        private readonly RfPowerBase _Generator;
        private readonly IoHeater _WallTC;
        private readonly RfMatchBase _Match;
        private readonly RfMatchBase _RFBox;
        private readonly IoPressureControl _pressureController;

        private readonly F_TRIG ScrubberTrigger = new F_TRIG();

        /// <summary>
        /// Eight process gas sticks, index 0..7 holding GasStick1..GasStick8; gasNum arguments of
        /// FlowGas, PumpGas, PurgeGas and StopGas index this array directly.
        /// </summary>
        private readonly IoGasStick[] _gasLines;
        private readonly IoGasStick _gasLineN2;
        /// <summary>
        /// Set by GasIsOff after it reports "gas off" once, so the next call resets the timer
        /// instead of reporting again.
        /// </summary>
        private bool _GasFlag = false;
        /// <summary>
        /// Chamber pressure threshold, in the Pa that the interlock log messages state, at which
        /// CheckPermanentInterlock closes or reopens the gauge valve.
        /// </summary>
        double processPressureLimit = 260.0;
        /// <summary>
        /// The initializer value is replaced in the constructor by the configured
        /// PendulumValve.ForelinePressureLimit.
        /// </summary>
        private readonly double _foreline_interlock_pressure = 750;
        /// <summary>
        /// Measures how long the gas-box N2 flow switch has been off while the high-temperature
        /// heater is on; started in the constructor.
        /// </summary>
        private readonly Stopwatch _GasBoxN2FlowSwitchStopWatch = new Stopwatch();
        private readonly IoSwitch _leakCheckMode;


        /// <summary>
        /// Holds the scrubber mode read from configuration each time the scrubber trigger fires.
        /// </summary>
        private ScrubberMode _scrubberMode;

        /// <summary>
        /// Timer used by GasIsOff to require gas to stay off for a window of time before RF
        /// power-up is refused.
        /// </summary>
        private System.Diagnostics.Stopwatch _GasRFStopWatch = new Stopwatch();

        /// <summary>
        /// Device names are built from the module name, so the same class serves every chamber
        /// instance whose configuration defines these devices.
        /// </summary>
        public JetKepler2200BPM(ModuleName moduleName) : base(moduleName)
        {
            Module = moduleName;
            // The lid is read from the device named LowerCoverSwitch and the slit door from
            // ATMDoorCylinder; change those names here if the IO map changes.
            _Lid = DEVICE.GetDevice<IoLid>($"{Module}.LowerCoverSwitch");
            _slitDoor = DEVICE.GetDevice<IoCylinder>($"{Module}.ATMDoorCylinder");

            _PVN21Valve = DEVICE.GetDevice<IoValve>($"{Module}.PVN21Valve");
            _PVN22Valve = DEVICE.GetDevice<IoValve>($"{Module}.PVN22Valve");
            _PV11Valve = DEVICE.GetDevice<IoValve>($"{Module}.PV11Valve");
            _PV12Valve = DEVICE.GetDevice<IoValve>($"{Module}.PV12Valve");
            _PV21Valve = DEVICE.GetDevice<IoValve>($"{Module}.PV21Valve");
            _PV22Valve = DEVICE.GetDevice<IoValve>($"{Module}.PV22Valve");
            _PV31Valve = DEVICE.GetDevice<IoValve>($"{Module}.PV31Valve");
            _PV32Valve = DEVICE.GetDevice<IoValve>($"{Module}.PV32Valve");
            _PV41Valve = DEVICE.GetDevice<IoValve>($"{Module}.PV41Valve");
            _PV42Valve = DEVICE.GetDevice<IoValve>($"{Module}.PV42Valve");

            _N2Valve = DEVICE.GetDevice<IoValve>($"{Module}.VentValve");
            _O2Valve = DEVICE.GetDevice<IoValve>($"{Module}.O2Valve");
            _PurgeValve = DEVICE.GetDevice<IoValve>($"{Module}.PurgeValve");

            _Mfc1Valve = DEVICE.GetDevice<IoValve>($"{Module}.Mfc1Valve");
            _Mfc2Valve = DEVICE.GetDevice<IoValve>($"{Module}.Mfc2Valve");
            _Mfc3Valve = DEVICE.GetDevice<IoValve>($"{Module}.Mfc3Valve");
            _Mfc4Valve = DEVICE.GetDevice<IoValve>($"{Module}.Mfc4Valve");
            _Mfc5Valve = DEVICE.GetDevice<IoValve>($"{Module}.Mfc5Valve");
            _Mfc6Valve = DEVICE.GetDevice<IoValve>($"{Module}.Mfc6Valve");
            _Mfc7Valve = DEVICE.GetDevice<IoValve>($"{Module}.Mfc7Valve");
            _Mfc8Valve = DEVICE.GetDevice<IoValve>($"{Module}.Mfc8Valve");

            _GasFinalValve = DEVICE.GetDevice<IoValve>($"{Module}.GasValve");
            _SoftPumpValve = DEVICE.GetDevice<IoValve>($"{Module}.SoftPumpingValve");
            _FastPumpValve = DEVICE.GetDevice<IoValve>($"{Module}.HardPumpingValve");
            _TurboPumpPumpingValve = DEVICE.GetDevice<IoValve>($"{Module}.TurboPumpingValve");
            _TurboPumpPurgeValve = DEVICE.GetDevice<IoValve>($"{Module}.TurboPurgeValve");
            _GuageValve = DEVICE.GetDevice<IoValve>($"{Module}.GaugeValve");
            _N2Purge1Valve = DEVICE.GetDevice<IoValve>($"{Module}.N2Purge1Valve");
            _N2Purge2Valve = DEVICE.GetDevice<IoValve>($"{Module}.N2Purge2Valve");
            _PenningGuageValve = DEVICE.GetDevice<IoValve>($"{Module}.MFC8Valve");

            _ATM_sw = DEVICE.GetDevice<IoSensor>($"{Module}.SensorATMSwitch");
            _N2Pressure_sw = DEVICE.GetDevice<IoSensor>($"{Module}.N2PressureOk");
            _VAC_sw = DEVICE.GetDevice<IoSensor>($"{Module}.SensorVacSwitch");
            _TMP_Water_Flow = DEVICE.GetDevice<IoSensor>($"{Module}.TMPWaterFlowOk");
            _Chamber_Water_Flow = DEVICE.GetDevice<IoSensor>($"{Module}.ChamberWaterFlowOk");
            _Lid_Water_Flow = DEVICE.GetDevice<IoSensor>($"{Module}.LidWaterFlowOk");
            _WLK_sw = DEVICE.GetDevice<IoSensor>($"{Module}.SensorWaterLeakOk");
            _CDAPressure = DEVICE.GetDevice<IoSensor>($"{Module}.SensorCDAPressureOk");
            _RFG_Interlock = DEVICE.GetDevice<IoSensor>($"{Module}.GeneratorInterlock");
            _RFBox_Interlock = DEVICE.GetDevice<IoSensor>($"{Module}.RFBoxInterlock");
            _Source_RF_Match_Interlock = DEVICE.GetDevice<IoSensor>($"{Module}.RFMatchInterlock");
            _TurboPumpInterlock = DEVICE.GetDevice<IoSensor>($"{Module}.TurboPumpInterlock");
            _GasBoxDoor = DEVICE.GetDevice<IoSensor>($"{Module}.GasBoxDoorSW");
            _GasBoxPressure = DEVICE.GetDevice<IoSensor>($"{Module}.GasBoxPressureSW");
            _GasBoxN2Flow_sw = DEVICE.GetDevice<IoSensor>($"{Module}.GasBoxN2FlowSwitch");
            _N2PurgePressure_sw = DEVICE.GetDevice<IoSensor>($"{Module}.N2PurgePressureSwitch");
            _WallTC = DEVICE.GetDevice<IoHeater>($"{Module}.WallHeater");

            _WaferTransferPosi_sw = DEVICE.GetDevice<IoSensor>($"{Module}.WaferTransferPosi");
            _TopShieldCoverClosedAlarm = DEVICE.GetDevice<IoSensor>($"{Module}.TOPShieldCoverClosedAlarm");
            _ScrubberIsOK = DEVICE.GetDevice<IoSensor>($"{Module}.SCRUBBEROK");
            _GasDetector1Alarm1 = DEVICE.GetDevice<IoSensor>($"{Module}.GasDetector1Alarm1");
            _GasDetector1Alarm2 = DEVICE.GetDevice<IoSensor>($"{Module}.GasDetector1Alarm2");
            _GasDetector2Alarm1 = DEVICE.GetDevice<IoSensor>($"{Module}.GasDetector2Alarm1");
            _GasDetector2Alarm2 = DEVICE.GetDevice<IoSensor>($"{Module}.GasDetector2Alarm2");

            _CDAPressure = DEVICE.GetDevice<IoSensor>($"{Module}.SensorCDAPressureOk");
            _pressureController = DEVICE.GetDevice<IoPressureControl>($"{Module}.PressureController");

            _leakCheckMode = DEVICE.GetDevice<IoSwitch>($"{Module}.LeakCheckModeSwitch");

            // Fixed at eight sticks; the loop's i + 1 makes the device names one-based while the
            // array stays zero-based, so _gasLines[0] is GasStick1.
            _gasLines = new IoGasStick[8];
            for (int i = 0; i < 8; i++)
                _gasLines[i] = DEVICE.GetDevice<IoGasStick>($"{Module}.GasStick{i + 1}");
            _gasLineN2 = DEVICE.GetDevice<IoGasStick>($"{Module}.GasStickN2");
            _highTemperatureHeater = DEVICE.GetDevice<IoHighTemperatureHeater>($"{Module}.HighTemperatureHeater");
            // A generic pump is looked up first and kept unless CommunicationType is 1 and MFG is
            // 1 or 2, in which case a vendor-specific pump device replaces it.
            _MainPump = DEVICE.GetDevice<PumpBase>($"{Module}.DryPump");

            if (SC.GetValue<int>($"{Module}.DryPump.CommunicationType") == 1)
            {
                if (SC.GetValue<int>($"{Module}.DryPump.MFG") == 1)
                {
                    _MainPump = DEVICE.GetDevice<SkyPump>($"{Module}.{VenusDevice.Dry_Pump}");
                }
                else if (SC.GetValue<int>($"{Module}.DryPump.MFG") == 2)
                {
                    _MainPump = DEVICE.GetDevice<EdwardsPump>($"{Module}.{VenusDevice.PUMP}");
                }
            }

            // MFG values other than 1, 2 or 3 leave _TurboPump null, which makes
            // IsTurboPumpRunning false, TurboPumpSpeed 0 and HasTurboPumpError true.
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
            _pendulumValve = DEVICE.GetDevice<PendulumValve>($"{Module}.{VenusDevice.PENDULUM_VALVE}");

            // The generator is created only for CommunicationType 1 with MFG 1 or 5; any other
            // combination leaves it null and GeneratorPowerOn then returns false.
            if (SC.GetValue<int>($"{Module}.Rf.CommunicationType") == 1 && SC.GetValue<int>($"{Module}.Rf.MFG") == 1)
            {
                _Generator = DEVICE.GetDevice<AdTecGenerator>($"{Module}.Rf");
            }
            else if (SC.GetValue<int>($"{Module}.Rf.CommunicationType") == 1 && SC.GetValue<int>($"{Module}.Rf.MFG") == 5)
            {
                _Generator = DEVICE.GetDevice<MegaRF>($"{Module}.Rf");
            }

            // The MFG 1 branch also requires CommunicationType 1, while the MFG 3 branch does not
            // check the communication type.
            if (SC.GetValue<int>($"{Module}.Match.CommunicationType") == 1 && SC.GetValue<int>($"{Module}.Match.MFG") == 1)
            {
                _Match = DEVICE.GetDevice<AdTecMatch>($"{Module}.Match");
            }
            else if (SC.GetValue<int>($"{Module}.Match.MFG") == 3)
            {
                _Match = DEVICE.GetDevice<RevtechMatch>($"{Module}.Match");
            }

            // The RF box match exists only when RFBox.EnableMatch is true; otherwise RFBoxC1 reads
            // 0 and SetRFBoxC1Position refuses.
            if (SC.GetValue<bool>($"{Module}.RFBox.EnableMatch"))
            {
                if (SC.GetValue<int>($"{Module}.RFBox.CommunicationType") == 1 && SC.GetValue<int>($"{Module}.RFBox.MFG") == 1)
                {
                    _RFBox = DEVICE.GetDevice<AdTecMatch>($"{Module}.RFBox");
                }
                else if (SC.GetValue<int>($"{Module}.RFBox.MFG") == 3)
                {
                    _RFBox = DEVICE.GetDevice<RevtechMatch>($"{Module}.RFBox");
                }
            }

            // Read as an int, so a configured limit such as 750.5 Pa becomes 750.
            _foreline_interlock_pressure = SC.GetValue<int>($"{Module}.PendulumValve.ForelinePressureLimit");
            _GasRFStopWatch.Stop();

            // Each DATA.Subscribe registers a lambda evaluated when the value is read, so these
            // entries show live gauge and analog values rather than snapshots from construction.
            DATA.Subscribe($"{Name}.PenningPressure", () => _pressureController.PenningGauge.Value);

            /// PM流量校准 pv
            DATA.Subscribe($"{Name}.PV.PN2_Pressure", () => GetAiValue($"{Module}.AI_PN2_Pressure_PV"));
            // Each published key "{Name}.PV.X" is backed by the analog input "{Module}.AI_X_PV".
            DATA.Subscribe($"{Name}.PV.MFC1_Pressure", () => GetAiValue($"{Module}.AI_MFC1_Pressure_PV"));
            DATA.Subscribe($"{Name}.PV.MFC2_Pressure", () => GetAiValue($"{Module}.AI_MFC2_Pressure_PV"));
            DATA.Subscribe($"{Name}.PV.MFC3_Pressure", () => GetAiValue($"{Module}.AI_MFC3_Pressure_PV"));
            DATA.Subscribe($"{Name}.PV.MFC4_Pressure", () => GetAiValue($"{Module}.AI_MFC4_Pressure_PV"));
            DATA.Subscribe($"{Name}.PV.MFC5_Pressure", () => GetAiValue($"{Module}.AI_MFC5_Pressure_PV"));
            DATA.Subscribe($"{Name}.PV.MFC6_Pressure", () => GetAiValue($"{Module}.AI_MFC6_Pressure_PV"));
            DATA.Subscribe($"{Name}.PV.MFC7_Pressure", () => GetAiValue($"{Module}.AI_MFC7_Pressure_PV"));
            DATA.Subscribe($"{Name}.PV.MFC8_Pressure", () => GetAiValue($"{Module}.AI_MFC8_Pressure_PV"));
            DATA.Subscribe($"{Name}.PV.N2_Purge_Pressure", () => GetAiValue($"{Module}.AI_N2_Purge_Pressure_PV"));
            DATA.Subscribe($"{Name}.PV.Gasbox_Pressure", () => GetAiValue($"{Module}.AI_Gasbox_Pressure_PV"));
            DATA.Subscribe($"{Name}.PV.TMP-SRF_Water_Flow", () => GetAiValue($"{Module}.AI_TMP-SRF_Water_Flow_PV"));
            DATA.Subscribe($"{Name}.PV.CHB_Water_Flow", () => GetAiValue($"{Module}.AI_CHB_Water_Flow_PV"));
            DATA.Subscribe($"{Name}.PV.LID_Water_Flow", () => GetAiValue($"{Module}.AI_LID_Water_Flow_PV"));

            // Sets the interlock threshold again to the same 260 Pa given by its field
            // initializer.
            processPressureLimit = 260.0;

            // Each sensor warning only writes a log event with its own event type; none of these
            // handlers switches any hardware.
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
            // Started here so the N2 flow timer is already counting when the first heater
            // interlock check runs.
            _GasBoxN2FlowSwitchStopWatch.Start();
        }

        private void CDAPressureNotify()
        {
            LOG.Write(eEvent.ERR_PM_SAFETY, Module, $"CDA Pressure Abnormal");
        }

        private void TMPWATERFLOWNotify()
        {
            LOG.Write(eEvent.WARN_PM_PROCESS, Module, $"TMP Water Flow Abnormal");
        }

        /// <summary>
        /// Chooses the log event by the configured WaterFlowMode: Alarm logs a water-flow error,
        /// Abort a stop-process event and Warning an event that allows the current process to
        /// continue; any other value logs nothing.
        /// </summary>
        private void WATERFLOWNotify()
        {
            WaterFlowMode mode = (WaterFlowMode)SC.GetValue<int>($"{Module}.WaterFlowMode");

            switch (mode)
            {
                case WaterFlowMode.Alarm:
                    LOG.Write(eEvent.ERR_PM_WATER_FLOW, Module, $"Chamber Water Flow Abnormal");
                    break;

                case WaterFlowMode.Abort:
                    LOG.Write(eEvent.ERR_PM_PROCESS_ISSUE_UNCLEAR, Module, $"Chamber Water Flow Abnormal,立即停止工艺");
                    break;

                case WaterFlowMode.Warning:
                    LOG.Write(eEvent.ERR_PM_PROCESS_ISSUE_LEAD_FOUP_ABORT_RISK, Module, $"Chamber Water Flow Abnormal,继续当前工艺，后续工艺不再进行");
                    break;
            }
        }

        private void LIDWATERFLOWNotify()
        {
            LOG.Write(eEvent.WARN_PM_LID_WATER_FLOW, Module, $"LID Water Flow Abnormal");
        }

        private void GasDetector1Alarm1()
        {
            LOG.Write(eEvent.WARN_H2_DETECTOR, Module, $"H2 Detector1 Alarm1");
        }

        private void GasDetector1Alarm2()
        {
            LOG.Write(eEvent.WARN_H2_DETECTOR, Module, $"H2 Detector1 Alarm2");
        }

        private void GasDetector2Alarm1()
        {
            LOG.Write(eEvent.WARN_NH3_DETECTOR, Module, $"NH3 Detector2 Alarm1");
        }

        private void GasDetector2Alarm2()
        {
            LOG.Write(eEvent.WARN_NH3_DETECTOR, Module, $"NH3 Detector2 Alarm2");
        }

        private void WATERLEAKNotify()
        {
            LOG.Write(eEvent.ERR_PM_WATER_LEAK, Module, $"Water Leak");
        }

        private void GasBoxDoorNotify()
        {
            LOG.Write(eEvent.ERR_PM_GASBOX_DOOR, Module, $"Gas Box Door SW Abnormal");
        }

        private void GasBoxPressureNotify()
        {
            LOG.Write(eEvent.ERR_PM_GASBOX_PRESSURE, Module, $"Gas Box Pressure Abnormal");
        }

        private void N2PurgePressureNotify()
        {
            LOG.Write(eEvent.ERR_PM_N2_PURGE_PRESSURE, Module, $"N2 Purge Pressure Abnormal");
        }

        private void GasBoxN2FlowNotify()
        {
            LOG.Write(eEvent.WARN_PM_GASBOX_N2_FLOW, Module, $"Gas Box N2 Flow Abnormal");
        }

        /// <summary>
        /// True when the lid switch's OFF feedback is set.
        /// </summary>
        public override bool IsLidClosed { get { return _Lid.OFFFeedback; } }

        public override bool IsSlitDoorClosed { get { return _slitDoor.State == CylinderState.Retract; } }

        public override bool IsPumpRunning { get { return _MainPump.IsRunning; } }

        public override bool IsISOOpen { get { return _TurboPumpPumpingValve.Status; } }

        public override bool ScrubberIsOK => _ScrubberIsOK.Value;

        /// <summary>
        /// The == true comparison turns a null turbo pump into false rather than into a null bool.
        /// </summary>
        public override bool IsTurboPumpRunning { get { return _TurboPump?.IsRunning == true; } }

        public override bool IsTurboPumpAtSpeed { get { return _TurboPump?.AtSpeed == true; } }

        /// <summary>
        /// Reports 0 when no turbo pump is configured.
        /// </summary>
        public override float TurboPumpSpeed { get { return _TurboPump?.Speed ?? 0; } }

        /// <summary>
        /// Also true when the dry pump is simply not running, so a stopped pump counts as an error
        /// here.
        /// </summary>
        public override bool HasPumpError { get { return _MainPump.IsError || !_MainPump.IsRunning; } }

        /// <summary>
        /// True when the turbo pump reports an error, is not running, or is not configured at all.
        /// </summary>
        public override bool HasTurboPumpError { get { return _TurboPump?.IsError == true || !IsTurboPumpRunning; } }

        public override bool IsCDA_OK { get { return _CDAPressure.Value; } }

        public override bool IsFastPumpOpened { get { return _FastPumpValve.Status; } }

        public override bool IsSoftPumpOpened { get { return _SoftPumpValve.Status; } }

        public override bool IsMfc1ValveOpened { get { return _Mfc1Valve.Status; } }

        public override bool IsMfc2ValveOpened { get { return _Mfc2Valve.Status; } }

        public override bool IsMfc3ValveOpened { get { return _Mfc3Valve.Status; } }

        public override bool IsMfc4ValveOpened { get { return _Mfc4Valve.Status; } }

        public override bool IsMfc5ValveOpened { get { return _Mfc5Valve.Status; } }

        public override bool IsMfc6ValveOpened { get { return _Mfc6Valve.Status; } }

        public override bool IsMfc7ValveOpened { get { return _Mfc7Valve.Status; } }

        public override bool IsMfc8ValveOpened { get { return _Mfc8Valve.Status; } }

        public override bool IsGuageValveOpened { get { return _GuageValve.Status; } }

        public override bool IsATM => _ATM_sw.Value;
        public override bool PVN22ValveIsOpen => _PVN22Valve.Status;
        public override bool IsVAC => _VAC_sw.Value;
        public override bool IsWaterFlowOk => _Chamber_Water_Flow.Value;
        public override bool IsWLK => _WLK_sw.Value;
        public override bool IsRFGInterlockOn => _RFG_Interlock.Value;
        public override bool TurboPumpInterlock => _TurboPumpInterlock.Value;
        public override bool SourceRFMatchInterlock => _Source_RF_Match_Interlock.Value;
        public override HighTemperatureHeaterPosition HighTemperatureHeaterPosition => _highTemperatureHeater.CurrentPosition;

        public ModuleName Module { get; }

        #region Pressures
        /// <summary>
        /// When the gauge valve reads open, the pendulum valve pressure is used; when it reads
        /// closed, the chamber gauge is used.
        /// </summary>
        public override double CalculationPressure { get { return _GuageValve.Status ? ProcessPressure : ChamberPressure; } }

        public override double ProcessPressure => _pendulumValve.Pressure;

        public override double ChamberPressure => _pressureController.PressureGauge.Value;

        public override double ForelinePressure => _pressureController.ForelineGauge.Value;

        public override double PenningGuagePressure => _pressureController.PenningGauge.Value;

        public override double TargetPressure => ChamberPressure;

        #endregion


        #region RF
        public override float ReflectPower => _Generator.ReflectPower;

        public override float ForwardPower => _Generator.ForwardPower;

        /// <summary>
        /// Returns 0 when no match device is configured rather than failing.
        /// </summary>
        public override float RFMatchC1 => _Match == null ? 0 : _Match.TunePosition1;

        public override float RFMatchC2 => _Match == null ? 0 : _Match.TunePosition2;

        public override float RFBoxC1 => _RFBox == null ? 0 : _RFBox.TunePosition1;
        #endregion

        #region MFC FeedBack

        /// <summary>
        /// Each read looks the MFC device up by name again; GasIsOff reads all eight on every call.
        /// </summary>
        public override double MFC1FeedBack => DEVICE.GetDevice<IoMfc>($"{Module}.MfcGas1").FeedBack;
        public override double MFC2FeedBack => DEVICE.GetDevice<IoMfc>($"{Module}.MfcGas2").FeedBack;
        public override double MFC3FeedBack => DEVICE.GetDevice<IoMfc>($"{Module}.MfcGas3").FeedBack;
        public override double MFC4FeedBack => DEVICE.GetDevice<IoMfc>($"{Module}.MfcGas4").FeedBack;
        public override double MFC5FeedBack => DEVICE.GetDevice<IoMfc>($"{Module}.MfcGas5").FeedBack;
        public override double MFC6FeedBack => DEVICE.GetDevice<IoMfc>($"{Module}.MfcGas6").FeedBack;
        public override double MFC7FeedBack => DEVICE.GetDevice<IoMfc>($"{Module}.MfcGas7").FeedBack;
        public override double MFC8FeedBack => DEVICE.GetDevice<IoMfc>($"{Module}.MfcGas8").FeedBack;

        #endregion

        /// <summary>
        /// Reads the heater's HighTemperatureHighHeaterTemperature, the same property that
        /// SetHighTemperatureHeaterTemperature assigns.
        /// </summary>
        public override float ChamberTemperature => _highTemperatureHeater.HighTemperatureHighHeaterTemperature;

        public override float PendulumPressure => _pendulumValve.Pressure;

        public override float PendulumPosition => _pendulumValve.Position;
        /// <summary>
        /// Uses the same wafer-transfer position switch that PreparePlaceIsOK and PreparePickIsOK
        /// also require.
        /// </summary>
        public override bool IsAllowRobotTransfer => _WaferTransferPosi_sw.Value;


        /// <summary>
        /// Open means the door cylinder is Advance and closed means Retract; any other cylinder
        /// state makes both checks false.
        /// </summary>
        public override bool CheckSlitDoorOpen() => _slitDoor.State == CylinderState.Advance;

        public override bool CheckSlitDoorClose() => _slitDoor.State == CylinderState.Retract;

        /// <summary>
        /// Sums FlowSP of the eight process sticks only; the separate N2 stick is not included.
        /// Example: setpoints 100, 50 and six zeros give 150.
        /// </summary>
        public override double TotalGasSetpoint
        {
            get
            {
                double ret = 0.0;
                foreach (var gas in _gasLines)
                    ret += gas.FlowSP;
                return ret;
            }
        }

        /// <summary>
        /// True as soon as any one of the eight process sticks reports out of range; the N2 stick
        /// is not checked.
        /// </summary>
        public override bool HasGasOutOfRange
        {
            get
            {
                foreach (var gas in _gasLines)
                {
                    if (gas.IsOutOfRange)
                        return true;
                }
                return false;
            }
        }

        public override bool PendulumValveIsOpen()
        {
            return _pendulumValve.IsOpen;
        }

        public override bool IsBiasRFAble()
        {
            return false;
        }

        /// <summary>
        /// Being async void, the caller cannot await this; when delayTime is null no await is
        /// reached and all valves close before return, otherwise the final gas and purge valves
        /// close only after the delay. Valves it does not touch include PVN22, the turbo pumping
        /// valve, the gauge valve, N2Purge1 and the penning gauge valve.
        /// </summary>
        public override async void CloseValves(int? delayTime = null)
        {
            _PVN21Valve.TurnValve(false, out _);
            _PV11Valve.TurnValve(false, out _);
            _PV12Valve.TurnValve(false, out _);
            _PV21Valve.TurnValve(false, out _);
            _PV22Valve.TurnValve(false, out _);
            _PV31Valve.TurnValve(false, out _);
            _PV32Valve.TurnValve(false, out _);
            _PV41Valve.TurnValve(false, out _);
            _PV42Valve.TurnValve(false, out _);

            _SoftPumpValve.TurnValve(false, out _);
            _FastPumpValve.TurnValve(false, out _);
            _TurboPumpPurgeValve.TurnValve(false, out _);
            _N2Valve.TurnValve(false, out _);
            _O2Valve.TurnValve(false, out _);
            _N2Purge2Valve.TurnValve(false, out _);
            _FastPumpValve.TurnValve(false, out _);

            _Mfc1Valve.TurnValve(false, out _);
            _Mfc2Valve.TurnValve(false, out _);
            _Mfc3Valve.TurnValve(false, out _);
            _Mfc4Valve.TurnValve(false, out _);
            _Mfc5Valve.TurnValve(false, out _);
            _Mfc6Valve.TurnValve(false, out _);
            _Mfc7Valve.TurnValve(false, out _);
            _Mfc8Valve.TurnValve(false, out _);

            // Gas sticks are stopped before the optional delay, so flow stops while the final gas
            // and purge valves stay open for delayTime milliseconds.
            foreach (var gas in _gasLines)
                gas.Stop();
            if (delayTime != null)
                await Task.Delay(delayTime.Value);
            _GasFinalValve.TurnValve(false, out _);
            _PurgeValve.TurnValve(false, out _);
        }

        /// <summary>
        /// The null-conditional call makes this a no-op if no dry pump was found.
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
        /// Several ValveType aliases drive the same physical valve (for example PcV2, SoftPump,
        /// SoftPumpingValve and SoftPumpVlv_1 all switch the soft pump valve); a type with no case
        /// here is ignored, and the out reason of TurnValve is discarded.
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
                case ValveType.N2Valve:
                    _N2Valve.TurnValve(on, out _);
                    break;
                case ValveType.PurgeValve:
                    _PurgeValve.TurnValve(on, out _);
                    break;
                case ValveType.GasValve:
                    _GasFinalValve.TurnValve(on, out _);
                    break;
                case ValveType.PcV2:
                case ValveType.SoftPump:
                case ValveType.SoftPumpingValve:
                case ValveType.SoftPumpVlv_1:
                    _SoftPumpValve.TurnValve(on, out _);
                    break;
                case ValveType.PcV1:
                case ValveType.FastPump:
                case ValveType.HardPumpingValve:
                case ValveType.FastPumpVlv_1:
                    _FastPumpValve.TurnValve(on, out _);
                    break;
                case ValveType.PdV2:
                case ValveType.TMPSRFPumping:
                case ValveType.TurboPumpingValve:
                case ValveType.LlVlv1to3:
                    _TurboPumpPumpingValve.TurnValve(on, out _);
                    break;
                case ValveType.TMPSRFPurge:
                case ValveType.TurboPumpPurge:
                case ValveType.TurboPurgeValve:
                    _TurboPumpPurgeValve.TurnValve(on, out _);
                    break;
                case ValveType.GaugeValve:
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
                case ValveType.O2Valve:
                    _O2Valve.TurnValve(on, out _);
                    break;
                case ValveType.N2Purge1Valve:
                    _N2Purge1Valve.TurnValve(on, out _);
                    break;
                case ValveType.N2Purge2Valve:
                    _N2Purge2Valve.TurnValve(on, out _);
                    break;
                case ValveType.PenningGuageValve:
                    _PenningGuageValve.TurnValve(on, out _);
                    break;
            }
        }

        /// <summary>
        /// The order is fixed: scrubber edge check, each gas stick's own monitor, the gauge-valve
        /// pressure interlock, then the heater N2 flow interlock.
        /// </summary>
        public override void Monitor()
        {
            CheckScrubber();
            foreach (var gas in _gasLines)
                gas.Monitor();
            CheckPermanentInterlock();
            CheckHighTemperatureHeaterInterlock();
        }

        /// <summary>
        /// ScrubberTrigger is a falling-edge trigger, so the mode-dependent log is written once
        /// when ScrubberIsOK goes from true to false, not on every call while it stays false.
        /// </summary>
        private void CheckScrubber()
        {
            ScrubberTrigger.CLK = ScrubberIsOK;

            if (ScrubberTrigger.Q)
            {
                // The mode is read from configuration at each edge, so a configuration change
                // takes effect at the next scrubber fault.
                _scrubberMode = (ScrubberMode)SC.GetValue<int>($"{Module}.ScrubberMode");
                switch (_scrubberMode)
                {
                    case ScrubberMode.Warnning:
                        LOG.Write(eEvent.WARN_PM_SCRUBBER_ALARM, Module, $"{Module} Scrubber Warning");
                        break;

                    case ScrubberMode.Alarm:
                        LOG.Write(eEvent.ERR_RECIPE_ABORT_NEXT, Module, $"{Module} Scrubber Alarm,Stop Process if Processing,Switch to Offline");
                        break;

                    case ScrubberMode.Abort:
                        LOG.Write(eEvent.WARN_PM_SCRUBBER_ABORT, Module, $"{Module} Scrubber Alarm,Continue Process if Processing,Switch to Offline");
                        break;
                }
            }

        }

        /// <summary>
        /// Cools the heater when the gas-box N2 flow switch has been off for more than 10 s while
        /// the heater is on.
        /// </summary>
        private void CheckHighTemperatureHeaterInterlock()
        {
            // While the heater is off, the N2 timer is neither reset nor restarted.
            if (!_highTemperatureHeater.HighTemperatureHeaterIsOn)
                return;

            // A true flow switch zeroes and stops the timer; a false one starts it only if
            // stopped, so the elapsed time accumulates across consecutive checks.
            if (_GasBoxN2Flow_sw.Value)
                _GasBoxN2FlowSwitchStopWatch.Reset();
            else if (!_GasBoxN2FlowSwitchStopWatch.IsRunning)
                _GasBoxN2FlowSwitchStopWatch.Start();
            // Example: the flow switch stays false for 10.2 s, this block runs once and resets the
            // timer; if the switch is still false on the next check the timer restarts from zero.
            if (_GasBoxN2FlowSwitchStopWatch.ElapsedMilliseconds > 10000
                && _GasBoxN2FlowSwitchStopWatch.IsRunning)
            {
                _GasBoxN2FlowSwitchStopWatch.Reset();
                // The temperature is lowered only when the configured limit is below the current
                // heater temperature; the (int) cast truncates, so a limit of 350.9 sets 350.
                double n2WarningTemperatureLimit = SC.GetValue<double>($"{Module}.HighTemperatureHeater.N2WarningTemperatureLimit");
                if (n2WarningTemperatureLimit < this.ChamberTemperature)
                {
                    SetHighTemperatureHeaterTemperature((int)n2WarningTemperatureLimit);
                    LOG.Write(eEvent.WARN_PM_HT_INTERLOCK, Module, $"Gas Box N2 Flow Trigger Warning,HighTemperatureHeater Cool Down to {n2WarningTemperatureLimit} ℃,Current Purge N2 Flow {_highTemperatureHeater.HighTemperatureHeaterN2Flow}");
                }
            }
        }

        /// <summary>
        /// Keeps the gauge valve command in line with chamber pressure: at or above the limit a
        /// commanded-open valve is closed, below it a commanded-closed valve is opened. Testing
        /// SetPoint means each switch is logged once, not on every call.
        /// </summary>
        protected override void CheckPermanentInterlock()
        {
            string msg;
            // Example: chamber at 300 Pa with the valve commanded open closes it; at 200 Pa with
            // it commanded closed the second branch reopens it.
            if (ChamberPressure >= processPressureLimit && _GuageValve.SetPoint)
            {
                _GuageValve.TurnValve(false, out msg);
                LOG.Write(eEvent.WARN_PM_PROCESS_INTERLOCKALARM, Module, $"Process pressure:{ChamberPressure} exceed {processPressureLimit} Pa, Guage Valve (DO-31) closed automaticlly.");
            }
            if (ChamberPressure < processPressureLimit && !_GuageValve.SetPoint)
            {
                _GuageValve.TurnValve(true, out msg);
                LOG.Write(eEvent.WARN_PM_PROCESS_INTERLOCKALARM, Module, $"Process pressure:{ChamberPressure} less than {processPressureLimit} Pa, Guage Valve (DO-31) open automaticlly.");
            }
        }

        /// <summary>
        /// Async void, so the caller continues right away and the checks finish after the 500 ms
        /// wait; the delaytime argument is not read here.
        /// </summary>
        public override async void CheckIdleInterlock(int delaytime)
        {
            // A foreline reading above the limit must still be above it after 500 ms before any
            // valve is closed.
            if (ForelinePressure > _foreline_interlock_pressure)
            {
                await Task.Delay(500);
                // If the second reading has dropped below the limit the method returns here, so
                // the pendulum/ISO check further down is also skipped on this call.
                if (ForelinePressure < _foreline_interlock_pressure)
                    return;

                // Closing runs only if the turbo pumping valve or turbo purge valve is commanded
                // open or the pendulum valve reads open; all three are then closed together.
                if (_TurboPumpPumpingValve.SetPoint || _TurboPumpPurgeValve.SetPoint || _pendulumValve.IsOpen)
                {
                    _pendulumValve.TurnValve(false);
                    _TurboPumpPurgeValve.TurnValve(false, out _);
                    _TurboPumpPumpingValve.TurnValve(false, out _);
                    LOG.Write(eEvent.WARN_PM_HT_INTERLOCK, Module, $"Foreline pressure:{ForelinePressure} exceed {_foreline_interlock_pressure} Pa, Pendulum valve & PV6 & PV7 closed automaticlly.");
                }
            }

            // Independent of foreline pressure: the pendulum valve is not left open while the
            // turbo pumping valve is commanded closed.
            if (!_TurboPumpPumpingValve.SetPoint && _pendulumValve.IsOpen)
            {
                _pendulumValve.TurnValve(false);
                LOG.Write(eEvent.WARN_PM_HT_INTERLOCK, Module, $"ISO Valve Closed, Pendulum valve  closed automaticlly.");
            }
        }

        #region Action
        /// <summary>
        /// Reconnects each communication device; null-conditional calls skip devices that
        /// configuration left absent.
        /// </summary>
        public override void Home()
        {
            _Generator?.ReConnect();
            _Match?.ReConnect();
            _MainPump?.ReConnect();
            _TurboPump?.ReConnect();
            _pendulumValve?.ReConnect();
            _RFBox?.ReConnect();
        }

        /// <summary>
        /// Requires, in this order, the slit door closed, the heater lift OK, and the PendulumValve
        /// NoCheck configuration flag false; the first failing check sets reason and returns false.
        /// </summary>
        public override bool HomeIsOK(out string reason)
        {
            if (!IsSlitDoorClosed)
            {
                reason = "Door is not open";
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
        /// gasNum is a zero-based index; values of 8 or more return false without acting.
        /// </summary>
        public override bool FlowGas(int gasNum, double val)
        {
            // Only the upper bound of gasNum is checked.
            if (_gasLines.Length <= gasNum)
                return false;
            _gasLines[gasNum].Flow(val);

            return true;
        }

        /// <summary>
        /// Example: gasNum 2 opens PV32, pumps GasStick3 and opens N2Purge2; for indices 4 to 7 no
        /// manifold valve is opened before pumping.
        /// </summary>
        public override bool PumpGas(int gasNum)
        {
            if (_gasLines.Length <= gasNum)
                return false;

            // Only the first four sticks have a PVx2 valve opened here; other indices go straight
            // to pumping.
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
            // The stick is pumped after its manifold valve is opened and before the N2 purge
            // valve.
            _gasLines[gasNum].Pump();
            OpenValve(ValveType.N2Purge2Valve, true);
            return true;
        }

        /// <summary>
        /// Follows the same path as PumpGas, including the call to Pump on the stick, but opens
        /// PVN21 at the end instead of N2Purge2.
        /// </summary>
        public override bool PurgeGas(int gasNum)
        {
            if (_gasLines.Length <= gasNum)
                return false;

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
        /// Stops one process stick by zero-based index; the N2 stick is controlled only through
        /// FlowN2 and StopN2.
        /// </summary>
        public override bool StopGas(int gasNum)
        {
            if (_gasLines.Length <= gasNum)
                return false;
            _gasLines[gasNum].Stop();
            return true;
        }

        /// <summary>
        /// Always returns true; the N2 stick's own result is not checked.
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
        /// Stops the eight process sticks but not the N2 stick.
        /// </summary>
        public override void StopAllGases()
        {
            foreach (var gas in _gasLines)
                gas.Stop();
        }

        /// <summary>
        /// Returns the pendulum valve's own result, unlike the gas methods, which report true after
        /// acting.
        /// </summary>
        public override bool TurnPendulumValve(bool on)
        {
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

        public override void SetGeneratorCommunicationMode(int mode)
        {
            _Generator?.SetCommunicationMode(mode);
        }

        /// <summary>
        /// Interlocks apply only when turning on; turning off is always passed on to the generator
        /// when one exists.
        /// </summary>
        public override bool GeneratorPowerOn(bool on)
        {
            if (_Generator == null)
                return false;

            // Both the generator interlock input and the top shield cover input must be true
            // before power-on is sent.
            if (on && !IsRFGInterlockOn)
            {
                LOG.Write(eEvent.ERR_RF_POWERUP_FAIL, Module, $"射频电源 Interlock条件不满足");
                return false;
            }

            if (on && !_TopShieldCoverClosedAlarm.Value)
            {
                LOG.Write(eEvent.ERR_RF_POWERUP_FAIL, Module, $"DI-21 Top Shield Cover closed alarm,射频条件不满足");
                return false;
            }

            // The out reason from the generator is discarded; only its boolean result reaches the
            // caller.
            return _Generator.SetPowerOnOff(on, out _);
        }

        /// <summary>
        /// Setpoints within 0.01 of zero are not sent but still report success; other values are
        /// truncated by the ushort cast, so 150.7 sends 150.
        /// </summary>
        public override bool GeneratorSetpower(float val)
        {
            if (_Generator == null)
            {
                LOG.Write(eEvent.ERR_RF_POWERUP_FAIL, Module, $"Cannot Set RF Power as No Device");
                return false;
            }

            if (Math.Abs(val) > 0.01)
                _Generator.SetPower((ushort)val);
            return true;
        }

        /// <summary>
        /// Needs both a configured RF box and a true RF box interlock input; after that it reports
        /// true without checking the device's result.
        /// </summary>
        public override bool SetRFBoxC1Position(float c1)
        {
            if (_RFBox == null)
            {
                LOG.Write(eEvent.ERR_MATCH_SET_POSITION, Module, $"Cannot Set RFBox C1 as No Device");
                return false;
            }

            if (!_RFBox_Interlock.Value)
            {
                LOG.Write(eEvent.ERR_MATCH_SET_POSITION, Module, $"Cannot Set RFBox C1 as RF Box Interlock");
                return false;
            }

            _RFBox.SetMatchPositionC1(c1, out _);
            return true;
        }

        public override bool SetWallTCTemperature(float value)
        {
            return _WallTC.RampTemp(value);
        }



        /// <summary>
        /// Returns true once the command is sent; retstr from the match is not checked.
        /// </summary>
        public override bool SetMatchPosition(float c1, float c2)
        {
            if (_Match == null)
                return false;

            string retstr = string.Empty;
            _Match.SetMatchPosition(c1, c2, out retstr);
            return true;
        }

        /// <summary>
        /// Only Auto and Manual are mapped; any other work mode returns false without contacting
        /// the match.
        /// </summary>
        public override bool SetMatchWorkMode(MatchWorkMode matchWorkMode)
        {
            if (_Match == null)
                return false;

            if (matchWorkMode == MatchWorkMode.Auto)
                return _Match.SetMatchMode(EnumRfMatchTuneMode.Auto, out _);

            if (matchWorkMode == MatchWorkMode.Manual)
                return _Match.SetMatchMode(EnumRfMatchTuneMode.Manual, out _);

            return false;
        }

        /// <summary>
        /// Checks lid, vacuum switch, chamber water flow, generator interlock and slit door in that
        /// order, logging only the first failure and returning false.
        /// </summary>
        public override bool CheckGeneratorAndHVInterlock(VenusDevice device)
        {
            // Any device other than VenusDevice.Rf is logged with the HV power-up event.
            var evt = device == VenusDevice.Rf ? eEvent.ERR_RF_POWERUP_FAIL : eEvent.ERR_HV_POWERUP_FAIL;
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

            if (!SlitDoorClosed)
            {
                LOG.Write(evt, Module, $"Cannot Power ON {device} as Slit Door is open.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Opens the purge valve and PVN22, closes the final gas valve, opens the turbo pumping
        /// valve, then opens the pendulum valve before giving it the pressure setpoint;
        /// flowSetpoint is not used. Always returns true.
        /// </summary>
        public override bool StartControlPressure(int pressureSetpoint, int flowSetpoint)
        {
            OpenValve(ValveType.PurgeValve, true);
            OpenValve(ValveType.PVN22, true);
            OpenValve(ValveType.GasValve, false);
            OpenValve(ValveType.TurboPumpingValve, true);
            TurnPendulumValve(true);
            SetPVPressure(pressureSetpoint);
            return true;
        }

        /// <summary>
        /// Closes PVN22 while keeping the turbo pumping valve and pendulum valve open so the
        /// chamber keeps pumping, then closes the purge valve.
        /// </summary>
        public override async void AbortControlPressure()
        {
            OpenValve(ValveType.PVN22, false);
            OpenValve(ValveType.TurboPumpingValve, true);
            TurnPendulumValve(true);
            // Task.Delay(0) returns an already completed task, so the purge valve still closes
            // before this call returns.
            await Task.Delay(0);
            OpenValve(ValveType.PurgeValve, false);
        }

        /// <summary>
        /// Returns the heater's own result for the move request; PreparePlace, PreparePick and
        /// EndPlace move the heater through the same call.
        /// </summary>
        public override bool HighTemperatureHeaterGotoPosition(HighTemperatureHeaterPosition highTemperatureHeaterPosition)
        {
            return _highTemperatureHeater.GotoPosition(highTemperatureHeaterPosition);
        }

        /// <summary>
        /// Writes the setpoint property directly and always reports true.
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
        /// Place and pick both move the heater to Position2; the IsOK checks then wait for that
        /// position and the wafer-transfer switch.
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
        /// Both conditions must hold; the heater at Position2 without the transfer switch true is
        /// not ready.
        /// </summary>
        public override bool PreparePlaceIsOK()
        {
            return _highTemperatureHeater.CurrentPosition == HighTemperatureHeaterPosition.Position2
                && _WaferTransferPosi_sw.Value;
        }

        public override bool PreparePickIsOK()
        {
            return _highTemperatureHeater.CurrentPosition == HighTemperatureHeaterPosition.Position2
                && _WaferTransferPosi_sw.Value;
        }

        /// <summary>
        /// After a place the heater is sent to Position3, which EndPlaceIsOK then waits for.
        /// </summary>
        public override bool EndPlace()
        {
            if (!_highTemperatureHeater.GotoPosition(HighTemperatureHeaterPosition.Position3))
            {
                LOG.Write(eEvent.ERR_PROCESS, Module, $"Set High Temperature Heater To Position2 failed");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Nothing is moved after a pick; EndPickIsOK only waits for the slit door to be closed.
        /// </summary>
        public override bool EndPick()
        {
            return true;
        }

        public override bool EndPlaceIsOK()
        {
            return _highTemperatureHeater.CurrentPosition == HighTemperatureHeaterPosition.Position3;
        }

        /// <summary>
        /// Waits on the slit door only, not on any heater position.
        /// </summary>
        public override bool EndPickIsOK()
        {
            return CheckSlitDoorClose();
        }

        /// <summary>
        /// Turns RF off only if a generator exists and reports power on, and closes the pendulum
        /// valve only if it reads open.
        /// </summary>
        public override void RTCloseEvent()
        {
            if (_Generator != null && _Generator.IsPowerOn)
                GeneratorPowerOn(false);
            if (PendulumValveIsOpen())
                TurnPendulumValve(false);
        }
        /// <summary>
        /// Checks water flow, generator interlock and gas state in that order; because GasIsOff
        /// keeps timer state, each call here also advances that timer.
        /// </summary>
        public override bool RFInterlock(VenusDevice device)
        {
            var evt = eEvent.ERR_RF_POWERUP_FAIL;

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

            // A true result here needs gas to have been off for 1.5 to 2.5 s across repeated
            // calls, so a single call right after gas stops passes this check.
            if (GasIsOff())
            {
                LOG.Write(evt, Module, $"Cannot Power ON {device} as Gas is OFF.");
                return false;
            }
            return true;
        }
        /// <summary>
        /// Reports gas off once when either all eight MFC valves are closed or all eight feedbacks
        /// are below 1, and that state has lasted between 1500 and 2500 ms on the timer; any other
        /// state resets the timer and clears _GasFlag.
        /// </summary>
        private bool GasIsOff()
        {
            // Both sides also require !_GasFlag, so the call after a true result always takes the
            // else branch, which clears the flag and restarts the cycle.
            if ((!IsMfc1ValveOpened && !IsMfc2ValveOpened
                && !IsMfc3ValveOpened && !IsMfc4ValveOpened
                && !IsMfc5ValveOpened && !IsMfc6ValveOpened
                && !IsMfc7ValveOpened && !IsMfc8ValveOpened && !_GasFlag)
                || (MFC1FeedBack < 1 && MFC2FeedBack < 1
                    && MFC3FeedBack < 1 && MFC4FeedBack < 1
                    && MFC5FeedBack < 1 && MFC6FeedBack < 1
                    && MFC7FeedBack < 1 && MFC8FeedBack < 1 && !_GasFlag))
            {
                // Example: gas goes off at t=0; calls before 1.5 s return false, a call at 1.8 s
                // resets the timer and returns true, and the next call returns false and clears
                // the flag.
                if (!_GasRFStopWatch.IsRunning) _GasRFStopWatch.Start();
                // If no call arrives inside the 1500 to 2500 ms window, the timer keeps running
                // and this branch keeps returning false until the gas condition changes and the
                // else branch resets it.
                if (_GasRFStopWatch.ElapsedMilliseconds > 1500 && _GasRFStopWatch.ElapsedMilliseconds < 2500)
                {
                    _GasRFStopWatch.Reset();
                    _GasFlag = true;
                    return true;
                }
            }
            else
            {
                // Gas seen on, or a report just made, stops and zeroes the timer so the next off
                // period is timed from zero.
                _GasRFStopWatch.Reset();
                _GasFlag = false;
            }
            return false;
        }

        /// <summary>
        /// With no delay argument, CloseValves finishes all its valve closures before RF and bias
        /// power are turned off.
        /// </summary>
        public override void PMInError()
        {
            // Closes every valve that CloseValves handles and stops all process gas sticks.
            this.CloseValves();
            GeneratorPowerOn(false);
            GeneratorBiasPowerOn(false);
        }

        /// <summary>
        /// Switches the leak-check mode output on or off and always reports true.
        /// </summary>
        public override bool SetLeakCheckMode(bool ison)
        {
            if (ison)
                _leakCheckMode.TurnOn();
            else
                _leakCheckMode.TurnOff();
            return true;
        }
        #endregion
    }
}
