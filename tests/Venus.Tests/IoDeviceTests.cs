/*
 * Exercises the I/O devices built from the device models through their operator operations,
 * DeviceOperation, System.SetMagnet and one device method called directly. It then checks the PLC
 * variables behind their outputs and the values published in DATA. Outputs are read with PlcHas,
 * which polls because a value written by an operation or by a device's Monitor reaches the PLC
 * variable later. Inputs are set directly in the PLC and their published values are read at once.
 * Output reads the RT's copy of an output where a refused call must leave it unchanged and there
 * is nothing to wait for. Tests put changed inputs, setpoints and settings back in finally, since
 * the PLC and the configuration are shared by all tests.
 */
using System;
using System.Diagnostics;
using System.Threading;
using MECF.Framework.Common.CommonData.DeviceData;
using MECF.Framework.Common.SCCore;
using MECF.Framework.Common.Twincat;
using Torrozo.Common.Util;
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using Venus_RT.Devices;
using Venus_RT.Modules;
using Xunit;

namespace Venus.Tests
{
    /// <summary>
    /// The I/O devices that DeviceManager.Initialize creates from the shipped device models,
    /// driven through the operator operations and the PLC stand-in. Their Monitor runs on the
    /// DeviceEntity thread that RtBoot starts (MFC ramps, magnet, high-temperature heater and
    /// pressure/flow control scans).
    /// </summary>
    public class IoDeviceTests
    {
        /// <summary>
        /// A new instance is built for each test, so the RT is started before each one, while the
        /// devices and PLC variables persist across tests.
        /// </summary>
        public IoDeviceTests()
        {
            RtBoot.Start();
        }

        private static TwincatAdoObjectManager Plc => Singleton<TwincatAdoObjectManager>.Instance;

        /// <summary>
        /// Fails the test, naming the point, when the PLC variable was not set.
        /// </summary>
        private static void Input(string point, object value) => Assert.True(Plc.SetVariable(point, value), point);

        /// <summary>Waits (up to 2 s) until the PLC holds value in the variable of the I/O point.</summary>
        private static void PlcHas(string point, object value)
        {
            var watch = Stopwatch.StartNew();
            // Polls every 10 ms; on timeout the assert that follows reports the value actually
            // held.
            while (!Equals(Plc.GetVariable(point), value) && watch.ElapsedMilliseconds < 2000)
                Thread.Sleep(10);
            Assert.Equal(value, Plc.GetVariable(point));
        }

        /// <summary>The output as the RT holds it now (the buffer the provider sends), for what must not change.</summary>
        private static object Output(string point) => DATA.Poll("IO." + point);

        [Fact]
        public void ValveOpenAndCloseSetItsPlcOutput()
        {
            // Open reaches both the PLC output and the valve's published Status.
            Assert.True(OP.DoOperation("PMA.DO_PV11_VALVE.Open"));
            PlcHas("PMA.DO_PV11_VALVE", true);
            Assert.Equal(true, DATA.Poll("PMA.DO_PV11_VALVE.Status"));

            Assert.True(OP.DoOperation("PMA.DO_PV11_VALVE.Close"));
            PlcHas("PMA.DO_PV11_VALVE", false);
            Assert.Equal(false, DATA.Poll("PMA.DO_PV11_VALVE.Status"));
        }

        [Fact]
        public void DeviceOperationRunsTheNamedDeviceFunctionAndRefusesTooFewArguments()
        {
            // DeviceOperation takes the module, the device name and that device's function
            // arguments; the valve here takes a bool.
            Assert.True(OP.DoOperation("DeviceOperation", "TM", "LLBN2PURGE", true));
            PlcHas("TM.DO_LLBN2PURGE", true);

            // The valve function refuses a text that is no bool; the operation still reports true.
            Assert.True(OP.DoOperation("DeviceOperation", "TM", "LLBN2PURGE", "maybe"));
            // The value must stay true and there is no change to wait for, so the RT's output copy
            // is read directly.
            Assert.Equal(true, Output("TM.DO_LLBN2PURGE"));

            // Arguments after the device name reach the function as text ("300" for the MFC).
            Assert.True(OP.DoOperation("DeviceOperation", "PMA", "MfcGas4", 300));
            // 300 arrives at the setpoint output as 30.
            PlcHas("PMA.AO_MfcGas4_SetPoint", 30f);

            // With no device name the operation is refused.
            Assert.False(OP.DoOperation("DeviceOperation", "TM"));

            // Closes the purge valve and zeroes the MFC so later tests start from there.
            Assert.True(OP.DoOperation("DeviceOperation", "TM", "LLBN2PURGE", false));
            PlcHas("TM.DO_LLBN2PURGE", false);
            Assert.True(OP.DoOperation("DeviceOperation", "PMA", "MfcGas4", "0"));
            PlcHas("PMA.AO_MfcGas4_SetPoint", 0f);
        }

        [Fact]
        public void PublishedValuesFollowThePlcInputs()
        {
            try
            {
                Input("PMA.DI_N2PressureOk", true);
                // The published value is read right after the input is set, with no wait.
                Assert.Equal(true, DATA.Poll("PMA.N2PressureOk.Value"));

                Input("PMB.AI_Process_Pressure", 12.5);
                Assert.Equal(12.5, DATA.Poll("PMB.ProcessGauge.Value"));

                Input("PMA.AI_WallHeater_Temp", 61.5);
                Assert.Equal(61.5, DATA.Poll("PMA.WallHeater.Temperature"));
            }
            finally
            {
                Input("PMA.DI_N2PressureOk", false);
                Input("PMB.AI_Process_Pressure", 0);
                Input("PMA.AI_WallHeater_Temp", 0);
            }
            // After the inputs are restored, the published value follows the PLC back to false.
            Assert.Equal(false, DATA.Poll("PMA.N2PressureOk.Value"));
        }

        [Fact]
        public void CylinderDrivesBothOutputsAndPublishesItsClosedFeedback()
        {
            // Open sets the Open output and clears the Close output.
            Assert.True(OP.DoOperation("TM.PMDSlitDoor.Open"));
            PlcHas("TM.DO_PMDSlitDoor_Open", true);
            PlcHas("TM.DO_PMDSlitDoor_Close", false);

            // SetState "Down" acts as a close: the two outputs swap.
            Assert.True(OP.DoOperation("TM.PMDSlitDoor.SetState", "Down"));
            PlcHas("TM.DO_PMDSlitDoor_Open", false);
            PlcHas("TM.DO_PMDSlitDoor_Close", true);

            // SetState takes the direction as text only.
            Assert.False(OP.DoOperation("TM.PMDSlitDoor.SetState", 1));
            // The refused call leaves the Open output off.
            Assert.Equal(false, Output("TM.DO_PMDSlitDoor_Open"));

            // IsClosed follows the closed feedback input directly.
            Input("TM.DI_PMDSlitDoor_Closed", true);
            Assert.Equal(true, DATA.Poll("TM.PMDSlitDoor.IsClosed"));
            Input("TM.DI_PMDSlitDoor_Closed", false);
            Assert.Equal(false, DATA.Poll("TM.PMDSlitDoor.IsClosed"));

            // Leaves the door commanded closed for later tests.
            Assert.True(OP.DoOperation("TM.PMDSlitDoor.Close"));
        }

        [Fact]
        public void LidDrivesBothOutputs()
        {
            // The lid also drives a pair of outputs, setting one and clearing the other.
            Assert.True(OP.DoOperation("TM.PMDLid.Open"));
            PlcHas("TM.DO_PMDLid_Open", true);
            PlcHas("TM.DO_PMDLid_Close", false);

            Assert.True(OP.DoOperation("TM.PMDLid.Close"));
            PlcHas("TM.DO_PMDLid_Open", false);
            PlcHas("TM.DO_PMDLid_Close", true);
        }

        [Fact]
        public void MfcWritesPercentOfScaleAndReportsFlowFromItsInput()
        {
            // Scale is MfcN2Scale 1000 x factor 1; write mode Percent.
            try
            {
                // 250 of the 1000 scale is written as 25 percent.
                Assert.True(OP.DoOperation("PMA.MfcGas2.SetPoint", 250.0));
                PlcHas("PMA.AO_MfcGas2_SetPoint", 25f);

                // The flow input is in percent too, so 40 reads back as a flow of 400.
                Input("PMA.AI_MfcGas2_Flow", 40);
                var data = (AITMfcData)DATA.Poll("PMA.MfcGas2");
                Assert.Equal(250, data.SetPoint);
                Assert.Equal(400, data.FeedBack, 3);

                // Ramp targets are clamped to the scale; the ramp is applied by Monitor.
                Assert.True(OP.DoOperation("PMA.MfcGas2.Ramp", 5000.0));
                // 5000 is clamped to the scale of 1000, so the output reaches 100 percent.
                PlcHas("PMA.AO_MfcGas2_SetPoint", 100f);

                // The ramp target must come as a double.
                Assert.False(OP.DoOperation("PMA.MfcGas2.Ramp", 500));
                // The refused ramp leaves the output at 100.
                Assert.Equal(100f, Output("PMA.AO_MfcGas2_SetPoint"));
            }
            finally
            {
                // Zeroes the setpoint and the flow input for later tests.
                OP.DoOperation("PMA.MfcGas2.SetPoint", 0.0);
                Input("PMA.AI_MfcGas2_Flow", 0);
            }
        }

        [Fact]
        public void GasStickFlowOpensItsValveWithItsMfcAndZeroClosesIt()
        {
            // A flow of 120 given as text opens the stick's valve and writes 12 percent to its
            // MFC.
            Assert.True(OP.DoOperation("PMA.MfcGas3", "120"));
            PlcHas("PMA.DO_MFC3_VALVE", true);
            PlcHas("PMA.AO_MfcGas3_SetPoint", 12f);

            // The setpoint must come as text.
            Assert.False(OP.DoOperation("PMA.MfcGas3", 0));
            // The refused call leaves the valve open.
            Assert.Equal(true, Output("PMA.DO_MFC3_VALVE"));

            // "0" as text closes the valve and zeroes the setpoint.
            Assert.True(OP.DoOperation("PMA.MfcGas3", "0"));
            PlcHas("PMA.DO_MFC3_VALVE", false);
            PlcHas("PMA.AO_MfcGas3_SetPoint", 0f);

            // The pressure switch dropping while flowing shuts the line: the stick has no bypass
            // output.
            Input("PMA.DI_MfcGas3_PressureAlarm", true);
            Assert.True(OP.DoOperation("PMA.MfcGas3", "120"));
            PlcHas("PMA.DO_MFC3_VALVE", true);
            // The wait lets Monitor see the alarm input as true while flowing before it drops.
            Thread.Sleep(300);
            // When the input falls to false, Monitor closes the valve and zeroes the setpoint
            // without any operation.
            Input("PMA.DI_MfcGas3_PressureAlarm", false);
            PlcHas("PMA.DO_MFC3_VALVE", false);
            PlcHas("PMA.AO_MfcGas3_SetPoint", 0f);
        }

        [Fact]
        public void MagnetTakesItsSettingsAndOperationsToItsOutputs()
        {
            // The SC item whose value Monitor copies to the 1A full-scale output.
            const string fullScale = "PMA.Magnet.Magnet_1A_output_full_scale";
            // The output must start at 100, the value that finally puts back.
            PlcHas("PMA.AO_Magnet_1A_Full_Scale", 100f);
            try
            {
                // System.SetMagnet takes an SC item name and its value, so waveform 2 is written
                // as 2f.
                Assert.True(OP.DoOperation("System.SetMagnet", "PMA.Magnet.Magnetwaveform", 2));
                PlcHas("PMA.AO_Magnet_Waveform", 2f);
                Assert.True(OP.DoOperation("System.SetMagnet", "PMA.Magnet.MagnetFieldRatio", 0.5));
                PlcHas("PMA.AO_Magnet_Field_Ratio", 0.5f);

                // A setting without its value is refused.
                Assert.False(OP.DoOperation("System.SetMagnet", "PMA.Magnet.Magnetwaveform"));

                // Monitor brings a changed full-scale setting to its output.
                SC.SetItemValue(fullScale, 80.0);
                PlcHas("PMA.AO_Magnet_1A_Full_Scale", 80f);

                Input("PMA.AI_Magnet1U_Current", 12.34);
                // The current feedback is published to one decimal: 12.34 reads as 12.3.
                Assert.Equal(12.3f, ((AITMagnetData)DATA.Poll("PMA.AIoMagnet.DeviceData")).Magnet1UFeedBack);
            }
            finally
            {
                SC.SetItemValue(fullScale, 100.0);
                OP.DoOperation("System.SetMagnet", "PMA.Magnet.Magnetwaveform", 0);
                OP.DoOperation("System.SetMagnet", "PMA.Magnet.MagnetFieldRatio", 1);
                Input("PMA.AI_Magnet1U_Current", 0);
            }
        }

        [Fact]
        public void HighTemperatureHeaterSwitchAndTemperatureGoThroughTheSavedSettingsToItsOutputs()
        {
            try
            {
                // Switch and temperature both pass through saved settings before reaching
                // DO_HT_PowerOn and the temperature setpoint.
                Assert.True(OP.DoOperation("PMA.HighTemperatureHeater.SwitchHighTemperatureHeater", true));
                Assert.True(OP.DoOperation("PMA.HighTemperatureHeater.SetHighTemperatureHeaterTemperature", 150.0));
                PlcHas("PMA.DO_HT_PowerOn", true);
                PlcHas("PMA.AO_HT_Temperature_SetPoint", 150f);

                // A new SystemConfigManager reads the config file from disk, which shows both
                // values were saved and not only held in memory.
                var saved = new SystemConfigManager();
                saved.Initialize(PathManager.GetCfgDir() + "System_Kepler2200.sccfg", RtInstance.ConfigType);
                Assert.True(saved.GetValue<bool>("PMA.HighTemperatureHeater.IsOn"));
                Assert.Equal(150.0, saved.GetValue<double>("PMA.HighTemperatureHeater.Temperature"));

                // It reads as on only once the power feedback answers.
                Assert.Equal(false, DATA.Poll("PMA.HighTemperatureHeater.IsOn"));
                // The power feedback turning on makes IsOn read true.
                Input("PMA.DI_HT_PowerOn", true);
                Assert.Equal(true, DATA.Poll("PMA.HighTemperatureHeater.IsOn"));
            }
            finally
            {
                Input("PMA.DI_HT_PowerOn", false);
                OP.DoOperation("PMA.HighTemperatureHeater.SwitchHighTemperatureHeater", false);
                OP.DoOperation("PMA.HighTemperatureHeater.SetHighTemperatureHeaterTemperature", 0.0);
            }
            // Switching off in finally brings the power output back to false.
            PlcHas("PMA.DO_HT_PowerOn", false);
        }

        [Fact]
        public void HeaterLiftGoesToAPositionUntilItArrivesAndNotWhileItsDriverAlarms()
        {
            try
            {
                // The lift starts away from position 2 (another test may have left it there).
                Input("PMA.DI_HT_Lift_Position2", false);
                // GotoPosition takes the position by name and sets that position's go output.
                Assert.True(OP.DoOperation("PMA.HighTemperatureHeater.GotoPosition", "Position2"));
                PlcHas("PMA.DO_HT_Lift_Go_Position2", true);

                Input("PMA.DI_HT_Lift_Position2", true);
                // Arriving at position 2 clears the go output and publishes Position as 2.
                PlcHas("PMA.DO_HT_Lift_Go_Position2", false);
                Assert.Equal(2, DATA.Poll("PMA.HighTemperatureHeater.Position"));

                Input("PMA.DI_HT_Lift_Driver_Alarm", true);
                // With the driver alarm on, the go output for position 3 stays off; the call's
                // result is not checked.
                OP.DoOperation("PMA.HighTemperatureHeater.GotoPosition", "Position3");
                Assert.Equal(false, Output("PMA.DO_HT_Lift_Go_Position3"));

                // An unknown position name is refused.
                Assert.False(OP.DoOperation("PMA.HighTemperatureHeater.GotoPosition", "Nowhere"));
            }
            finally
            {
                Input("PMA.DI_HT_Lift_Driver_Alarm", false);
                Input("PMA.DI_HT_Lift_Position2", false);
            }
        }

        [Fact]
        public void WallHeaterSetPointReachesItsOutputAndOverMaximumIsRefused()
        {
            try
            {
                Assert.True(OP.DoOperation("PMA.WallHeater.SetPoint", 80.0));
                // 80 reaches the output unchanged as 80f.
                PlcHas("PMA.AO_WallHeater_SetPoint", 80f);

                // maxTemperature is 200 in the device model.
                Assert.False(OP.DoOperation("PMA.WallHeater.SetPoint", 250.0));
                // The refused 250 leaves 80 on the output.
                Assert.Equal(80f, Output("PMA.AO_WallHeater_SetPoint"));
            }
            finally
            {
                OP.DoOperation("PMA.WallHeater.SetPoint", 0.0);
            }
        }

        [Fact]
        public void PressureFlowControlFollowsItsWriteModeSetting()
        {
            // Shipped: ControlWriteMode true = flow mode.
            PlcHas("PMB.DO_Flow_Mode", true);
            PlcHas("PMB.DO_Pressure_Mode", false);
            // In flow mode IsControlPressure is published as false.
            Assert.Equal(false, DATA.Poll("PMB.PressureControl.IsControlPressure"));
            try
            {
                // TargetPressure 30 reaches the pressure setpoint output once the write mode is
                // switched to pressure.
                SC.SetItemValue("PMB.PressureControl.TargetPressure", 30.0);
                // Monitor follows the setting change: the flow output turns off and the pressure
                // output on.
                SC.SetItemValue("PMB.PressureControl.ControlWriteMode", false);
                PlcHas("PMB.DO_Flow_Mode", false);
                PlcHas("PMB.DO_Pressure_Mode", true);
                PlcHas("PMB.AO_Pressure_SetPoint", 30f);
                Assert.Equal(true, DATA.Poll("PMB.PressureControl.IsControlPressure"));
            }
            finally
            {
                // Restores flow mode and a zero target; the flow output must return to true.
                SC.SetItemValue("PMB.PressureControl.ControlWriteMode", true);
                SC.SetItemValue("PMB.PressureControl.TargetPressure", 0.0);
            }
            PlcHas("PMB.DO_Flow_Mode", true);
        }

        [Fact]
        public void BacksideHeliumPressureOpensItsDownValveInPressureModeAndZeroClosesIt()
        {
            // No operation reaches it in the shipped PMs; JetKepler2300PM calls it this way.
            var he = DEVICE.GetDevice<IoBacksideHe>("PMA.BacksideHelium");
            Assert.NotNull(he);

            // 4.5 goes to the pressure setpoint, opens the down valve and sets the control mode to
            // 1.
            Assert.True(he.SetBacksideHelium(4.5f));
            PlcHas("PMA.AO_BacksideHe_Pressure_SetPoint", 4.5f);
            PlcHas("PMA.DO_HeDownValve", true);
            PlcHas("PMA.AO_BacksideHe_Control_Mode", 1f);

            // Flow(0) closes the down valve and returns the control mode to 0; the pressure
            // setpoint is zeroed separately below.
            he.Flow(0);
            PlcHas("PMA.DO_HeDownValve", false);
            PlcHas("PMA.AO_BacksideHe_Control_Mode", 0f);

            Assert.True(he.SetBacksideHelium(0));
            PlcHas("PMA.AO_BacksideHe_Pressure_SetPoint", 0f);
        }
    }
}
