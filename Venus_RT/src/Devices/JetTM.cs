/*
 * Wraps the transfer module's hardware behind one object: lids, slit doors, the pump, vent, purge
 * and exhaust valves, the vacuum and ATM switches, gauges, flow controllers and dry pumps of the
 * TM and its two load locks. The constructor looks up every device by name, picks each dry pump
 * from configuration, builds the pre-rotation map, publishes live values and registers operator
 * commands. Callers then use ModuleName-keyed helpers to read pressures and states, turn valves
 * and move slit doors. Opening a TM-side door is gated on ATM or vacuum state and a
 * pressure-difference limit. One shared field, _llPumpingState, lets only one load lock at a time
 * hold the pumping claim through TryGetLLPump and ReleasePump.
 */
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.Device.Unit;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.Utilities;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.TMs;
using System;
using System.Collections.Generic;
using MECF.Framework.Common.Device.Bases;
using Venus_Core;
using Venus_RT.Devices.IODevices;
using Venus_RT.Modules;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Sorter.Common;
using Torrozo.Core.RT.Device;

namespace Venus_RT.Devices
{
    /// <summary>
    /// TM device built on TMBase under the name "TM". Most public members are thin switches that
    /// map a ModuleName onto the matching device field and return false, 0 or nothing for modules
    /// they do not handle.
    /// </summary>
    class JetTM : TM.TMBase
    {
        /// <summary>
        /// Records which load lock holds the pumping claim granted by TryGetLLPump. Idle means
        /// neither holds it.
        /// </summary>
        public enum LLPumpState
        {
            Idle = 0,
            LLAUsing = 1,
            LLBUsing = 2,
        }

        private readonly IoLid _TMLid;
        private readonly IoLid _LLALid;
        private readonly IoLid _LLBLid;
        private readonly IoLid _PMALid;
        private readonly IoLid _PMBLid;
        private readonly IoLid _PMCLid;
        private readonly IoLid _PMDLid;

        private readonly IoCylinder _LLATSlitDoor;
        private readonly IoCylinder _LLBTSlitDoor;

        private readonly IoCylinder _PMASlitDoor;
        private readonly IoCylinder _PMBSlitDoor;
        private readonly IoCylinder _PMCSlitDoor;
        private readonly IoCylinder _PMDSlitDoor;
      
        private readonly IoCylinder _LLAESlitDoor;
        private readonly IoCylinder _LLBESlitDoor;
        
        private readonly IoValve _TMN2Valve;

        private readonly IoValve _TMSoftPumpValve;
        private readonly IoValve _TMFastPumpValve;
        private readonly IoValve _TMPurgeValve;
        private readonly IoValve _TMVentValve;

        private readonly IoValve _LLASoftPumpValve;
        private readonly IoValve _LLAFastPumpValve;
        private readonly IoValve _LLAPurgeValve;
        private readonly IoValve _LLAVentValve;
       
        private readonly IoValve _LLASoftVentValve;
        private readonly IoValve _LLAFastVentValve;

        private readonly IoValve _LLBSoftVentValve;
        private readonly IoValve _LLBFastVentValve;

        private readonly IoValve _LLBSoftPumpValve;
        private readonly IoValve _LLBFastPumpValve;
        private readonly IoValve _LLBPurgeValve;
        private readonly IoValve _LLBVentValve;
        private readonly IoValve _WaferRelayValve;
        private readonly IoValve _TMVacAtmMode;      //ATM真空模式切换阀

        private readonly IoValve _TMVentExhaustValve;
        private readonly IoValve _LLAVentExhaustValve;
        private readonly IoValve _LLBVentExhaustValve;

        private readonly IoSensor _TMPowerOn;
        private readonly IoSensor _TMInSafty;
        private readonly IoSensor _WaferLeakSensor;
        private readonly IoSensor _EFEMSideDoorClosed;
        private readonly IoSensor _TMPCWFlowSwitch;
        private readonly IoSensor _LLAPCWFlowSwitch;
        private readonly IoSensor _LLBPCWFlowSwitch;
        private readonly IoSensor _TMLidClosed;

        private readonly IoSensor _CDAPressureSwitch;
        private readonly IoSensor _VaccumPressureSwitch;
        private readonly IoSensor _N2PressureSwitch;

        private readonly IoSensor _TMRobotNotExtendPMA;
        private readonly IoSensor _TMRobotNotExtendPMB;
        private readonly IoSensor _TMRobotNotExtendPMC;
        private readonly IoSensor _TMRobotNotExtendPMD;
        private readonly IoSensor _TMRobotNotExtendLLA;
        private readonly IoSensor _TMRobotNotExtendLLB;

        private readonly IoSensor _EfemRobotNotExtendLLA;
        private readonly IoSensor _EfemRobotNotExtendLLB;

        //Vac atm switch
        private readonly IoSensor _TMVacSwitch;
        private readonly IoSensor _LLAVacSwitch;
        private readonly IoSensor _LLBVacSwitch;

        private readonly IoSensor _TMATMSwitch;
        private readonly IoSensor _LLAATMSwitch;
        private readonly IoSensor _LLBATMSwitch;

        //AC
        private readonly IoSensor _ACRack1FanOK;
        private readonly IoSensor _ACRack1SmokeDetectOK;
        private readonly IoSensor _ACRack2FanOK;
        private readonly IoSensor _ACRack2SmokeDetectOK;
        private readonly IoSensor _ACRack1MainBreakerOnOK;
        private readonly IoSensor _ACRack2MainBreakerOnOK;

        private readonly IoSwitch _TM_PressureMode_Switch;
        private readonly IoSwitch _LLA_PressureMode_Switch;
        private readonly IoSwitch _LLB_PressureMode_Switch;

        private readonly IoMfc _TMMfc;
        private readonly IoMfc _LLAMfc;
        private readonly IoMfc _LLBMfc;

        private readonly PumpBase _TMPump;
        private readonly PumpBase _LLAPump;
        private readonly PumpBase _LLBPump;

        private readonly IoTMPressureCtrl _presureCtrl;     //压力控制

        /// <summary>
        /// Starts at Idle. Only TryGetLLPump moves it to LLAUsing or LLBUsing, and only
        /// ReleasePump, called for the same load lock, moves it back to Idle.
        /// </summary>
        private LLPumpState _llPumpingState = LLPumpState.Idle;


        /// <summary>
        /// Closed is taken as the lid's OFF feedback being set. Every lid property below follows
        /// the same rule, and CheckLidClosed is built on them.
        /// </summary>
        public bool TMLidClosed => _TMLid.OFFFeedback;

        public bool LLALidClosed => _LLALid.OFFFeedback;

        public bool LLBLidClosed => _LLBLid.OFFFeedback;

        public bool PMALidClosed => _PMALid.OFFFeedback;
      
        public bool PMBLidClosed => _PMBLid.OFFFeedback;
    
        public bool PMCLidClosed => _PMCLid.OFFFeedback;
      
        public bool PMDLidClosed => _PMDLid.OFFFeedback;
      
        /// <summary>
        /// A door counts as Closed or Open only when its cylinder state is exactly Close or Open.
        /// In any other state both properties of the pair read false, so callers must not treat
        /// "not open" as "closed".
        /// </summary>
        public bool IsLLASlitDoorClosed => _LLATSlitDoor.State == CylinderState.Close;
        public bool IsLLASlitDoorOpen => _LLATSlitDoor.State == CylinderState.Open;

        public bool IsLLAESlitDoorClosed => _LLAESlitDoor.State == CylinderState.Close;
        public bool IsLLAESlitDoorOpen => _LLAESlitDoor.State == CylinderState.Open;

        public bool IsLLBSlitDoorClosed => _LLBTSlitDoor.State == CylinderState.Close;
        public bool IsLLBSlitDoorOpen => _LLBTSlitDoor.State == CylinderState.Open;

        public bool IsLLBESlitDoorClosed => _LLBESlitDoor.State == CylinderState.Close;
        public bool IsLLBESlitDoorOpen => _LLBESlitDoor.State == CylinderState.Open;

        /// <summary>
        /// Vacuum and ATM come from separate switches, so each is read on its own rather than as
        /// the negation of the other. IsModuleVaccum and IsModuleATM use these for the TM and both
        /// load locks.
        /// </summary>
        public bool IsTMVac => _TMVacSwitch.Value;//TM vacuum 气动阀真空管报
        public bool IsLLAVac => _LLAVacSwitch.Value;//LLA vacuum 气动阀真空管报
        public bool IsLLBVac => _LLBVacSwitch.Value;//LLB vacuum 气动阀真空管报
        public bool IsTMATM => _TMATMSwitch.Value;//TM ATM 气动阀大气管报
        public bool IsLLAATM => _LLAATMSwitch.Value;//LLA ATM 气动阀大气管报
        public bool IsLLBATM => _LLBATMSwitch.Value;//LLB ATM 气动阀大气管报

        public bool IsTMPowerOn => _TMPowerOn.Value;
        public bool IsTMInSafty => _TMInSafty.Value;
        /// <summary>
        /// Each valve property returns the valve's Status. The Check*Closed methods read these, and
        /// TryGetLLPump reads the load-lock pump valves.
        /// </summary>
        public bool IsLLAFastPumpOpen => _LLAFastPumpValve.Status;
        public bool IsLLASoftPumpOpen => _LLASoftPumpValve.Status;
        public bool IsLLBFastPumpOpen => _LLBFastPumpValve.Status;
        public bool IsLLBSoftPumpOpen => _LLBSoftPumpValve.Status;
        public bool IsLLAVentValveOpen => _LLAVentValve.Status;
        public bool IsLLAPurgeValveOpen => _LLAPurgeValve.Status;
        public bool IsLLBVentValveOpen => _LLBVentValve.Status;
        public bool IsLLBPurgeValveOpen => _LLBPurgeValve.Status;
        public bool IsTMVentValveOpen => _TMVentValve.Status;
        public bool IsTMPurgeValveOpen => _TMPurgeValve.Status;
        public bool IsTMFastPumpOpen => _TMFastPumpValve.Status;
        public bool IsTMSoftPumpOpen => _TMSoftPumpValve.Status;

        /// <summary>
        /// Raw sensor values. TMRobotNotExtendModule and EFEMRobotNotExtendModule pick one of these
        /// by module.
        /// </summary>
        public bool TMRobotNotExtendToPMA => _TMRobotNotExtendPMA.Value;
        public bool TMRobotNotExtendToPMB => _TMRobotNotExtendPMB.Value;
        public bool TMRobotNotExtendToPMC => _TMRobotNotExtendPMC.Value;
        public bool TMRobotNotExtendToPMD => _TMRobotNotExtendPMD.Value;
        public bool TMRobotNotExtendToLLA => _TMRobotNotExtendLLA.Value;
        public bool TMRobotNotExtendToLLB => _TMRobotNotExtendLLB.Value;

        public bool EfemRobotNotExtendToLLA => _EfemRobotNotExtendLLA.Value;
        public bool EfemRobotNotExtendToLLB => _EfemRobotNotExtendLLB.Value;

        /// <summary>
        /// TM and load-lock pressures come from gauges owned by the pressure controller device. The
        /// PM pressures further down come from the PM modules instead.
        /// </summary>
        public override double ChamberPressure => _presureCtrl.TMPressureGauge.Value;
        public double LLAPressure => _presureCtrl.LLAPressureGauge.Value;
        public double LLBPressure => _presureCtrl.LLBPressureGauge.Value;

        public override double ForelinePressure => _presureCtrl.MFForelineGauge.Value;
        public double LLAForelinePressure => _presureCtrl.LLAForelineGauge.Value;
        public double LLBForelinePressure => _presureCtrl.LLBForelineGauge.Value;

        /// <summary>
        /// A pump field stays null when its dry pump is not set up as digital I/O, or when the
        /// manufacturer setting matches neither branch. These properties then report false instead
        /// of dereferencing null.
        /// </summary>
        public bool TMPumpIsRunning => _TMPump == null ? false : _TMPump.IsRunning;
        public bool LLAPumpIsRunning => _LLAPump == null ? false : _LLAPump.IsRunning;
        public bool LLBPumpIsRunning => _LLBPump == null ? false : _LLBPump.IsRunning;

        /// <summary>
        /// Each read goes through the RouteManager singleton to the PM module. GetModulePressure
        /// and the slit-door pressure check therefore depend on those modules existing.
        /// </summary>
        public double PMAPressure => Singleton<RouteManager>.Instance.PMA.ChamberPressure;
        public double PMBPressure => Singleton<RouteManager>.Instance.PMB.ChamberPressure;
        public double PMCPressure => Singleton<RouteManager>.Instance.PMC.ChamberPressure;
        public double PMDPressure => Singleton<RouteManager>.Instance.PMD.ChamberPressure;
        public LLPumpState LLPumpStatus => _llPumpingState;

        public bool PMASlitDoorClosed => _PMASlitDoor.State == CylinderState.Close;
        public bool PMASlitDoorOpened => _PMASlitDoor.State == CylinderState.Open;

        public bool PMBSlitDoorClosed => _PMBSlitDoor.State == CylinderState.Close;
        public bool PMBSlitDoorOpened => _PMBSlitDoor.State == CylinderState.Open;

        public bool PMCSlitDoorClosed => _PMCSlitDoor.State == CylinderState.Close;
        public bool PMCSlitDoorOpened => _PMCSlitDoor.State == CylinderState.Open;

        public bool PMDSlitDoorClosed => _PMDSlitDoor.State == CylinderState.Close;
        public bool PMDSlitDoorOpened => _PMDSlitDoor.State == CylinderState.Open;

        /// <summary>
        /// True only when all four PM doors report exactly Close. The load-lock doors are not part
        /// of this check.
        /// </summary>
        public bool AllPMSlitDoorClosed =>
            (PMASlitDoorClosed && PMBSlitDoorClosed && PMCSlitDoorClosed && PMDSlitDoorClosed);

        /// <summary>
        /// Maps a module to the module configured under TM.PreRotation.&lt;module&gt;. The
        /// constructor fills it once and nothing in this class changes it afterwards.
        /// </summary>
        public Dictionary<ModuleName, ModuleName> PreRotateModules { get; private set; }

        public JetTM() : base("TM")
        {
            // Lids use the literal "TM." prefix. For PMs the key is built from the enum text, so
            // ModuleName.PMB gives "TM.PMBLid".
            _TMLid = DEVICE.GetDevice<IoLid>($"TM.{VenusDevice.ALID}");
            _LLALid = DEVICE.GetDevice<IoLid>($"TM.{VenusDevice.LLALID}");
            _LLBLid = DEVICE.GetDevice<IoLid>($"TM.{VenusDevice.LLBLID}");
            _PMALid = DEVICE.GetDevice<IoLid>($"TM.{(ModuleName.PMA)}Lid");
            _PMBLid = DEVICE.GetDevice<IoLid>($"TM.{ModuleName.PMB}Lid");
            _PMCLid = DEVICE.GetDevice<IoLid>($"TM.{ModuleName.PMC}Lid");
            _PMDLid = DEVICE.GetDevice<IoLid>($"TM.{ModuleName.PMD}Lid");

            _LLATSlitDoor = DEVICE.GetDevice<IoCylinder>($"TM.{VenusDevice.LLATSLITDOOR}");
            _LLBTSlitDoor = DEVICE.GetDevice<IoCylinder>($"TM.{VenusDevice.LLBTSLITDOOR}");

            _LLAESlitDoor = DEVICE.GetDevice<IoCylinder>($"TM.{VenusDevice.LLAESLITDOOR}");
            _LLBESlitDoor = DEVICE.GetDevice<IoCylinder>($"TM.{VenusDevice.LLBESLITDOOR}");

            // These keys take the base class's Module as prefix, unlike the lids and load-lock
            // doors above, which use the literal "TM.".
            _PMASlitDoor = DEVICE.GetDevice<IoCylinder>($"{Module}.{ModuleName.PMA}SlitDoor");
            _PMBSlitDoor = DEVICE.GetDevice<IoCylinder>($"{Module}.{ModuleName.PMB}SlitDoor");
            _PMCSlitDoor = DEVICE.GetDevice<IoCylinder>($"{Module}.{ModuleName.PMC}SlitDoor");
            _PMDSlitDoor = DEVICE.GetDevice<IoCylinder>($"{Module}.{ModuleName.PMD}SlitDoor");

            // Valve devices. The Turn*Valve methods write them through TurnValve, and the Is*Open
            // properties read their Status.
            _TMN2Valve = DEVICE.GetDevice<IoValve>($"TM.{VenusDevice.TMN2VALVE}");
            _TMSoftPumpValve = DEVICE.GetDevice<IoValve>($"TM.{VenusDevice.TMSOFTPUMP}");
            _TMFastPumpValve = DEVICE.GetDevice<IoValve>($"TM.{VenusDevice.TMFASTPUMP}");
            _TMPurgeValve = DEVICE.GetDevice<IoValve>($"TM.{VenusDevice.TMN2PURGE}");
            _TMVentValve = DEVICE.GetDevice<IoValve>($"TM.{VenusDevice.TMN2VENT}");

            _LLASoftPumpValve = DEVICE.GetDevice<IoValve>($"TM.{VenusDevice.LLASOFTPUMP}");
            _LLAFastPumpValve = DEVICE.GetDevice<IoValve>($"TM.{VenusDevice.LLAFASTPUMP}");
            _LLAPurgeValve = DEVICE.GetDevice<IoValve>($"TM.{VenusDevice.LLAN2PURGE}");
            _LLAVentValve = DEVICE.GetDevice<IoValve>($"TM.{VenusDevice.LLAN2VENT}");
            _LLASoftVentValve = DEVICE.GetDevice<IoValve>($"TM.{VenusDevice.LLASOFTVENT}");
            _LLAFastVentValve = DEVICE.GetDevice<IoValve>($"TM.{VenusDevice.LLAFASTVENT}");

            _LLBSoftVentValve = DEVICE.GetDevice<IoValve>($"TM.{VenusDevice.LLBSOFTVENT}");
            _LLBFastVentValve = DEVICE.GetDevice<IoValve>($"TM.{VenusDevice.LLBFASTVENT}");

            // The ATM/vacuum mode valve is set once, at the end of this constructor, from
            // RouteManager.IsATMMode.
            _TMVacAtmMode = DEVICE.GetDevice<IoValve>($"TM.{VenusDevice.TM_ATMVAC_MODE}");

            // Exhaust valves are driven only through TurnExhaustValve. CloseModuleAllValves does
            // not close them.
            _TMVentExhaustValve = DEVICE.GetDevice<IoValve>($"TM.{VenusDevice.TMVENTEXHAUST}");
            _LLAVentExhaustValve = DEVICE.GetDevice<IoValve>($"TM.{VenusDevice.LLAVENTEXHAUST}");
            _LLBVentExhaustValve = DEVICE.GetDevice<IoValve>($"TM.{VenusDevice.LLBVENTEXHAUST}");

            _LLBSoftPumpValve = DEVICE.GetDevice<IoValve>($"TM.{VenusDevice.LLBSOFTPUMP}");
            _LLBFastPumpValve = DEVICE.GetDevice<IoValve>($"TM.{VenusDevice.LLBFASTPUMP}");
            _LLBPurgeValve = DEVICE.GetDevice<IoValve>($"TM.{VenusDevice.LLBN2PURGE}");
            _LLBVentValve = DEVICE.GetDevice<IoValve>($"TM.{VenusDevice.LLBN2VENT}");

            _WaferRelayValve = DEVICE.GetDevice<IoValve>($"TM.{VenusDevice.WAFERRELAY}");

            // Status sensors looked up by their device keys.
            _TMPowerOn = DEVICE.GetDevice<IoSensor>($"TM.{VenusDevice.TM_POWER_ON}");
            _TMInSafty = DEVICE.GetDevice<IoSensor>($"TM.{VenusDevice.TM_IN_SAFETY}");
            _WaferLeakSensor = DEVICE.GetDevice<IoSensor>($"TM.{VenusDevice.WAFER_LEAK_SENSOR}");
            _EFEMSideDoorClosed = DEVICE.GetDevice<IoSensor>($"TM.{VenusDevice.SIDE_DOOR_WELD_CLOSED}");
            _TMPCWFlowSwitch = DEVICE.GetDevice<IoSensor>($"TM.{VenusDevice.TM_PCW_FLOW_SWITCH}");
            _LLAPCWFlowSwitch = DEVICE.GetDevice<IoSensor>($"TM.{VenusDevice.LLA_PCW_FLOW_SWITCH}");
            _LLBPCWFlowSwitch = DEVICE.GetDevice<IoSensor>($"TM.{VenusDevice.LLB_PCW_FLOW_SWITCH}");
            _TMLidClosed = DEVICE.GetDevice<IoSensor>($"TM.{VenusDevice.TM_MODULE_WELD_CLOSED}");

            _CDAPressureSwitch = DEVICE.GetDevice<IoSensor>($"TM.{VenusDevice.CDA_PRESSURE_SWITCH}");
            _VaccumPressureSwitch = DEVICE.GetDevice<IoSensor>($"TM.{VenusDevice.VACUUM_PRESSURE_SWITCH}");
            _N2PressureSwitch =  DEVICE.GetDevice<IoSensor>($"TM.{VenusDevice.N2_PRESSURE_SWITCH}");

            // Robot-not-extended sensors, read through the TMRobotNotExtendTo* and
            // EfemRobotNotExtendTo* properties.
            _TMRobotNotExtendPMA = DEVICE.GetDevice<IoSensor>($"TM.{VenusDevice.TMROBOTNOTEXTENDPMA}");
            _TMRobotNotExtendPMB = DEVICE.GetDevice<IoSensor>($"TM.{VenusDevice.TMROBOTNOTEXTENDPMB}");
            _TMRobotNotExtendPMC = DEVICE.GetDevice<IoSensor>($"TM.{VenusDevice.TMROBOTNOTEXTENDPMC}");
            _TMRobotNotExtendPMD = DEVICE.GetDevice<IoSensor>($"TM.{VenusDevice.TMROBOTNOTEXTENDPMD}");
            _TMRobotNotExtendLLA = DEVICE.GetDevice<IoSensor>($"TM.{VenusDevice.TMROBOTNOTEXTENDLLA}");
            _TMRobotNotExtendLLB = DEVICE.GetDevice<IoSensor>($"TM.{VenusDevice.TMROBOTNOTEXTENDLLB}");
            _EfemRobotNotExtendLLA = DEVICE.GetDevice<IoSensor>($"TM.{VenusDevice.EFEMROBOTNOTEXTENDLLA}");
            _EfemRobotNotExtendLLB = DEVICE.GetDevice<IoSensor>($"TM.{VenusDevice.EFEMROBOTNOTEXTENDLLB}");

            // Vacuum and ATM switches behind the IsTMVac, IsLLAVac, IsTMATM and related
            // properties.
            _TMVacSwitch = DEVICE.GetDevice<IoSensor>($"TM.{VenusDevice.TM_VAC_SENS}");
            _LLAVacSwitch = DEVICE.GetDevice<IoSensor>($"TM.{VenusDevice.LLA_VAC_SENS}");
            _LLBVacSwitch = DEVICE.GetDevice<IoSensor>($"TM.{VenusDevice.LLB_VAC_SENS}");
            _TMATMSwitch = DEVICE.GetDevice<IoSensor>($"TM.{VenusDevice.TM_ATM_SENS}");
            _LLAATMSwitch = DEVICE.GetDevice<IoSensor>($"TM.{VenusDevice.LLA_ATM_SENS}");
            _LLBATMSwitch = DEVICE.GetDevice<IoSensor>($"TM.{VenusDevice.LLB_ATM_SENS}");

            _ACRack1FanOK = DEVICE.GetDevice<IoSensor>($"TM.{VenusDevice.TM_VAC_SENS}");
            _ACRack1SmokeDetectOK = DEVICE.GetDevice<IoSensor>($"TM.{VenusDevice.TM_VAC_SENS}");
            _ACRack2FanOK = DEVICE.GetDevice<IoSensor>($"TM.{VenusDevice.TM_VAC_SENS}");
            _ACRack2SmokeDetectOK = DEVICE.GetDevice<IoSensor>($"TM.{VenusDevice.TM_VAC_SENS}");
            _ACRack1MainBreakerOnOK = DEVICE.GetDevice<IoSensor>($"TM.{VenusDevice.TM_VAC_SENS}");
            _ACRack2MainBreakerOnOK = DEVICE.GetDevice<IoSensor>($"TM.{VenusDevice.TM_VAC_SENS}");

            // These keys are literal strings. SwitchTM/LLA/LLBPressureMode toggle the switches,
            // and the Set*Flow methods turn them off before writing a flow setpoint.
            _TM_PressureMode_Switch = DEVICE.GetDevice<IoSwitch>("TM.TMPressureModeSwitch");
            _LLA_PressureMode_Switch = DEVICE.GetDevice<IoSwitch>("TM.LLAPressureModeSwitch");
            _LLB_PressureMode_Switch = DEVICE.GetDevice<IoSwitch>("TM.LLBPressureModeSwitch");
           

            // Flow controllers whose SetPoint is written by the Set*Flow methods and by the
            // TM.SetChamberFlow command.
            _TMMfc = DEVICE.GetDevice<IoMfc>($"{Module}.TM_MFC1");
            _LLAMfc = DEVICE.GetDevice<IoMfc>($"{Module}.LLA_MFC1");
            _LLBMfc = DEVICE.GetDevice<IoMfc>($"{Module}.LLB_MFC1");

            // Supplies every TM and load-lock gauge read above and takes the pressure setpoints
            // from the Set*Pressure methods.
            _presureCtrl = DEVICE.GetDevice<IoTMPressureCtrl>($"TM.{VenusDevice.PRESSURECTRL}");
            

            // Dry Pump
            if (SC.GetValue<int>("TM.DryPump.CommunicationType") == (int)DryPumpType.DigitalIo)
            {
                // The manufacturer setting chooses both the device class and the device key
                // (Dry_Pump or PUMP). Any other value leaves the TM pump null.
                if (SC.GetValue<int>("TM.DryPump.MFG") == (int)PumpMfgType.Sky)
                    _TMPump = DEVICE.GetDevice<SkyPump>($"TM.{VenusDevice.Dry_Pump}");
                else if (SC.GetValue<int>("TM.DryPump.MFG") == (int)PumpMfgType.Edwards)
                    _TMPump = DEVICE.GetDevice<EdwardsPump>($"TM.{VenusDevice.PUMP}");
            }

            // Same selection for the LLA pump, under the "LLA." prefix and its own configuration
            // keys.
            if (SC.GetValue<int>("LLA.DryPump.CommunicationType") == (int)DryPumpType.DigitalIo)
            {
                if (SC.GetValue<int>("LLA.DryPump.MFG") == (int)PumpMfgType.Sky)
                    _LLAPump = DEVICE.GetDevice<SkyPump>($"LLA.{VenusDevice.Dry_Pump}");
                else if (SC.GetValue<int>("LLA.DryPump.MFG") == (int)PumpMfgType.Edwards)
                    _LLAPump = DEVICE.GetDevice<EdwardsPump>($"LLA.{VenusDevice.PUMP}");
            }

            // Same selection for the LLB pump, under the "LLB." prefix.
            if (SC.GetValue<int>("LLB.DryPump.CommunicationType") == (int)DryPumpType.DigitalIo)
            {
                if (SC.GetValue<int>("LLB.DryPump.MFG") == (int)PumpMfgType.Sky)
                    _LLBPump = DEVICE.GetDevice<SkyPump>($"LLB.{VenusDevice.Dry_Pump}");
                else if (SC.GetValue<int>("LLB.DryPump.MFG") == (int)PumpMfgType.Edwards)
                    _LLBPump = DEVICE.GetDevice<EdwardsPump>($"LLB.{VenusDevice.PUMP}");
            }

            // Pre Rotate
            PreRotateModules = new Dictionary<ModuleName, ModuleName>();
            // The six modules that may carry a pre-rotation entry. Each appears once, so the Add
            // below cannot meet a duplicate key.
            var preRotateCandidates = new List<ModuleName>()
            {
                ModuleName.LLA,
                ModuleName.LLB,
                ModuleName.PMA,
                ModuleName.PMB,
                ModuleName.PMC,
                ModuleName.PMD,
            };

            foreach (var mModule in preRotateCandidates)
            {
                // Only a value of exactly three characters is considered. For example, "PMC"
                // stored under TM.PreRotation.LLA yields the entry LLA → PMC. Values of any other
                // length are skipped without an entry.
                string value = SC.GetStringValue($"TM.PreRotation.{mModule}");
                if (value.Length == 3)
                {
                    // The text is converted to a ModuleName, and targets that are neither a PM nor
                    // a load lock are dropped.
                    ModuleName target = ModuleHelper.Converter(value);
                    if (!ModuleHelper.IsPm(target) && !ModuleHelper.IsLoadLock(target))
                    {
                        // ignore it
                        continue;
                    }

                    // A module that names itself gets no entry, so the map holds only real
                    // redirections.
                    if (target != mModule)
                    {
                        PreRotateModules.Add(mModule, target);
                    }
                }
            }

            // These pump-running and lid values are published with the IgnoreSaveDB flag. The
            // pressure and PV entries below are subscribed without a flag.
            DATA.Subscribe("TM.PumpIsRunning", () => TMPumpIsRunning, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe("TM.TMLidClosed", () => TMLidClosed, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe("TM.LLALidClosed", () => LLALidClosed, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe("TM.LLBLidClosed", () => LLBLidClosed, SubscriptionAttribute.FLAG.IgnoreSaveDB);

            DATA.Subscribe("LLA.PumpIsRunning", () => LLAPumpIsRunning, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe("LLB.PumpIsRunning", () => LLBPumpIsRunning, SubscriptionAttribute.FLAG.IgnoreSaveDB);

            // Published under the base class's Name. Each poll reads the current gauge value
            // through the properties above.
            DATA.Subscribe($"{Name}.LLAPressure", () => LLAPressure);
            DATA.Subscribe($"{Name}.LLBPressure", () => LLBPressure);

            // Each poll reads an analog input through GetAiValue, using a name built from Module
            // and a fixed suffix.
            DATA.Subscribe($"{Name}.PV.CDA_PRES", () => GetAiValue($"{Module}.AI_CDA_PRES_PV"));
            DATA.Subscribe($"{Name}.PV.N2_PRES", () => GetAiValue($"{Module}.AI_N2_PRES_PV"));
            DATA.Subscribe($"{Name}.PV.TMWATER_FLOW", () => GetAiValue($"{Module}.AI_TM_WATER_FLOW_PV"));
            DATA.Subscribe($"{Name}.PV.LLAWATER_FLOW", () => GetAiValue($"{Module}.AI_LLA_WATER_FLOW_PV"));
            DATA.Subscribe($"{Name}.PV.LLBWATER_FLOW", () => GetAiValue($"{Module}.AI_LLB_WATER_FLOW_PV"));

            // args[0] must be a boxed bool. The pump field must be non-null, which holds only when
            // the constructor created the pump. The handler returns true once the call is made.
            OP.Subscribe("TM.ControlPump", (string cmd, object[] args) =>
            {
                _TMPump.SetPumpOnOff((bool)(args[0]));
                return true;
            });
            OP.Subscribe("LLA.ControlPump", (string cmd, object[] args) =>
            {
                _LLAPump.SetPumpOnOff((bool)(args[0]));
                return true;
            });
            OP.Subscribe("LLB.ControlPump", (string cmd, object[] args) =>
            {
                _LLBPump.SetPumpOnOff((bool)(args[0]));
                return true;
            });
            // args[0] is unboxed as int, so a boxed double or a string would throw
            // InvalidCastException. The value goes straight to the controller.
            OP.Subscribe("TM.SetChamberPressure", (string cmd, object[] args) =>
            {
                _presureCtrl.SetTMPressure((int)args[0]);
                return true;
            });
            // Writes the TM flow setpoint directly without turning pressure mode off, unlike
            // SetTMFlow.
            OP.Subscribe("TM.SetChamberFlow", (string cmd, object[] args) =>
            {
                _TMMfc.SetPoint = (int)args[0];
                return true;
            });

            // args[0] is parsed by name into ModuleName, and Enum.Parse throws on text it does not
            // know. Refusals are logged inside TurnMFSlitDoor, and this handler returns true
            // whatever that method answers.
            OP.Subscribe("TM.SetMFSlitDoor", (string cmd, object[] args) =>
            {
                var mod = (ModuleName)Enum.Parse(typeof(ModuleName), args[0].ToString());
                string reason;
                TurnMFSlitDoor(mod, (bool)args[1], out reason);
                return true;
            });
            // Same pattern for the EFEM-side doors: the result and reason from TurnEFEMSlitDoor
            // stay inside the handler, and it returns true.
            OP.Subscribe("TM.SetEFEMSlitDoor", (string cmd, object[] args) =>
            {
                var mod = (ModuleName)Enum.Parse(typeof(ModuleName), args[0].ToString());
                string reason;
                TurnEFEMSlitDoor(mod, (bool)args[1], out reason);
                return true;
            });
            // Drives the mode valve on when RouteManager.IsATMMode is set and off otherwise. The
            // message from TurnValve is not used.
            string msg;
            _TMVacAtmMode.TurnValve(RouteManager.IsATMMode, out msg);
        }

        public override void Monitor()
        {
        }
        /// <summary>
        /// Turn on/off soft pump valve of LL and TM.
        /// </summary>
        /// <param name="mod"></param>
        /// <param name="bOn"></param>
        public void TurnSoftPumpValve(ModuleName mod, bool bOn)
        {
            string msg;
            // Only LLA, LLB and TM have soft pump valves here. Any other module falls through the
            // switch and nothing is commanded.
            switch (mod)
            {
                case ModuleName.LLA:
                    _LLASoftPumpValve.TurnValve(bOn, out msg);
                    break;
                case ModuleName.LLB:
                    _LLBSoftPumpValve.TurnValve(bOn, out msg);
                    break;
                case ModuleName.TM:
                    _TMSoftPumpValve.TurnValve(bOn, out msg);
                    break;
            }
        }
        /// <summary>
        /// Turn on/off fast pump valve of LL and TM.
        /// </summary>
        /// <param name="mod"></param>
        /// <param name="bOn"></param>
        public void TurnFastPumpValve(ModuleName mod, bool bOn)
        {
            string msg;
            // Same mapping for the fast pump valves. Other modules do nothing, and TurnValve's
            // message is dropped.
            switch (mod)
            {
                case ModuleName.LLA:
                    _LLAFastPumpValve.TurnValve(bOn, out msg);
                    break;
                case ModuleName.LLB:
                    _LLBFastPumpValve.TurnValve(bOn, out msg);
                    break;
                case ModuleName.TM:
                    _TMFastPumpValve.TurnValve(bOn, out msg);
                    break;
            }
        }
        /// <summary>
        /// Turn on/off vent valve of LL and TM.
        /// </summary>
        /// <param name="mod"></param>
        /// <param name="bOn"></param>
        public void TurnVentValve(ModuleName mod, bool bOn)
        {
            string msg;
            // Same mapping for the N2 vent valves, which are the ones that IsLLAVentValveOpen and
            // CheckVentValveClosed observe.
            switch (mod)
            {
                case ModuleName.LLA:
                    _LLAVentValve.TurnValve(bOn, out msg);
                    break;
                case ModuleName.LLB:
                    _LLBVentValve.TurnValve(bOn, out msg);
                    break;
                case ModuleName.TM:
                    _TMVentValve.TurnValve(bOn, out msg);
                    break;
            }
        }
        /// <summary>
        /// Turns the N2 purge valve of LLA, LLB or TM. Other modules do nothing.
        /// </summary>
        public void TurnPurgeValve(ModuleName mod, bool bOn)
        {
            string msg;
            switch (mod)
            {
                case ModuleName.LLA:
                    _LLAPurgeValve.TurnValve(bOn, out msg);
                    break;
                case ModuleName.LLB:
                    _LLBPurgeValve.TurnValve(bOn, out msg);
                    break;
                case ModuleName.TM:
                    _TMPurgeValve.TurnValve(bOn, out msg);
                    break;
            }
        }
        /// <summary>
        /// Turns the single TM N2 valve, which is not keyed by module.
        /// </summary>
        public void TurnN2Valve(bool bOn)
        {
            string msg;
            _TMN2Valve.TurnValve(bOn, out msg);
        }
        /// <summary>
        /// Closes fast pump, soft pump, vent and purge valves, in that order, for LLA, LLB or TM.
        /// Exhaust valves are left as they are, and for any other module all four calls do nothing.
        /// </summary>
        public void CloseModuleAllValves(ModuleName mod)
        {
            TurnFastPumpValve(mod, false);
            TurnSoftPumpValve(mod, false);
            TurnVentValve(mod, false);
            TurnPurgeValve(mod, false);
        }

        /// <summary>
        /// Returns the gauge or PM pressure for the module, or 0 for any module not listed.
        /// TurnMFSlitDoor compares two of these values against a configured limit.
        /// </summary>
        public double GetModulePressure(ModuleName mod)
        {
            switch (mod)
            {
                case ModuleName.LLA:
                    return LLAPressure;

                case ModuleName.LLB:
                    return LLBPressure;

                case ModuleName.TM:
                    return ChamberPressure;

                case ModuleName.PMA:
                    return PMAPressure;

                case ModuleName.PMB:
                    return PMBPressure;

                case ModuleName.PMC:
                    return PMCPressure;

                case ModuleName.PMD:
                    return PMDPressure;

                default:
                    return 0;
            }
        }
        /// <summary>
        /// Only the TM and the load locks have foreline gauges here. PMs and every other module get
        /// 0.
        /// </summary>
        public double GetModuleForelinePressure(ModuleName mod)
        {
            switch (mod)
            {
                case ModuleName.LLA:
                    return LLAForelinePressure;

                case ModuleName.LLB:
                    return LLBForelinePressure;

                case ModuleName.TM:
                    return ForelinePressure;

                default:
                    return 0;
            }
        }
        /// <summary>
        /// The TM and load locks answer from their ATM switches, PMs from their module's IsAtm, and
        /// anything else answers false. That false makes open requests for unknown modules fail the
        /// ATM checks.
        /// </summary>
        public bool IsModuleATM(ModuleName mod)
        {
            switch (mod)
            {
                case ModuleName.LLA:
                    return IsLLAATM;

                case ModuleName.LLB:
                    return IsLLBATM;

                case ModuleName.TM:
                    return IsTMATM;

                case ModuleName.PMA:
                    return Singleton<RouteManager>.Instance.PMA.IsAtm;

                case ModuleName.PMB:
                    return Singleton<RouteManager>.Instance.PMB.IsAtm;

                case ModuleName.PMC:
                    return Singleton<RouteManager>.Instance.PMC.IsAtm;

                case ModuleName.PMD:
                    return Singleton<RouteManager>.Instance.PMD.IsAtm;

                default:
                    return false;
            }
        }
        /// <summary>
        /// Same split as IsModuleATM, using the vacuum switches and each PM's IsVac. Unlisted
        /// modules answer false.
        /// </summary>
        public bool IsModuleVaccum(ModuleName mod)
        {
            switch (mod)
            {
                case ModuleName.LLA:
                    return IsLLAVac;

                case ModuleName.LLB:
                    return IsLLBVac;

                case ModuleName.TM:
                    return IsTMVac;

                case ModuleName.PMA:
                    return Singleton<RouteManager>.Instance.PMA.IsVac;

                case ModuleName.PMB:
                    return Singleton<RouteManager>.Instance.PMB.IsVac;

                case ModuleName.PMC:
                    return Singleton<RouteManager>.Instance.PMC.IsVac;

                case ModuleName.PMD:
                    return Singleton<RouteManager>.Instance.PMD.IsVac;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Covers PM doors only. LLA and LLB answer false here even when their doors are open.
        /// </summary>
        public bool IsPMSlitdoorOpened(ModuleName mod)
        {
            switch (mod)
            {
                case ModuleName.PMA:
                    return PMASlitDoorOpened;

                case ModuleName.PMB:
                    return PMBSlitDoorOpened;

                case ModuleName.PMC:
                    return PMCSlitDoorOpened;

                case ModuleName.PMD:
                    return PMDSlitDoorOpened;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Covers PM doors only, so a load lock always answers false, even with its door closed.
        /// </summary>
        public bool IsPMSlitdoorClosed(ModuleName mod)
        {
            switch (mod)
            {
                case ModuleName.PMA:
                    return PMASlitDoorClosed;

                case ModuleName.PMB:
                    return PMBSlitDoorClosed;

                case ModuleName.PMC:
                    return PMCSlitDoorClosed;

                case ModuleName.PMD:
                    return PMDSlitDoorClosed;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns true as soon as the command is issued, whatever TurnValve reports. It returns
        /// false only for a module other than LLA, LLB or TM.
        /// </summary>
        public bool TurnExhaustValve(ModuleName mod,bool bOn)
        {
            string msg;
            switch (mod)
            {
                case ModuleName.LLA:
                    _LLAVentExhaustValve.TurnValve(bOn, out msg);
                    return true;
                case ModuleName.LLB:
                    _LLBVentExhaustValve.TurnValve(bOn, out msg);
                    return true;
                case ModuleName.TM:
                    _TMVentExhaustValve.TurnValve(bOn, out msg);
                    return true;
            }
            return false;
        }

        //IoMonitor
        public bool CheckLidClosed(ModuleName mod)
        {
            // Logs ERR_TM and returns false when the module's lid is not closed. A module without
            // a case here passes as true.
            switch (mod)
            {
                case ModuleName.LLA:
                    if (!LLALidClosed)
                    {
                        LOG.Write(eEvent.ERR_TM, mod, "LLA Lid not closed"); return false;
                    }
                    break;

                case ModuleName.LLB:
                    if (!LLBLidClosed)
                    {
                        LOG.Write(eEvent.ERR_TM, mod, "LLB Lid not closed"); return false;
                    }
                    break;

                case ModuleName.TM:
                    if (!TMLidClosed)
                    {
                        LOG.Write(eEvent.ERR_TM, mod, "TM Lid not closed"); return false;
                    }
                    break;

                case ModuleName.PMA:
                    if (!PMALidClosed)
                    {
                        LOG.Write(eEvent.ERR_TM, mod, "PMA Lid not closed"); return false;
                    }
                    break;
                case ModuleName.PMB:
                    if (!PMBLidClosed)
                    {
                        LOG.Write(eEvent.ERR_TM, mod, "PMB Lid not closed"); return false;
                    }
                    break;
                case ModuleName.PMC:
                    if (!PMCLidClosed)
                    {
                        LOG.Write(eEvent.ERR_TM, mod, "PMC Lid not closed"); return false;
                    }
                    break;
                case ModuleName.PMD:
                    if (!PMDLidClosed)
                    {
                        LOG.Write(eEvent.ERR_TM, mod, "PMD Lid not closed"); return false;
                    }
                    break;
            }

            return true;
        }
        public bool CheckVentValveClosed(ModuleName mod)
        {
            // Fails with an ERR_TM log when the module's N2 vent valve reports open. Modules other
            // than LLA, LLB and TM pass as true.
            switch (mod)
            {
                case ModuleName.LLA:
                    if (IsLLAVentValveOpen)
                    {
                        LOG.Write(eEvent.ERR_TM, mod, "LLA Vent Valve not closed");
                        return false;
                    }
                    break;

                case ModuleName.LLB:
                    if (IsLLBVentValveOpen)
                    {
                        LOG.Write(eEvent.ERR_TM, mod, "LLB Vent Valve not closed");
                        return false;
                    }
                    break;

                case ModuleName.TM:
                    if (IsTMVentValveOpen)
                    {
                        LOG.Write(eEvent.ERR_TM, mod, "TM Vent Valve not closed");
                        return false;
                    }
                    break;

                default:
                    break;
            }

            return true;
        }
        public bool CheckPurgeValveClosed(ModuleName mod)
        {
            // Same rule for the purge valves. Modules without a case pass as true.
            switch (mod)
            {
                case ModuleName.LLA:
                    if (IsLLAPurgeValveOpen)
                    {
                        LOG.Write(eEvent.ERR_TM, mod, "LLA Purge Valve not closed");
                        return false;
                    }
                    break;

                case ModuleName.LLB:
                    if (IsLLBPurgeValveOpen)
                    {
                        LOG.Write(eEvent.ERR_TM, mod, "LLB Purge Valve not closed");
                        return false;
                    }
                    break;

                case ModuleName.TM:
                    if (IsTMPurgeValveOpen)
                    {
                        LOG.Write(eEvent.ERR_TM, mod, "TM Purge Valve not closed");
                        return false;
                    }
                    break;
            }

            return true;
        }

        public bool CheckPumpValveClosed(ModuleName mod)
        {
            // The fast valve is tested before the soft one. When both are open, only the fast
            // valve is named in the log before returning false.
            switch (mod)
            {
                case ModuleName.LLA:
                    if (IsLLAFastPumpOpen)
                    {
                        LOG.Write(eEvent.ERR_TM, mod, "LLA Fast Pump Valve not closed");
                        return false;
                    }

                    if (IsLLASoftPumpOpen)
                    {
                        LOG.Write(eEvent.ERR_TM, mod, "LLA Soft Pump Valve not closed");
                        return false;
                    }
                    break;

                case ModuleName.LLB:
                    if (IsLLBFastPumpOpen)
                    {
                        LOG.Write(eEvent.ERR_TM, mod, "LLB Fast Pump Valve not closed");
                        return false;
                    }

                    if (IsLLBSoftPumpOpen)
                    {
                        LOG.Write(eEvent.ERR_TM, mod, "LLB Soft Pump Valve not closed");
                        return false;
                    }
                    break;

                case ModuleName.TM:
                    if (IsTMFastPumpOpen)
                    {
                        LOG.Write(eEvent.ERR_TM, mod, "TM Fast Pump Valve not closed");
                        return false;
                    }

                    if (IsTMSoftPumpOpen)
                    {
                        LOG.Write(eEvent.ERR_TM, mod, "TM Soft Pump Valve not closed");
                        return false;
                    }
                    break;
            }
            return true;
        }

        public bool TurnMFSlitDoor(ModuleName moduleName, bool open ,out string reason)
        {
            // Closing skips every check below and goes straight to the cylinder. Only an open
            // request is gated.
            if (open)
            {
                // In ATM mode, both the TM and the target module must read ATM. The TM is tested
                // first, so its message wins when both fail.
                if (RouteManager.IsATMMode)
                {
                    if (!IsTMATM)
                    {
                        reason = "TM is not ATM, can not open slit door";
                        LOG.Write(eEvent.INFO_TM, Module, reason);
                        return false;
                    }
                    else if (!IsModuleATM(moduleName))
                    {
                        reason = $"{moduleName} is not ATM, can not open slit door";
                        LOG.Write(eEvent.INFO_TM, Module, reason);
                        return false;
                    }
                }
                else
                {
                    // In vacuum mode, only the target's vacuum switch is tested, and the TM's own
                    // vacuum state is not read. An unhandled module fails here with the not-vacuum
                    // message.
                    if (!IsModuleVaccum(moduleName))
                    {
                        reason = $"{moduleName} is notVacuum, can not open slit door";
                        LOG.Write(eEvent.INFO_TM, Module, reason);
                        return false;
                    }
                    else
                    {
                        // Load locks use the TM–LL limit, and PMs and any other module use the
                        // PM–TM limit. For example, a limit of 5 with LLA at 3.0 and the TM at 9.0
                        // gives |3.0 − 9.0| = 6 > 5, so the door stays shut.
                        double maxDiffPressure;
                        switch (moduleName)
                        {
                            case ModuleName.LLA:
                            case ModuleName.LLB:
                                maxDiffPressure = SC.GetValue<double>("System.TMLLMaxPressureDifference");
                                break;
                            case ModuleName.PMA:
                            case ModuleName.PMB:
                            case ModuleName.PMC:
                            case ModuleName.PMD:
                                maxDiffPressure = SC.GetValue<double>("System.PMTMMaxPressureDifference");
                                break;
                            default:
                                maxDiffPressure = SC.GetValue<double>("System.PMTMMaxPressureDifference");
                                break;
                        }
                        if (Math.Abs(GetModulePressure(moduleName) - GetModulePressure(ModuleName.TM)) > maxDiffPressure)
                        {
                            reason = $"{moduleName}:{GetModulePressure(moduleName)} and TM : {GetModulePressure(ModuleName.TM)} pressure difference exceeds the max limit {maxDiffPressure}";
                            LOG.Write(eEvent.INFO_TM, Module, reason);
                            return false;
                        }
                    }
                }
            }

            // The TM-side cylinders of both load locks and all four PMs. A module without a
            // cylinder here gets an "Invalid module" reason and false, whether opening or closing.
            switch (moduleName)
            {
                case ModuleName.LLA:
                    return _LLATSlitDoor.SetCylinder(open, out reason);
                case ModuleName.LLB:
                    return _LLBTSlitDoor.SetCylinder(open, out reason);
                case ModuleName.PMA:
                    return _PMASlitDoor.SetCylinder(open, out reason);
                case ModuleName.PMB:
                    return _PMBSlitDoor.SetCylinder(open, out reason);
                case ModuleName.PMC:
                    return _PMCSlitDoor.SetCylinder(open, out reason);
                case ModuleName.PMD:
                    return _PMDSlitDoor.SetCylinder(open, out reason);
                default:
                    reason = $"Invalid module {moduleName}";
                    LOG.Write(eEvent.INFO_TM, Module, reason);
                    return false;
            }
        }

        public bool TurnEFEMSlitDoor(ModuleName loadlock, bool open, out string reason)
        {
            if (open)
            {
                // Opening needs the load lock to read ATM. For any module other than LLA or LLB,
                // IsModuleATM answers false, so an open request is refused here before reaching
                // the switch.
                if (!IsModuleATM(loadlock))
                {
                    reason = $"{loadlock} is not ATM, can not open EFEM side slit door";
                    LOG.Write(eEvent.INFO_TM, Module, reason);
                    return false;
                }
            }

            // Closing goes straight to the cylinder. A module other than the two load locks is
            // refused with "Invalid module".
            switch (loadlock)
            {
                case ModuleName.LLA:
                    return _LLAESlitDoor.SetCylinder(open, out reason);
                case ModuleName.LLB:
                    return _LLBESlitDoor.SetCylinder(open, out reason);
                default:
                    reason = $"Invalid module {loadlock}";
                    LOG.Write(eEvent.INFO_TM, Module, reason);
                    return false;
            }
        }

        //---------Sorter------------//
        public void SwitchTMPressureMode(bool isPressureMode)
        {
            // On selects pressure mode, and off is set by the Set*Flow methods before they write a
            // flow setpoint.
            if (isPressureMode)
                _TM_PressureMode_Switch.TurnOn();
            else
                _TM_PressureMode_Switch.TurnOff();
        }
        public void SwitchLLAPressureMode(bool isPressureMode)
        {
            if (isPressureMode)
                _LLA_PressureMode_Switch.TurnOn();
            else
                _LLA_PressureMode_Switch.TurnOff();
        }
        public void SwitchLLBPressureMode(bool isPressureMode)
        {
            if (isPressureMode)
                _LLB_PressureMode_Switch.TurnOn();
            else
                _LLB_PressureMode_Switch.TurnOff();
        }
        /// <summary>
        /// Pressure setpoints pass straight to the controller, and the pressure-mode switch is left
        /// as it is.
        /// </summary>
        public void SetTMPressure(int pressureValue)
        {
            _presureCtrl.SetTMPressure(pressureValue);
        }
        public void SetLLAPressure(int pressureValue)
        {
            _presureCtrl.SetLLAPressure(pressureValue);
        }
        public void SetLLBPressure(int pressureValue)
        {
            _presureCtrl.SetLLBPressure(pressureValue);
        }
        public void SetTMFlow(int flowValue)
        {
            // Pressure mode is turned off before the MFC setpoint is written. The TM takes an int
            // setpoint here, while the load locks take a double.
            SwitchTMPressureMode(false);
            _TMMfc.SetPoint = flowValue;
        }
        public void SetLLAFlow(double flowValue)
        {
            // Same order for LLA: leave pressure mode first, then set the flow.
            SwitchLLAPressureMode(false);
            _LLAMfc.SetPoint = flowValue;
        }
        public void SetLLBFlow(double flowValue)
        {
            // Same order for LLB.
            SwitchLLBPressureMode(false);
            _LLBMfc.SetPoint = flowValue;
        }

        //MF 六个门
        public bool CloseAllSlitDoor()
        {
            // Closing is not interlocked in TurnMFSlitDoor, so each call commands its cylinder
            // directly. The six TM-side doors close in order LLA, LLB, PMA to PMD. Their results
            // are dropped, and the method returns true. EFEM-side doors are not touched.
            string msg;
            TurnMFSlitDoor(ModuleName.LLA, false, out msg);
            TurnMFSlitDoor(ModuleName.LLB, false, out msg);
            TurnMFSlitDoor(ModuleName.PMA, false, out msg);
            TurnMFSlitDoor(ModuleName.PMB, false, out msg);
            TurnMFSlitDoor(ModuleName.PMC, false, out msg);
            TurnMFSlitDoor(ModuleName.PMD, false, out msg);
            return true;
        }

        /// <summary>
        /// 打开/关闭干泵
        /// </summary>
        /// <param name="ison"></param>
        /// <returns></returns>
        public bool TurnTMPump(bool ison)
        {
            // Requires _TMPump to have been created in the constructor. It returns true once the
            // command is sent.
            _TMPump.SetPumpOnOff(ison);
            return true;
        }

        /// <summary>
        /// mdl框架里没有，sorter提供
        /// </summary>
        /// <returns></returns>
        public bool TryGetLLPump(ModuleName LLname)
        {
            // Because && binds tighter than ||, this first test is (LLA and LLAUsing) or (LLB and
            // LLBUsing), so the current holder can ask again and get true.
            if (LLname == ModuleName.LLA && _llPumpingState == LLPumpState.LLAUsing
                || LLname == ModuleName.LLB && _llPumpingState == LLPumpState.LLBUsing)
            {
                return true;
            }
            else if (LLname == ModuleName.LLA && !IsLLBFastPumpOpen && !IsLLBSoftPumpOpen
                     && _llPumpingState == LLPumpState.Idle)
            {
                _llPumpingState = LLPumpState.LLAUsing;
                return true;
            }
            else if (LLname == ModuleName.LLB && !IsLLAFastPumpOpen && !IsLLASoftPumpOpen
                     && _llPumpingState == LLPumpState.Idle)
            {
                _llPumpingState = LLPumpState.LLBUsing;
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// mdl框架里没有，sorter提供
        /// </summary>
        /// <param name="Module"></param>
        public void ReleasePump(ModuleName Module)
        {
            // Only the holder can release. A release for the other load lock, or for any other
            // module, leaves the state unchanged.
            if ((Module == ModuleName.LLA && _llPumpingState == LLPumpState.LLAUsing)
                || (Module == ModuleName.LLB && _llPumpingState == LLPumpState.LLBUsing))
                _llPumpingState = LLPumpState.Idle;
        }

        /// <summary>
        /// 程序启动，home 插板阀
        /// </summary>
        public void HomeSlitDoor()
        {
            string msg;
            // Each load-lock door is re-commanded to the position it already reports: closed is
            // sent SetCylinder(false), and open is sent SetCylinder(true). A door in neither state
            // is left alone.
            if (IsLLASlitDoorClosed)
                _LLATSlitDoor.SetCylinder(false, out msg);
            else if (IsLLASlitDoorOpen)
                _LLATSlitDoor.SetCylinder(true, out msg);

            // Same treatment for the LLB TM-side door.
            if (IsLLBSlitDoorClosed)
                _LLBTSlitDoor.SetCylinder(false, out msg);
            else if (IsLLBSlitDoorOpen)
                _LLBTSlitDoor.SetCylinder(true, out msg);

            // The EFEM-side doors are handled the same way. The PM doors are not re-commanded
            // here.
            if (IsLLAESlitDoorClosed)
                _LLAESlitDoor.SetCylinder(false, out msg);
            else if (IsLLAESlitDoorOpen)
                _LLAESlitDoor.SetCylinder(true, out msg);

            if (IsLLBESlitDoorClosed)
                _LLBESlitDoor.SetCylinder(false, out msg);
            else if (IsLLBESlitDoorOpen)
                _LLBESlitDoor.SetCylinder(true, out msg);


        }

        public bool CheckPumpIsRunning(ModuleName moduleName)
        {
            // Returns the running flag of the module's dry pump. An unconfigured (null) pump or
            // any other module answers false.
            switch (moduleName)
            {
                case ModuleName.LLA:
                    return LLAPumpIsRunning;
                case ModuleName.LLB:
                    return LLBPumpIsRunning;
                case ModuleName.TM:
                    return TMPumpIsRunning;

                default:
                    return false;
            }
        }

        public bool LLDoorAllClosed(ModuleName moduleName)
        {
            // True only when both the TM-side and the EFEM-side doors of that load lock report
            // exactly Close. Every other module gets false.
            if (moduleName == ModuleName.LLA)
                return IsLLASlitDoorClosed && IsLLAESlitDoorClosed;
            else if (moduleName == ModuleName.LLB)
                return IsLLBSlitDoorClosed && IsLLBESlitDoorClosed;

            return false;
        }

        public bool TMRobotNotExtendModule(ModuleName moduleName)
        {
            // Maps the module to its TM robot sensor. Modules without a sensor answer false.
            switch (moduleName)
            {
                case ModuleName.PMA:
                    return TMRobotNotExtendToPMA;
                case ModuleName.PMB:
                    return TMRobotNotExtendToPMB;
                case ModuleName.PMC:
                    return TMRobotNotExtendToPMC;
                case ModuleName.PMD:
                    return TMRobotNotExtendToPMD;
                case ModuleName.LLA:
                    return TMRobotNotExtendToLLA;
                case ModuleName.LLB:
                    return TMRobotNotExtendToLLB;
                default:
                    return false;
            }
        }

        public bool EFEMRobotNotExtendModule(ModuleName moduleName)
        {
            // Only the two load locks have EFEM robot sensors. Any other module answers false.
            switch (moduleName)
            {
                case ModuleName.LLA:
                    return EfemRobotNotExtendToLLA;
                case ModuleName.LLB:
                    return EfemRobotNotExtendToLLB;
                default:
                    return false;
            }
        }
    }
}
