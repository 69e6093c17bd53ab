/*
 * Builds the runtime device set from system configuration: each installed process module is loaded
 * from a chamber-specific device model file and then given pumps, valves, chillers, matches, RF
 * generators and a chamber device chosen by per-module config values, while the transfer module
 * gets a fixed model file plus dry pumps. Initialize drives this, ends by registering a signal
 * tower, and only then subscribes Invoke to "DeviceOperation" so operations reach devices that
 * already exist. The EtherCAT methods find a motion board and start its field bus; the board id
 * they store is passed to the EtherCAT-based match and RF devices, which are added only when
 * startEthercatOK is true.
 */
using System;
using System.IO;
using Torrozo.Common.Util;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.SCCore;
using Torrozo.RT.Device.Custom;
using MECF.Framework.Common;
using MECF.Framework.Common.Equipment;
using Venus_Core;
using Venus_RT.Devices;
using Venus_RT.Devices.AdLinkEthercat;

namespace Venus_RT.Instances
{
    /// <summary>
    /// Adds devices through the base class; all device selection reads live values from SC, so the
    /// same build installs different hardware per configuration.
    /// </summary>
    public class DeviceManager : DeviceManagerBase
    {
        /// <summary>
        /// Reassigned on every InitPM call, so after Initialize it holds the path of the last
        /// process module loaded.
        /// </summary>
        private string device_model_file;
        /// <summary>
        /// Fixed model file for the transfer module, resolved once in the constructor against the
        /// application base directory.
        /// </summary>
        private readonly string device_model_file_MF;
        int v_StartAxisID = 0;
        /// <summary>
        /// -1 means no matching board has been found; InitEthercat sets it to the first qualifying
        /// board index.
        /// </summary>
        int v_board_id = -1;
        /// <summary>
        /// Bus number handed to APS_start_field_bus; it is never changed in this class.
        /// </summary>
        int BUS_No = 0;
        /// <summary>
        /// Gates every EtherCAT-backed match and RF device; while false those configurations add
        /// nothing.
        /// </summary>
        bool startEthercatOK = false;
        public DeviceManager()
        {
            // Resolves to <BaseDirectory>\Config\TM\DeviceModelVenus_MF.xml.
            device_model_file_MF = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Config\", "TM", @"DeviceModelVenus_MF.xml");
        }

        /// <summary>
        /// ethercat 设备初始化
        /// 
        /// </summary>
        public bool InitEthercat()
        {
            int BoardCount = 0;
            int no = 0;
            int v_card_id = 0;
            int v_card_name = 0;
            int request_naxis = 0;
            // Only a return of 0 is treated as success; BoardCount comes back as a bit mask of
            // present cards.
            if (APS168.APS_initial(ref BoardCount, no) == 0)
            {
                for (int i = 0; i < 16; i++)
                {
                    // Tests bit i of the mask, e.g. BoardCount = 5 (binary 101) makes cards 0 and
                    // 2 candidates and skips card 1.
                    if (((BoardCount >> i) & 1) == 1)
                    {
                        APS168.APS_get_card_name(i, ref v_card_name);
                        // Only cards whose name code falls in 35 to 46 inclusive qualify; the
                        // break keeps the first such card, so lower indices win.
                        if (v_card_name >= 35 && v_card_name <= 46)
                        {
                            // The card's first axis id becomes the start axis later passed to
                            // APS_start_field_bus.
                            APS168.APS_get_first_axisId(i, ref v_card_id, ref request_naxis);
                            v_board_id = i;
                            v_StartAxisID = v_card_id;
                            LOG.Write(eEvent.DEBUG_DEVICE_MANAGER, ModuleName.System, "Ethercat Initial Success!");
                            break;
                        }
                    }
                }
                // Reached also when the mask is empty or no card qualifies, so a successful
                // APS_initial can still return false.
                if (v_board_id == -1)
                {
                    LOG.Write(eEvent.EVENT_DEVICE_MANAGER_INIT_FAIL, ModuleName.System, "Ethercat Board Id search Fail!");
                }
                else
                {
                    LOG.Write(eEvent.DEBUG_DEVICE_MANAGER, ModuleName.System, "Ethercat Board Id search Success!");
                    return true;
                }
            }
            else
            {
                LOG.Write(eEvent.EVENT_DEVICE_MANAGER_INIT_FAIL, ModuleName.System, "Ethercat Initial Fail!");
            }
            return false;
        }

        /// <summary>
        /// 启动ethercat 设备参数
        /// </summary>
        public bool StarteEthercat()
        {
            // Depends on v_board_id and v_StartAxisID from InitEthercat; without a prior
            // successful search the board id is still -1.
            int ret = APS168.APS_start_field_bus(v_board_id, BUS_No,v_StartAxisID);
            if (ret != 0)
            {
                LOG.Write(eEvent.EVENT_DEVICE_MANAGER_INIT_FAIL, ModuleName.System, "Ethercat Start field bus Fail");
                return false;
            }
            else
            {
                LOG.Write(eEvent.DEBUG_DEVICE_MANAGER, ModuleName.System, "Ethercat Start field bus Success");
                return true;
            }
        }

        /// <summary>
        /// Always returns true; a module that is not installed is skipped silently.
        /// </summary>
        public override bool Initialize()
        {
            Venus_Core.JetChamber chamberType;
            if (ModuleHelper.IsInstalled(ModuleName.PMA))
            {
                // The integer config value is cast straight to JetChamber and selects both the
                // model file and the device set in InitPM.
                chamberType = (Venus_Core.JetChamber)SC.GetValue<int>($"PMA.ChamberType");
                InitPM(ModuleName.PMA, chamberType);
            }
            if (ModuleHelper.IsInstalled(ModuleName.PMB))
            {
                chamberType = (Venus_Core.JetChamber)SC.GetValue<int>($"PMB.ChamberType");
                InitPM(ModuleName.PMB, chamberType);
            }
            if (ModuleHelper.IsInstalled(ModuleName.PMC))
            {
                chamberType = (Venus_Core.JetChamber)SC.GetValue<int>($"PMC.ChamberType");
                InitPM(ModuleName.PMC, chamberType);
            }
            if (ModuleHelper.IsInstalled(ModuleName.PMD))
            {
                chamberType = (Venus_Core.JetChamber)SC.GetValue<int>($"PMD.ChamberType");
                InitPM(ModuleName.PMD, chamberType);
            }
            // An installed TM is only initialized in the Cohesion4200 and Kepler2200 configurations,
            // the ones for which RouteManager creates the TM entity. In any other configuration it
            // gets no devices.
            if (ModuleHelper.IsInstalled(ModuleName.TM))
            {
                if (Modules.RtInstance.ConfigType == ConfigType.Cohesion4200 || Modules.RtInstance.ConfigType == ConfigType.Kepler2200)
                {
                    InitTM(ModuleName.TM);
                }
            }

            // Added for every configuration, after all module devices.
            AddCustomModuleDevice(new KeplerSignalTower("System", "SignalTower"));

            // Subscribed last so incoming device operations only arrive once every device above
            // has been added.
            OP.Subscribe("DeviceOperation", Invoke);
            return true;
        }

        /// <summary>
        /// Loads the base device model for the module, then adds the custom devices for its chamber
        /// type; an unlisted chamber type still loads its model file but gets no custom devices.
        /// </summary>
        private void InitPM(ModuleName mod, Venus_Core.JetChamber jetChamber)
        {
            // For JetPM2 this gives <cfg dir>PM\JetPM2\JetPM2DeviceModel.xml.
            device_model_file = PathManager.GetCfgDir() + "PM\\" + jetChamber.ToString() + "\\" + jetChamber.ToString() + "DeviceModel.xml";
            base.Initialize(device_model_file, jetChamber.ToString(), mod, mod.ToString());
            switch (jetChamber)
            {
                case Venus_Core.JetChamber.JetPM1:
                    // JetPM1 always uses the Adixen turbo pump regardless of TurboPump.MFG, unlike
                    // the other chamber types.
                    AddAdixenTurboPump(mod);
                    AddEPD(mod);
                    // JetPM1 passes Baratron explicitly while JetPM2 and JetPM3 pass MKS.
                    AddPendulumValve(mod, PressureType.Baratron);
                    AddChiller(ChillerType.InnerChiller, mod);
                    AddChiller(ChillerType.OuterChiller, mod);
                    AddChiller(ChillerType.TopChiller, mod);
                    AddMatch(mod);
                    AddBiasMatch(mod);
                    AddRF(mod);
                    AddBiasRF(mod);
                    AddDryPump(mod);
                    // Each chamber type ends with its own chamber device, added after the module
                    // devices.
                    AddCustomModuleDevice(new ESC5HighVoltage(mod));
                    AddCustomDevice(new JetKepler2300PM(mod));
                    break;
                case Venus_Core.JetChamber.JetPM2:
                    AddTurboPump(mod);
                    AddPendulumValve(mod, PressureType.MKS);
                    AddMatch(mod);
                    AddRF(mod);
                    AddDryPump(mod);
                    AddCustomDevice(new JetKepler2200APM(mod));
                    break;
                case Venus_Core.JetChamber.JetPM3:
                    AddTurboPump(mod);
                    AddPendulumValve(mod, PressureType.MKS);
                    AddMatch(mod);
                    AddRF(mod);
                    AddDryPump(mod);
                    AddRFBox(mod);
                    AddCustomDevice(new JetKepler2200BPM(mod));
                    break;
                default:
                    break;
            }
        }


        /// <summary>
        /// Adds nothing when EPD is disabled; when enabled, EPDType 0 selects EPDClient and any
        /// other value selects EPDDevice.
        /// </summary>
        private void AddEPD(ModuleName mod)
        {
            if (SC.GetValue<bool>($"{mod}.EPD.IsEnabled"))
            {
                if (SC.GetValue<int>($"{mod}.EPD.EPDType") == 0)
                {
                    AddCustomModuleDevice(new Venus_RT.Devices.EPD.EPDClient(mod));
                }
                else
                {
                    AddCustomModuleDevice(new EPDDevice(mod));
                }
            }
        }

        private void AddAdixenTurboPump(ModuleName mod)
        {
            AddCustomModuleDevice(new AdixenTurboPump(mod));
        }
        /// <summary>
        /// MFG 1, 2 and 3 select Adixen, Shim and Edwards pumps; any other value adds no turbo
        /// pump.
        /// </summary>
        private void AddTurboPump(ModuleName mod)
        {
            if (SC.GetValue<int>($"{mod}.TurboPump.MFG") == 1)
            {
                AddCustomModuleDevice(new AdixenTurboPump(mod));
            }
            else if (SC.GetValue<int>($"{mod}.TurboPump.MFG") == 2)
            {
                AddCustomModuleDevice(new ShimTurboPump(mod));
            }
            else if (SC.GetValue<int>($"{mod}.TurboPump.MFG") == 3)
            {

                AddCustomModuleDevice(new EdwardsTurboPump(mod));
            }
        }

        private void AddPendulumValve(ModuleName mod, PressureType pressureType = PressureType.Baratron)
        {
            AddCustomModuleDevice(new PendulumValve(mod, pressureType));
        }

        /// <summary>
        /// Two routes: CommunicationType 1 with MFG 1 or 2 gives SMCChiller or AIRSYSChiller;
        /// CommunicationType 3 needs ShareCOM and MFG 1 for SMCShareChiller. A disabled chiller or
        /// any other combination adds nothing.
        /// </summary>
        private void AddChiller(ChillerType chillerType, ModuleName mod)
        {
            if (SC.GetValue<bool>($"{mod}.{chillerType}.EnableChiller") && SC.GetValue<int>($"{mod}.{chillerType}.CommunicationType") == 1)
            {
                if (SC.GetValue<int>($"{mod}.{chillerType}.MFG") == 1)
                {
                    // The chiller type name is passed through, so inner, outer and top chillers
                    // become separate devices of one module.
                    AddCustomModuleDevice(new SMCChiller(mod, chillerType.ToString()));
                }
                else if (SC.GetValue<int>($"{mod}.{chillerType}.MFG") == 2)
                {
                    AddCustomModuleDevice(new AIRSYSChiller(mod, chillerType.ToString()));
                }
            }
            else if (SC.GetValue<bool>($"{mod}.{chillerType}.EnableChiller") && SC.GetValue<int>($"{mod}.{chillerType}.CommunicationType") == 3 &&
                SC.GetValue<bool>($"{mod}.{chillerType}.ShareCOM") && SC.GetValue<int>($"{mod}.{chillerType}.MFG") == 1)
            {
                AddCustomModuleDevice(new SMCShareChiller(mod, chillerType.ToString()));
            }
        }


        /// <summary>
        /// CommunicationType 1 with MFG 1 gives AdTecMatch, with MFG 3 an RS232 RevtechMatch;
        /// CommunicationType 2 with MFG 3 gives an Ethernet RevtechMatch. Anything else adds no
        /// match.
        /// </summary>
        private void AddMatch(ModuleName mod)
        {
            if (SC.GetValue<bool>($"{mod}.Match.EnableMatch") && SC.GetValue<int>($"{mod}.Match.CommunicationType") == 1)
            {
                if (SC.GetValue<int>($"{mod}.Match.MFG") == 1)
                {
                    AddCustomModuleDevice(new AdTecMatch(mod, VenusDevice.Match));
                }
                else if (SC.GetValue<int>($"{mod}.Match.MFG") == 3)
                {
                    AddCustomModuleDevice(new RevtechMatch(mod, VenusDevice.Match, MatchCommunicationType.RS232));
                }
            }
            else if (SC.GetValue<bool>($"{mod}.Match.EnableMatch") && SC.GetValue<int>($"{mod}.Match.CommunicationType") == 2 && SC.GetValue<int>($"{mod}.Match.MFG") == 3)
            {
                AddCustomModuleDevice(new RevtechMatch(mod, VenusDevice.Match, MatchCommunicationType.Ethernet));
            }
        }


        /// <summary>
        /// Same vendor mapping as AddMatch but registered as RFBox, plus an MFG 5 route that
        /// ignores CommunicationType.
        /// </summary>
        private void AddRFBox(ModuleName mod)
        {
            if (SC.GetValue<bool>($"{mod}.RFBox.EnableMatch") && SC.GetValue<int>($"{mod}.RFBox.CommunicationType") == 1 && SC.GetValue<int>($"{mod}.RFBox.MFG") == 1)
            {
                AddCustomModuleDevice(new AdTecMatch(mod, VenusDevice.RFBox));
            }
            else if (SC.GetValue<bool>($"{mod}.RFBox.EnableMatch") && SC.GetValue<int>($"{mod}.RFBox.CommunicationType") == 1 && SC.GetValue<int>($"{mod}.RFBox.MFG") == 3)
            {
                AddCustomModuleDevice(new RevtechMatch(mod, VenusDevice.RFBox, MatchCommunicationType.RS232));
            }
            else if (SC.GetValue<bool>($"{mod}.RFBox.EnableMatch") && SC.GetValue<int>($"{mod}.RFBox.CommunicationType") == 2 && SC.GetValue<int>($"{mod}.RFBox.MFG") == 3)
            {
                AddCustomModuleDevice(new RevtechMatch(mod, VenusDevice.RFBox, MatchCommunicationType.Ethernet));
            }
            else if (SC.GetValue<bool>($"{mod}.RFBox.EnableMatch") && SC.GetValue<int>($"{mod}.RFBox.MFG") == 5 )
            {
                // With MFG 5 selected and EtherCAT not started, no RF box device is added at all.
                if (startEthercatOK)
                {
                    AddCustomModuleDevice(new LzMatch_Ethercat(mod, VenusDevice.RFBox, v_board_id));
                }
            }
        }

        /// <summary>
        /// Branch order matters: the MFG 5 EtherCAT route is checked before the CommunicationType 1
        /// with MFG 4 route for TruPlasmaMatch; unmatched combinations add nothing.
        /// </summary>
        private void AddBiasMatch(ModuleName mod)
        {
            if (SC.GetValue<bool>($"{mod}.BiasMatch.EnableBiasMatch") && SC.GetValue<int>($"{mod}.BiasMatch.CommunicationType") == 1 && SC.GetValue<int>($"{mod}.BiasMatch.MFG") == 1)
            {
                AddCustomModuleDevice(new AdTecMatch(mod, VenusDevice.BiasMatch));
            }
            else if (SC.GetValue<bool>($"{mod}.BiasMatch.EnableBiasMatch") && SC.GetValue<int>($"{mod}.BiasMatch.CommunicationType") == 1 && SC.GetValue<int>($"{mod}.BiasMatch.MFG") == 3)
            {
                AddCustomModuleDevice(new RevtechMatch(mod, VenusDevice.BiasMatch, MatchCommunicationType.RS232));
            }
            else if (SC.GetValue<bool>($"{mod}.BiasMatch.EnableBiasMatch") && SC.GetValue<int>($"{mod}.BiasMatch.CommunicationType") == 2 && SC.GetValue<int>($"{mod}.BiasMatch.MFG") == 3)
            {
                AddCustomModuleDevice(new RevtechMatch(mod, VenusDevice.BiasMatch, MatchCommunicationType.Ethernet));
            }
            else if (SC.GetValue<bool>($"{mod}.BiasMatch.EnableBiasMatch") && SC.GetValue<int>($"{mod}.BiasMatch.MFG") == 5 )
            {
                if (startEthercatOK)
                {
                    // Passes the board index found by InitEthercat.
                    AddCustomModuleDevice(new LzMatch_Ethercat(mod, VenusDevice.BiasMatch, v_board_id));
                }
            }
            else if (SC.GetValue<bool>($"{mod}.BiasMatch.EnableBiasMatch") && SC.GetValue<int>($"{mod}.BiasMatch.CommunicationType") == 1 && SC.GetValue<int>($"{mod}.BiasMatch.MFG") == 4)
            {
                AddCustomModuleDevice(new TruPlasmaMatch(mod, VenusDevice.BiasMatch));
            }
        }

        /// <summary>
        /// Unlike the bias generator there is no enable flag; CommunicationType 1 with MFG 1 gives
        /// AdTecGenerator, with MFG 5 MegaRF, otherwise nothing.
        /// </summary>
        private void AddRF(ModuleName mod)
        {
            if (SC.GetValue<int>($"{mod}.Rf.CommunicationType") == 1 && SC.GetValue<int>($"{mod}.Rf.MFG") == 1)
            {
                AddCustomModuleDevice(new AdTecGenerator(mod, VenusDevice.Rf));
            }
            else if (SC.GetValue<int>($"{mod}.Rf.CommunicationType") == 1 && SC.GetValue<int>($"{mod}.Rf.MFG") == 5)
            {
                AddCustomModuleDevice(new MegaRF(mod, VenusDevice.Rf));
            }
        }
        /// <summary>
        /// Example: CommunicationType 2 with MFG 2 gives CometRF at the configured IP address, but
        /// MFG 2 with any other type falls through every branch and adds nothing.
        /// </summary>
        private void AddBiasRF(ModuleName mod)
        {
            if (SC.GetValue<bool>($"{mod}.BiasRf.EnableBiasRF"))
            {
                if (SC.GetValue<int>($"{mod}.BiasRf.CommunicationType") == 2 && SC.GetValue<int>($"{mod}.BiasRf.MFG") == 2)
                {
                    // The IP address is read from config here and handed to the device
                    // constructor.
                    AddCustomModuleDevice(new CometRF(mod, SC.GetStringValue($"{mod}.BiasRf.IPAddress")));
                }
                else if (SC.GetValue<int>($"{mod}.BiasRf.MFG") == 1)
                {
                    AddCustomModuleDevice(new AdTecGenerator(mod, VenusDevice.BiasRf));
                }
                else if (SC.GetValue<int>($"{mod}.BiasRf.MFG") == 3)
                {
                    AddCustomModuleDevice(new TruPlasmaRF(mod, VenusDevice.BiasRf));
                }
                else if (SC.GetValue<int>($"{mod}.BiasRf.MFG") == 4)
                {
                    // MFG 4 depends on the EtherCAT start flag; otherwise no bias generator is
                    // added.
                    if (startEthercatOK)
                    {
                        AddCustomModuleDevice(new TruPlasmaRF_Ethercat(mod, VenusDevice.BiasRf, v_board_id));
                    }
                }
            }
        }
        /// <summary>
        /// Only CommunicationType 1 adds a pump: MFG 1 gives SkyPump, MFG 2 EdwardsPump.
        /// </summary>
        private void AddDryPump(ModuleName mod)
        {
            if (SC.GetValue<int>($"{mod}.DryPump.CommunicationType") == 1)
            {
                if (SC.GetValue<int>($"{mod}.DryPump.MFG") == 1)
                {
                    AddCustomModuleDevice(new SkyPump(mod));
                }
                else if (SC.GetValue<int>($"{mod}.DryPump.MFG") == 2)
                {
                    AddCustomModuleDevice(new EdwardsPump(mod));
                }
            }
        }

        #region TM

        /// <summary>
        /// Loads the fixed transfer-module model, then adds dry pumps for both load locks and the
        /// module itself by the same rule as AddDryPump, then the JetTM device.
        /// </summary>
        void InitTM(ModuleName mod)
        {
            // The module name serves as both the second and fourth argument, unlike InitPM which
            // passes the chamber type name second.
            base.Initialize(device_model_file_MF, $"{mod}", mod, $"{mod}");
            // Load lock pumps are read from LLA and LLB keys directly rather than from the mod
            // parameter.
            if (SC.GetValue<int>($"LLA.DryPump.CommunicationType") == 1)
            {
                if (SC.GetValue<int>($"LLA.DryPump.MFG") == 1)
                {
                    AddCustomModuleDevice(new SkyPump(ModuleName.LLA));
                }
                else if (SC.GetValue<int>($"LLA.DryPump.MFG") == 2)
                {
                    AddCustomModuleDevice(new EdwardsPump(ModuleName.LLA));
                }
            }
            if (SC.GetValue<int>($"LLB.DryPump.CommunicationType") == 1)
            {
                if (SC.GetValue<int>($"LLB.DryPump.MFG") == 1)
                {
                    AddCustomModuleDevice(new SkyPump(ModuleName.LLB));
                }
                else if (SC.GetValue<int>($"LLB.DryPump.MFG") == 2)
                {
                    AddCustomModuleDevice(new EdwardsPump(ModuleName.LLB));
                }
            }
            if (SC.GetValue<int>($"{mod}.DryPump.CommunicationType") == 1)
            {
                if (SC.GetValue<int>($"{mod}.DryPump.MFG") == 1)
                {
                    AddCustomModuleDevice(new SkyPump(mod));
                }
                else if (SC.GetValue<int>($"{mod}.DryPump.MFG") == 2)
                {
                    AddCustomModuleDevice(new EdwardsPump(mod));
                }
            }
            AddCustomDevice(new JetTM());
        }

        #endregion

        /// <summary>
        /// Expects args as module name, device name, then operation parameters; arg1 is not used.
        /// </summary>
        private bool Invoke(string arg1, object[] args)
        {
            string moduleName = (string)args[0];
            string devicename = (string)args[1];

            // Parameters after the first two are converted to strings, e.g.
            // {"PMA","Rf","SetPower",300} becomes DEVICE.Do("PMA.Rf", 0, true,
            // {"SetPower","300"}); with exactly two arguments objs is empty.
            object[] objs = new object[args.Length - 2];
            for (int i = 2; i < args.Length; i++)
            {
                objs[i - 2] = args[i].ToString();
            }
            // The target is addressed by joining module and device name with a dot.
            DEVICE.Do($"{moduleName}.{devicename}", 0, true, objs);
            return true;
        }

        /// <summary>
        /// For each installed process module, looks up its device by the module name and calls
        /// RTCloseEvent on it.
        /// </summary>
        public void RTExitPMEvent()
        {
            if (ModuleHelper.IsInstalled(ModuleName.PMA))
            {
                // The ?. skips the call when the lookup yields null.
                DEVICE.GetDevice<JetPMBase>("PMA")?.RTCloseEvent();
            }
            if (ModuleHelper.IsInstalled(ModuleName.PMB))
            {
                DEVICE.GetDevice<JetPMBase>("PMB")?.RTCloseEvent();
            }
            if (ModuleHelper.IsInstalled(ModuleName.PMC))
            {
                DEVICE.GetDevice<JetPMBase>("PMC")?.RTCloseEvent();
            }
            if (ModuleHelper.IsInstalled(ModuleName.PMD))
            {
                DEVICE.GetDevice<JetPMBase>("PMD")?.RTCloseEvent();
            }
        }
    }
}
