/*
 * Wraps one SMC chiller that shares a serial driver with other chillers on the same port, told
 * apart by a slave address taken from configuration. The constructor gets the shared
 * SMCChillerDrive through ChillerFactory, which keeps one driver per port name and registers each
 * address on it. It also builds an SMCMutiChillerMessage whose command strings carry that address.
 * Monitor, called repeatedly from outside, sends a read-all request each time the query timer
 * expires. It then copies the flags and feedback the driver holds for this address, derives the
 * ON/OFF/ERROR state, logs newly raised alarms and checks the feedback against a temperature band.
 * Setpoint and run commands go out as hex strings through the same driver.
 */
using Torrozo.Core.Common;
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.RT.Tolerance;
using Torrozo.Core.Util;
using MECF.Framework.Common.CommonData;
using MECF.Framework.Common.Device.Bases;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.Utilities;
using System;
using System.Collections.Generic;
using Venus_Core;

namespace Venus_RT.Devices
{
    /// <summary>
    /// 冷水机抽象
    /// </summary>
    public partial class SMCShareChiller : ChillerBase
    {
        #region Member
        /// <summary>
        /// Shared with every other chiller configured on the same port, so this reference is not
        /// held by this instance alone.
        /// </summary>
        private SMCChillerDrive _driver;
        private readonly DeviceTimer _timerQueryStatus = new DeviceTimer();
        private string _address;
        /// <summary>
        /// Interval handed to _timerQueryStatus between read-all requests.
        /// </summary>
        private const ushort CHK_ST_INTERVAL = 1000;
        // 状态监控
        private bool[] Statusflag = new bool[32];
        private bool[] LastStatusflag = new bool[32];

        // 错误监控
        private bool[] Alarmflag = new bool[48];
        /// <summary>
        /// Holds each alarm bit from the previous Monitor pass, so a bit is logged once when it
        /// turns from false to true and not again while it stays set.
        /// </summary>
        private bool[] LastAlarmflag = new bool[48];
        /// <summary>
        /// Text and stop classification per alarm bit index, filled once by SetAlarmMsg; NeedToStop
        /// picks which event a newly raised alarm is logged under.
        /// </summary>
        private string[] AlarmMsg = new string[48];
        private bool[] NeedToStop = new bool[48];

        /// <summary>
        /// Last value passed to SetChillerTemp, before the offset is subtracted, exposed as
        /// ControlTcSetPoint.
        /// </summary>
        private float _controlTcSetPoint;
        private float _controlTcFeedback;

        // Alarm Setting
        private ToleranceChecker _toleranceChecker = new ToleranceChecker();
        /// <summary>
        /// Read once in the constructor, so a changed limit in configuration only shows up in a new
        /// instance.
        /// </summary>
        private readonly double _scSetPointLimitMax;
        private readonly double _scSetPointLimitMin;
        private readonly SCConfigItem _scAlarmRange;
        /// <summary>
        /// The config items are kept rather than their values, so each Monitor pass sees the
        /// current enable flag and alarm time.
        /// </summary>
        private readonly SCConfigItem _scEnableAlarm;
        private readonly SCConfigItem _scAlarmTime;
        #endregion
        #region Properties
        /// <summary>
        /// Written only by Monitor, and only on passes where the driver has data for this address.
        /// </summary>
        public SMCChillerState StatusSMC { get; private set; }
        public double SetPointLimitMax => _scSetPointLimitMax;
        public double SetPointLimitMin => _scSetPointLimitMin;
        #endregion
        public SMCShareChiller(ModuleName mod, string name)
            : base(mod.ToString(), name, name, "")
        {
            // 提取地址信息进行管理
            _address = SC.GetStringValue($"{mod}.{Name}.Address");
            // The same address string is registered on the driver here and later becomes the slave
            // address at the front of every command string built by message.
            _driver = ChillerFactory.QuoteDrive(SC.GetStringValue($"{mod}.{Name}.Port"), _address,$"{mod}.{Name}");
            
            _scSetPointLimitMax = SC.GetValue<double>($"{mod}.{name}.SetPointLimitMax");
            _scSetPointLimitMin = SC.GetValue<double>($"{mod}.{name}.SetPointLimitMin");
            _scEnableAlarm = SC.GetConfigItem($"{mod}.{name}.EnableToleranceAlarm");
            _scAlarmRange = SC.GetConfigItem($"{mod}.{name}.ToleranceAlarmRange");
            _scAlarmTime = SC.GetConfigItem($"{mod}.{name}.ToleranceAlarmTime");
            // Selects which analog inputs the coolant inlet and outlet properties read.
            jetChamber = (JetChamber)SC.GetValue<int>($"{mod}.ChamberType");
            message = new SMCMutiChillerMessage(_address);

            // Started here so the first read-all request goes out one interval after construction,
            // not on the first Monitor pass.
            _timerQueryStatus.Start(CHK_ST_INTERVAL);
            SetAlarmMsg();
        }

        /// <summary>
        /// 监控
        /// </summary>
        public override void Monitor()
        {
            try
            {
                // A GET_ALL is sent every CHK_ST_INTERVAL, so the flags below are refreshed even
                // while an alarm holds the state at ERROR.
                if (_timerQueryStatus.IsTimeout())
                {
                    // Sent before the data check below, so the request keeps being repeated while
                    // the driver still has nothing for this address.
                    _driver.SendCmd(ChillerMsgType.Get, message.GET_ALL);
                    _timerQueryStatus.Start(CHK_ST_INTERVAL);
                }
                //取Feedback值，如果连接正常，RTC线程会更新Model值
                if (_driver != null && _driver.QueryData(_address) != null)
                {
                    // Replaces the arrays with the driver's current ones for this address; each of
                    // the three fields comes from a separate QueryData call.
                    Statusflag = _driver.QueryData(_address).Statusflag;
                    Alarmflag = _driver.QueryData(_address).Alarmflag;
                    _controlTcFeedback = _driver.QueryData(_address).ControlTcFeedback;
                }
                else
                {
                    LOG.Write(eEvent.ERR_RFGEN, Module, $"Address:{_address},获取的设备为空或值为空");
                    // Leaves the state, alarm edges and tolerance check untouched for this pass,
                    // so StatusSMC keeps its last value.
                    return;
                }

                // Status bit 0 alone decides ON or OFF, and chillerIsOn follows it, which in turn
                // drives IsRunning and the tolerance check.
                if (Statusflag[0])
                {
                    StatusSMC = SMCChillerState.ON;
                    chillerIsOn = true;
                }
                else
                {
                    StatusSMC = SMCChillerState.OFF;
                    chillerIsOn = false;
                }
                
                // Any set alarm bit overrides ON/OFF with ERROR, while chillerIsOn keeps the
                // status-bit value; once all bits clear, the next pass returns to ON or OFF.
                for (int i = 0; i < 48; i++)
                {
                    if (Alarmflag[i])
                    {
                        StatusSMC = SMCChillerState.ERROR;
                    }

                    // Rising edge only: an alarm is logged on the pass where it first appears, and
                    // again only after it has cleared and come back. Indices with no entry from
                    // SetAlarmMsg have NeedToStop false and go to ERR_RFGEN.
                    if (Alarmflag[i] && !LastAlarmflag[i])
                    {
                        if (NeedToStop[i])
                        {
                            LOG.Write(eEvent.CHILLER_TOLERANCE, Module, AlarmMsg[i]);
                        }
                        else
                        {
                            LOG.Write(eEvent.ERR_RFGEN, Module, AlarmMsg[i]);
                        }
                    }

                    LastAlarmflag[i] = Alarmflag[i];
                }

                // The check runs only while the chiller is on and the alarm is enabled; otherwise
                // the checker is reset so a later run starts its timing fresh.
                if (IsRunning && _scEnableAlarm != null && _scEnableAlarm.BoolValue)
                {
                    // 温度容差
                    double tolerance = SC.GetValue<double>($"{Module}.{Name}.ToleranceAlarmRange");
                    double lastTemperature = SC.GetValue<double>($"{Module}.{Name}.LastTemp");// 记录设定temperature值
                    int time = _scAlarmTime.IntValue;
                    // The band is centred on the stored LastTemp, not on _controlTcSetPoint, and
                    // Math.Abs makes the sign of the range irrelevant: LastTemp 20 with a range of
                    // 2 or -2 gives 18 to 22.
                    _toleranceChecker.Monitor((_controlTcFeedback), lastTemperature - Math.Abs(tolerance), lastTemperature + Math.Abs(tolerance),time);
                    if (_toleranceChecker.Trig)
                    {
                        LOG.Write(eEvent.CHILLER_TOLERANCE, Module, Display + $" temperature out of tolerance in {time:0} seconds, " + $"temperature:{_controlTcFeedback}, range in {lastTemperature - Math.Abs(tolerance)}-{lastTemperature + Math.Abs(tolerance)}");
                    }
                }
                else
                {
                    _toleranceChecker.Reset(_scAlarmTime.IntValue);
                    _toleranceChecker.RST = true;
                }
            }
            catch (Exception escs)
            {
                // Any exception in the pass, from the driver or the configuration lookups, is
                // logged here instead of propagating to the caller.
                LOG.Write(eEvent.CHILLER_TOLERANCE, Module, $"{escs.ToString()}");
            }
        }


        /// <summary>
        /// Does nothing; StatusSMC leaves ERROR only when a later Monitor pass sees every alarm bit
        /// clear.
        /// </summary>
        public override void Reset()
        {
           
        }

        #region Control
        /// <summary>
        /// set point
        /// </summary>
        /// <param name="value"></param>
        /// <param name="offset"></param>
        public override void SetChillerTemp(float value, float offset)
        {
            // Converts to tenths of a degree: value 25.0 with offset 0.5 gives 245, sent as
            // "00F5". Convert.ToInt16 rounds to the nearest integer and throws OverflowException
            // outside -32768..32767, which reaches the caller.
            int tempValue = Convert.ToInt16((value - offset) * 10);
            if (tempValue >= 0)
            {
                _driver.SendCmd(ChillerMsgType.Set, message.SET_TEMP + tempValue.ToString("X4"));
            }
            else
            {
                // A negative int formats as eight hex digits of its 32-bit two's complement, and
                // the last four give the 16-bit value: -5.0 gives -50, "FFFFFFCE", sent as "FFCE".
                _driver.SendCmd(ChillerMsgType.Set, message.SET_TEMP + tempValue.ToString("X4").Substring(4, 4));
            }

            // Stored after sending, with the value as given rather than value minus offset.
            _controlTcSetPoint = value;
        }

        /// <summary>
        /// 设置 run on/off
        /// </summary>
        /// <param name="on"></param>
        public override void SetChillerOnOff(bool on)
        {
            // With slave address "01" this sends "0106000C0001" for on and "0106000C0000" for off.
            _driver.SendCmd(ChillerMsgType.Set, on ? message.SET_ON : message.SET_OFF);
        }
        #endregion

        #region Methods
        /// <summary>
        /// 配置错误信息
        /// </summary>
        private void SetAlarmMsg()
        {
            AlarmMsg[0] = "Low level in tank";
            AlarmMsg[1] = "High circulating fluid discharge temp";
            AlarmMsg[2] = "Circulating fluid discharge temp. rise";
            AlarmMsg[3] = "Circulating fluid discharge temp.";
            AlarmMsg[4] = "High circulating fluid return temp.";
            AlarmMsg[5] = "High circulating fluid discharge pressure";
            AlarmMsg[6] = "Abnormal pump operation";
            AlarmMsg[7] = "Circulating fluid discharge pressure rise";
            AlarmMsg[8] = "Circulating fluid discharge pressure drop";
            AlarmMsg[9] = "High compressor intake temp.";
            AlarmMsg[10] = "Low compressor intake temp.";
            AlarmMsg[11] = "Low super heat temperature";
            AlarmMsg[12] = "High compressor discharge pressure";
            AlarmMsg[14] = "Refrigerant circuit pressure (high pressure side) drop";
            AlarmMsg[15] = "Refrigerant circuit pressure (low pressure side) rise";  // Only valid for Air-cooled
            AlarmMsg[16] = "Refrigerant circuit pressure (low pressure side) drop";  // Only valid for Air-cooled
            AlarmMsg[17] = "Compressor overload";
            AlarmMsg[18] = "Communication error";
            AlarmMsg[19] = "Memory error";
            AlarmMsg[20] = "DC line fuse cut";
            AlarmMsg[21] = "Circulating fluid discharge temp. sensor failure";
            AlarmMsg[22] = "Circulating fluid return temp. sensor failure";
            AlarmMsg[23] = "Compressor intake temp. sensor failure";
            AlarmMsg[24] = "Circulating fluid discharge pressure sensor failure";
            AlarmMsg[25] = "Compressor discharge pressure sensor failure";
            AlarmMsg[26] = "Compressor intake pressure sensor failure";
            AlarmMsg[27] = "Maintenance of pump";      // Maintenance alarm
            AlarmMsg[28] = "Maintenance of fan motor";
            AlarmMsg[29] = "Maintenance of compressor";
            AlarmMsg[30] = "Contact input 1 signal detection alarm";
            AlarmMsg[31] = "Contact input 2 signal detection alarm";
            AlarmMsg[32] = "Water leakage";
            AlarmMsg[33] = "Electric resistivity/conductivity level rise";
            AlarmMsg[34] = "Electric resistivity/conductivity level drop";
            AlarmMsg[35] = "Electric resistivity/conductivity sensor error";

            // Alarms marked here are logged under CHILLER_TOLERANCE when they rise; every other
            // index, including the maintenance alarms 27 to 29, goes to ERR_RFGEN.
            NeedToStop[0] = true;
            NeedToStop[1] = true;
            NeedToStop[4] = true;
            NeedToStop[5] = true;
            NeedToStop[6] = true;

            NeedToStop[9] = true;
            NeedToStop[10] = true;
            NeedToStop[11] = true;
            NeedToStop[12] = true;

            NeedToStop[14] = true;
            NeedToStop[15] = true;
            NeedToStop[16] = true;
            NeedToStop[17] = true;

            NeedToStop[19] = true;
            NeedToStop[20] = true;
            NeedToStop[21] = true;
            NeedToStop[22] = true;
            NeedToStop[23] = true;
            NeedToStop[24] = true;
            NeedToStop[25] = true;
            NeedToStop[26] = true;

            NeedToStop[30] = true;
            NeedToStop[31] = true;

            NeedToStop[32] = true;
        }
        #endregion

        #region Subscription Properties
        [Subscription]
        public override bool IsRunning => chillerIsOn;
        [Subscription]
        public override bool IsError => (StatusSMC == SMCChillerState.ERROR || StatusSMC == SMCChillerState.Disconnected);
        [Subscription]
        public float ControlTcSetPoint => _controlTcSetPoint;
       
        [Subscription("CoolantInletTempFeedback")]
        public override float CoolantInletTcFeedback
        {
            get
            {
                // Only a Closed chamber reads this input; every other chamber type reports 0.
                if (jetChamber == JetChamber.Closed)
                {
                    return GetAiValue(Module + ".AI_Coolant_Inlet_Temp");
                }
                else
                {
                    return 0;
                }
            }
        }

        public override float Temperature => _controlTcFeedback;

        [Subscription("CoolantOutletTempFeedback")]
        public override float CoolantOutletTcFeedback
        {
            get
            {
                // Closed and PendulumPumping read different analog inputs; other chamber types
                // report 0.
                switch (jetChamber)
                {
                    case JetChamber.Closed:
                        return GetAiValue(Module + ".AI_Coolant_Outlet_Temp");
                    case JetChamber.PendulumPumping:
                        return GetAiValue(Module+".AI_ESC_Coolant_Outlet_Temp");
                    default:
                        return 0;
                }
            }
        }
        public override AITChillerData DeviceData
        {
            get
            {
                // Built fresh on each read. IsError is false here whatever StatusSMC holds, and
                // Convert.ToInt16 rounds halves to the even neighbour, so 22.5 shows as 22 and
                // 23.5 as 24.
                return new AITChillerData
                {
                    Module = Module,
                    DeviceName = Name,
                    DeviceModule = Module,
                    DeviceSchematicId = DeviceID,
                    DisplayName = Display,
                    IsError = false,
                    IsWarning = false,
                    IsPowerOn = IsRunning,
                    ScaleMax = SetPointLimitMax,
                    ScaleMin = SetPointLimitMin,
                    SetPoint = ControlTcSetPoint,
                    Temperature = Convert.ToInt16(_controlTcFeedback),
                    CoolantInletFeedBack = CoolantInletTcFeedback,
                    CoolantOutletFeedBack = CoolantOutletTcFeedback,
                    Unit = "℃"
                };
            }
        }
        #endregion

        private JetChamber jetChamber;
        private SMCMutiChillerMessage message;
        private bool chillerIsOn;
    }

    /// <summary>
    /// Builds address-prefixed command strings for one slave; function codes 03 and 06 are the
    /// Modbus read-holding-registers and write-single-register codes, and Start and End are not
    /// included in any of the properties.
    /// </summary>
    public class SMCMutiChillerMessage
    {
        public string Start = ":";
        public string End = "\r\n";
        public string SlaveAddress = "00";
        public string Function_R_M = "03";
        public string Function_W_S = "06";
        public string Function_W_M = "10";
        public string Function_RW_M = "17";

        
        public string Data_Address_GetTemp = "0000";
        public string Data_Address_GetPress = "0002";
        public string Data_Address_GetElec = "0003";// 电阻
        public string Data_Address_Status1 = "0004";
        public string Data_Address_Alarm1 = "0005";
        public string Data_Address_Alarm2 = "0006";
        public string Data_Address_Alarm3 = "0007";
        public string Data_Address_Status2 = "0009";
        public string Data_Address_SetTemp = "000B";
        public string Data_Address_SetRun = "000C";
        public string SET_ON => SlaveAddress + Function_W_S + Data_Address_SetRun + "0001";
        public string SET_OFF => SlaveAddress + Function_W_S + Data_Address_SetRun + "0000";
       

        /// <summary>
        /// Carries no data field; SetChillerTemp appends the four hex digits.
        /// </summary>
        public string SET_TEMP => SlaveAddress + Function_W_S + Data_Address_SetTemp;
        /// <summary>
        /// Asks for 000B (eleven) registers from 0000, covering 0000 through 000A, which includes
        /// the temperature, pressure, status and alarm addresses above.
        /// </summary>
        public string GET_ALL => SlaveAddress + Function_R_M + Data_Address_GetTemp + "000B";
        public SMCMutiChillerMessage(string SlaveAddress)
        {
            this.SlaveAddress = SlaveAddress;
        }
    }

    public static class ChillerFactory
    {
        private static Dictionary<string, SMCChillerDrive> port2share = new Dictionary<string, SMCChillerDrive>();
        /// <summary>
        /// The first call for a port creates and stores a driver; later calls for the same port add
        /// their address to the stored one. In both cases the address and the caller's module.name
        /// key go to AddAddress, and the static dictionary keeps each driver for the life of the
        /// process.
        /// </summary>
        public static SMCChillerDrive QuoteDrive(string portname, string address,string chillertype)
        {
            if (port2share.ContainsKey(portname))
            {
                port2share[portname].AddAddress(address, chillertype);
                return port2share[portname];
            }
            else
            {
                var drive = new SMCChillerDrive(portname);
                port2share.Add(portname, drive);
                drive.AddAddress(address, chillertype);
                return drive;
            }

        }
    }

}
