/*
 * Drives an AdTec RF generator over a serial link and keeps the chamber's RF state, power readings
 * and on-time statistics current. Outgoing commands from SendCmd are queued in
 * SetPointCommandQueue. Text raised through sendDataChangedEvent is written to the port with a
 * trailing carriage return. Replies come back through SerialPortDataReceived, which matches them
 * against INFO_PATTERN and hands the five fields to ParseQueryData. That method sets the control
 * mode, work mode, on/off Status, error events and forward and reflected power. Monitor runs on
 * each cycle: it accumulates RF-on hours into the stats item, reports a turn-on that never reaches
 * the ON state, and once a second switches RF off if the chamber's interlock for this device
 * fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Text.RegularExpressions;
using System.Threading;
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.RT.Tolerance;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.Util;
using MECF.Framework.Common.Communications;
using MECF.Framework.Common.Device.Bases;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.DataCenter;
using Venus_RT.Modules;
using Torrozo.Core.RT.DataCenter;
using Venus_Core;
using Venus_RT.Modules.PMs;

namespace Venus_RT.Devices
{
    internal class AdTecGenerator : RfPowerBase
    {

        #region member variables

        /// <summary>
        /// A reply must hold a seven-digit status field followed by four five-digit numeric fields,
        /// separated by single whitespace characters, for example "1110000 00500 00480 00012
        /// 00000".
        /// </summary>
        private const string INFO_PATTERN = @"(\d{7})\s(\d{5})\s(\d{5})\s(\d{5})\s(\d{5})";

        /// <summary>
        /// Restarted with the current QUERY_INTERVAL in Initialize and after every on/off command.
        /// </summary>
        private readonly DeviceTimer _timerQueryStatus = new DeviceTimer();

        private double _total;
        private double _fromLast;

        /// <summary>
        /// _timerTotal and _timerFromLast measure the current RF-on period; _timerRFTurnOn bounds
        /// how long a commanded turn-on may take to show up as Status ON.
        /// </summary>
        private readonly DeviceTimer _timerTotal = new DeviceTimer();
        private readonly DeviceTimer _timerFromLast = new DeviceTimer();
        private readonly DeviceTimer _timerRFTurnOn = new DeviceTimer();

        /// <summary>
        /// Clocked with the reported power state (IsPowerOn) in Monitor to start, accumulate and
        /// persist on-time; _trigOnOff is clocked with the commanded state instead.
        /// </summary>
        private readonly RD_TRIG _rfOnTrigger = new RD_TRIG();
        private readonly R_TRIG _ErrTrigger = new R_TRIG();
        private readonly R_TRIG _trigPMNeeded = new R_TRIG();
        private readonly RD_TRIG _trigOnOff = new RD_TRIG();

        /// <summary>
        /// Commanded RF state, set by SetPowerOnOff and cleared by Reset, as opposed to Status,
        /// which reflects what the generator last reported.
        /// </summary>
        private bool _bRFPowerOn;
        private readonly AsyncSerialPort _serial;
        /// <summary>
        /// Not constant: SetPowerOnOff sets it to 500 before restarting the query timer.
        /// </summary>
        private int QUERY_INTERVAL = 5000;

        private DateTime _powerOnStartTime;
        private TimeSpan _powerOnElapsedTime;

        private ToleranceChecker _checkerPower;
        private ToleranceChecker _checkerReflectPower;

        private readonly double _scPowerAlarmTime;       // 3s
        private readonly double _scPowerAlarmRange;      // 300W
        private readonly double _scPowerWarningTime;     // 3s
        private readonly double _scPowerWarningRange;    // 300W
        private readonly double _scReflectPowerAlarmTime;     // 3s
        private readonly double _scReflectPowerAlarmRange;    // 300W
        private readonly double _scPowerRange;           // 3kW or 10kW, for example

        private StatsDataItemRFAndPump _statRFOnTime = new StatsDataItemRFAndPump();
        private Stopwatch monitorStopwatch = new Stopwatch();
        /// <summary>
        /// When this is null, RFInterlock reports true, so a missing input does not block RF.
        /// </summary>
        private readonly DIAccessor _diIntlk = null;
        private readonly VenusDevice _device;
        /// <summary>
        /// Looked up only in SetPowerOnOff, so Monitor's once-a-second interlock shutdown is
        /// skipped until the first on/off command.
        /// </summary>
        private JetPMBase _chamber;

        public bool ConnectedStatus { get; set; }

        #endregion

        #region properties

        public override float ScalePower
        {
            get { return (float)_scPowerRange; }
        }

        public GeneratorStatus Status { get; set; }

        public string LastPMTime
        {
            get { return _statRFOnTime == null ? "" : _statRFOnTime.LastPMTime.ToString(); }
        }

        public float DaysFromLastPM
        {
            get { return (_statRFOnTime != null ? _statRFOnTime.fromLastPM : 0); }
            set { if (_statRFOnTime != null) _statRFOnTime.fromLastPM = value; }
        }

        public float TotalDays
        {
            get { return (_statRFOnTime != null ? _statRFOnTime.Total : 0); }
            set { if (_statRFOnTime != null) _statRFOnTime.Total = value; }
        }

        public double PMIntervalDays
        {
            get { return (_statRFOnTime != null ? _statRFOnTime.PMInterval : 0); }
        }

        public bool IsPMNeeded
        {
            // Only evaluated for alarms in Monitor when PMIntervalDays is above zero, so a zero
            // interval or a missing stats item never raises the PM message.
            get { return DaysFromLastPM > PMIntervalDays; }
        }

        public bool EnableAlarm
        {
            // With no stats item the alarm counts as enabled.
            get { return _statRFOnTime == null || _statRFOnTime.AlarmEnable; }
        }
        /// <summary>
        /// Derived only from the last parsed Status; the setter discards assignments.
        /// </summary>
        public override bool IsPowerOn
        {
            get { return Status == GeneratorStatus.ON; }
            set { }
        }

        public override bool IsError
        {
            get { return Status == GeneratorStatus.ERROR; }
            set { }
        }

        [Subscription()]
        public string PowerOnTime
        {
            get
            {
                // Elapsed time is refreshed only while RF is commanded on; otherwise the last
                // period stays frozen. Hours are not wrapped at 24. Example: 1 h 2 min 5 s formats
                // as "01:02:06", since a nonzero seconds value has one added.
                if (_bRFPowerOn)
                {
                    _powerOnElapsedTime = DateTime.Now - _powerOnStartTime;
                }
                return string.Format(@"{0:00}:{1:00}:{2:00}", (int)_powerOnElapsedTime.TotalHours, _powerOnElapsedTime.Minutes, _powerOnElapsedTime.Seconds > 0 ? _powerOnElapsedTime.Seconds + 1 : 0);
            }
        }

        public bool RFInterlock
        {
            // True when the interlock input is absent or reads true.
            get { return _diIntlk == null || _diIntlk.Value; }
        }

        private float _forwardPower = 0;
        public override float ForwardPower
        {
            get { return _forwardPower; }
            // The stored value is passed through CalibrationData, so readers such as DeviceData
            // see the corrected figure rather than the raw reading parsed from the reply.
            set
            {
                _forwardPower = CalibrationData(value);
            }
        }

        public AITRfData DeviceData
        {
            get
            {
                // Builds a fresh snapshot on every read; WorkMode is fixed at 1 regardless of the
                // parsed WorkMode property.
                return new AITRfData
                {
                    Module = Module,
                    DeviceName = Name,
                    ScalePower = ScalePower,
                    ForwardPower = ForwardPower,
                    ReflectPower = ReflectPower,
                    IsRfOn = IsPowerOn,
                    PowerSetPoint = PowerSetPoint,
                    PowerOnElapsedTime = PowerOnTime,
                    IsInterlockOk = RFInterlock,
                    WorkMode = 1,
                    DisplayName = "Source RF"
                };
            }
        }

        #endregion

        #region functions

        /// <summary>
        /// Reads every limit and calibration item from configuration once, keyed by module and
        /// device name, so changes to those keys need a new instance to take effect.
        /// </summary>
        public AdTecGenerator(ModuleName mod, VenusDevice device)
            : base(mod.ToString(), device.ToString())
        {
            // The port key depends on the device: VenusDevice.Rf reads "<module>.Rf.Port", and any
            // other device reads "<module>.BiasRf.Port".
            string port = SC.GetStringValue(device == VenusDevice.Rf ? $"{mod}.Rf.Port" : $"{mod}.BiasRf.Port");
            Status = GeneratorStatus.Unknown;
            _device = device;
            _serial = new AsyncSerialPort(port, 9600, 8, Parity.None, StopBits.One, "\r\r", true);
            _scPowerAlarmTime = SC.GetValue<double>($"{Module}.{Name}.PowerAlarmTime");
            _scPowerAlarmRange = SC.GetValue<double>($"{Module}.{Name}.PowerAlarmRange");
            _scPowerWarningTime = SC.GetValue<double>($"{Module}.{Name}.PowerWarningTime");
            _scPowerWarningRange = SC.GetValue<double>($"{Module}.{Name}.PowerWarningRange");
            _scReflectPowerAlarmTime = SC.GetValue<double>($"{Module}.{Name}.ReflectPowerAlarmTime");
            _scReflectPowerAlarmRange = SC.GetValue<double>($"{Module}.{Name}.ReflectPowerAlarmRange");
            _scPowerRange = SC.GetValue<double>($"{Module}.{Name}.PowerRange"); //read from SC to calculate actual power value
            _scEnableCalibration = SC.GetConfigItem($"{Module}.{Name}.EnableCalibration");
            _scCalibrationTable = SC.GetConfigItem($"{Module}.{Name}.CalibrationTable");
            _scRFPhysicalMaxPower = SC.GetConfigItem($"{Module}.{Name}.RFPhysicalMaxPower");
            _scCurrentRFMaxPower = SC.GetConfigItem($"{Module}.{Name}.CurrentRFMaxPower");
            _diIntlk = IO.DI[$"{Module}.DI_RF_Generator_Interlock"];

            // Starts with a single "Q" status query; when heartbeat timeout is enabled, two more
            // queries and "00010RST" are appended to the same list.
            SerachCommandList = new List<string> { "Q" };
            if (SC.GetValue<bool>($"{Module}.{Name}.EnableHeartbeatTimeout"))
            {
                SerachCommandList.Add("Q");
                SerachCommandList.Add("Q");
                SerachCommandList.Add("00010RST");
            }
            intervalTime = 300;
            // Every outgoing command leaves through this handler.
            sendDataChangedEvent += SkyPump_sendDataChangedEvent;
            baseStopwatch.Start();
            baseTimer.Enabled = true;
            monitorStopwatch.Start();
        }

        private void SkyPump_sendDataChangedEvent(string obj)
        {
            // The carriage return terminator is added here, so queued commands are stored without
            // it.
            string str = obj + "\r";
            _serial?.Write(str);
        }
        /// <summary>
        /// The port is also closed in Terminate; the null-conditional call keeps this safe if
        /// construction failed before _serial was assigned.
        /// </summary>
        ~AdTecGenerator()
        {
            _serial?.Close();
        }

        /// <summary>
        /// Publishes DeviceData and the three operations before opening the port. If the port fails
        /// to open, it returns false before the stats item, the query timer and the tolerance
        /// checkers are set up.
        /// </summary>
        public override bool Initialize()
        {
            base.Initialize();
            DATA.Subscribe($"{Module}.{Name}.DeviceData", () => DeviceData);

            OP.Subscribe($"{Module}.{Name}.{AITRfOperation.SetPowerOnOff}", RFOn);
            OP.Subscribe($"{Module}.{Name}.{AITRfOperation.SetContinuousPower}", RFPower);
            OP.Subscribe($"{Module}.{Name}.{AITRfOperation.SetPower}", RFforward);

            if (_serial.Open())
            {
                ConnectedStatus = true;
                _serial.OnDataChanged += SerialPortDataReceived;
                _serial.OnErrorHappened += SerialPortErrorOccurred;
            }
            else
            {
                ConnectedStatus = false;
                LOG.Write(eEvent.ERR_RF_GENERATOR, Module, "AD TEC 射频发生器串口无法打开");
                return false;
            }

            // Replaces the default empty stats item with the persisted one; ResetRFStats repeats
            // this lookup.
            _statRFOnTime = Singleton<StatsDataManager>.Instance.GetItemRFAndPump($"{Module}.{Name}OnTime");
            _timerQueryStatus.Start(QUERY_INTERVAL);

            _checkerPower = new ToleranceChecker(_scPowerAlarmTime);
            _checkerReflectPower = new ToleranceChecker(_scReflectPowerAlarmTime);

            // RESET is queued first, then "***" switches the generator to RS232 control.
            SendCmd("RESET");
            SetCommunicationMode((int)CommunicationType.RS232);
            return true;
        }

        public override void Monitor()
        {
            // Must be set before the trigger outputs below are read on this pass.
            _rfOnTrigger.CLK = IsPowerOn;

            // At the start of an on period, the stored totals are snapshotted, both on-time timers
            // restart from zero, and all four tolerance checkers are reset with their configured
            // times.
            if (_rfOnTrigger.R)
            {
                _total = TotalDays;
                _fromLast = DaysFromLastPM;
                _timerTotal.Start();
                _timerFromLast.Start();
                _timerTotal.Restart();
                _timerFromLast.Restart();
                _powerOnStartTime = DateTime.Now;
                _checkerPower.Reset(_scPowerAlarmTime);
                _checkerReflectPower.Reset(_scReflectPowerAlarmTime);
                _alarmChecker.Reset(_scPowerAlarmTime);
                _warningChecker.Reset(_scPowerWarningTime);
            }

            // While RF stays on, elapsed milliseconds are converted to hours and written to the
            // stats item; for example, 5,400,000 ms gives 1.5.
            if (_rfOnTrigger.M)
            {
                TotalDays = Convert.ToSingle(_timerTotal.GetElapseTime() / 1000.0 / 60 / 60);
                DaysFromLastPM = Convert.ToSingle(_timerFromLast.GetElapseTime() / 1000.0 / 60 / 60);
            }
            // IsPMNeeded feeds its own trigger so the log entry is written when the condition is
            // reached, not on every pass.
            if (PMIntervalDays > 0)
            {
                _trigPMNeeded.CLK = IsPMNeeded;
                if (_trigPMNeeded.Q && EnableAlarm)
                {
                    LOG.Write(eEvent.ERR_RF_GENERATOR, Module, "rf on time value larger than setting interval days");
                }
            }
            // When the on period ends, the timers stop and the accumulated values are pushed to
            // StatsDataManager.
            if (_rfOnTrigger.T)
            {
                _timerTotal.Stop();
                _timerFromLast.Stop();
                Singleton<StatsDataManager>.Instance.Increase($"{Module}.{Name}OnTime", $"{Module} {Name} OnTime", DaysFromLastPM, TotalDays, 0, false);
            }

            // The turn-on timeout is configured in seconds and multiplied by 1000 for the timer.
            // Failure is logged once because the timer is stopped right after.
            _trigOnOff.CLK = _bRFPowerOn;
            if (_trigOnOff.R)
            {
                _timerRFTurnOn.Start(SC.GetValue<int>($"{Module}.{Name}.RFTurnOnTimeout") * 1000);
            }
            if (_trigOnOff.M && _timerRFTurnOn.IsTimeout() && !IsPowerOn)
            {
                LOG.Write(eEvent.ERR_RF_GENERATOR, Module, Name + " Turn On Failed");
                _timerRFTurnOn.Stop();
            }
            if (_trigOnOff.T)
            {
                _timerRFTurnOn.Stop();
            }
            // The interlock check runs at most about once per second. The stopwatch is restarted
            // whether or not RF was switched off.
            if (monitorStopwatch.ElapsedMilliseconds > 1000)
            {
                if (IsPowerOn && _chamber != null && !_chamber.RFInterlock(_device))
                {
                    SetPowerOnOff(false, out string reason);
                }
                monitorStopwatch.Restart();
            }
            base.Monitor();
        }

        /// <summary>
        /// Reloads the persisted stats item so the exposed totals reflect any reset done in
        /// StatsDataManager.
        /// </summary>
        public override void ResetRFStats()
        {
            _statRFOnTime = Singleton<StatsDataManager>.Instance.GetItemRFAndPump($"{Module}.{Name}OnTime");
        }

        /// <summary>
        /// The stop command "S\r" is written straight to the port rather than queued through
        /// SendCmd, and the port is closed right after.
        /// </summary>
        public override void Terminate()
        {
            if (IsPowerOn)
            {
                _serial?.Write("S\r");
            }
            _serial?.Close();
        }

        /// <summary>
        /// Clears the three triggers, queues RESET and forces the local state to OFF without
        /// waiting for a reply; the next parsed reply overwrites Status.
        /// </summary>
        public override void Reset()
        {
            _rfOnTrigger.RST = true;
            _ErrTrigger.RST = true;
            _trigPMNeeded.RST = true;
            SendCmd("RESET");
            Status = GeneratorStatus.OFF;
            _bRFPowerOn = false;
            base.Reset();
        }
        /// <summary>
        /// Only Analogue and RS232 are accepted; any other value throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public override void SetCommunicationMode(int mode)
        {
            switch ((CommunicationType)mode)
            {
                case CommunicationType.Analogue:
                    SendCmd(AdTecRfMessage.ANALOG);
                    break;

                case CommunicationType.RS232:
                    SendCmd("***");
                    break;

                default:
                    throw new ArgumentOutOfRangeException("Communication mode error");
            }
        }

        /// <summary>
        /// Switches to RS232 first if the last parsed ControlMode is different. The cast to ushort
        /// truncates, so 499.7 becomes 499. The value is formatted as four digits plus " W", for
        /// example 500 gives "0500 W". PowerSetPoint keeps the uncalibrated requested value.
        /// </summary>
        public override void SetPower(float val)
        {
            if (ControlMode != EnumRfPowerControlMode.RS232)
            {
                SetCommunicationMode((int)CommunicationType.RS232);
            }
            ushort calibratedPowerValue = _scEnableCalibration.BoolValue == false ? (ushort)val : (ushort)CalibrationData(val, true);
            if (SendCmd(string.Format("{0:D4}{1}", calibratedPowerValue, " W")))
            {
                PowerSetPoint = val;
            }
        }

        /// <summary>
        /// Always returns true with an empty reason, since SendCmd only queues. Turning off also
        /// clears the error trigger and zeroes PowerSetPoint.
        /// </summary>
        public override bool SetPowerOnOff(bool on, out string str)
        {
            if (ControlMode != EnumRfPowerControlMode.RS232)
            {
                SetCommunicationMode((int)CommunicationType.RS232);
            }
            str = "";
            // Refreshed on every call, which is what makes the interlock check in Monitor
            // possible.
            _chamber = DEVICE.GetDevice<JetPMBase>(Module);
            if (on)
            {
                SendCmd("G");
                _bRFPowerOn = true;
                _powerOnStartTime = DateTime.Now;
                QUERY_INTERVAL = 500;
            }
            else
            {
                SendCmd("S");
                _bRFPowerOn = false;
                QUERY_INTERVAL = 500;
                _ErrTrigger.RST = true;
                PowerSetPoint = 0;
            }
            _timerQueryStatus.Start(QUERY_INTERVAL);
            return true;
        }
        /// <summary>
        /// An empty reply is logged and dropped. An "N" reply is logged as a warning. Anything that
        /// fails to match INFO_PATTERN is dropped, with the log entry suppressed in simulator mode.
        /// Exceptions from parsing are caught and logged, so one bad reply does not stop later
        /// ones.
        /// </summary>
        private void SerialPortDataReceived(string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                LOG.Write(eEvent.ERR_RF_GENERATOR, Module, "AdTec RFG 无数据反馈");
                return;
            }

            // Only carriage returns are removed, and only at the ends.
            string data = str.Trim('\r');

            if (data == "N")
            {
                LOG.Write(eEvent.GENERAL_ERROR_WARN, Module, "AdTEC 收到 [" + data + "]");
                return;
            }

            try
            {
                Match m = Regex.Match(data, INFO_PATTERN);
                if (!m.Success)
                {
                    if (!SC.GetValue<bool>("System.IsSimulatorMode"))
                    {
                        LOG.Write(eEvent.GENERAL_ERROR_WARN, Module, Module + ", AdTec 数据格式错误");
                    }

                    return;
                }

                // A successful match always has six groups (the whole match plus five captures),
                // so this check holds whenever the match succeeds.
                if (m.Groups.Count >= 6)
                {
                    string[] info = new[] { m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value, m.Groups[4].Value, m.Groups[5].Value };
                    ParseQueryData(info);
                }
            }
            catch (Exception e)
            {
                LOG.WriteExeption(e);
            }
        }

        /// <summary>
        /// The first field is read by character position: [0] control mode, [1] work mode, [2] RF
        /// state, and [5..6] a two-digit error code. Fields 2 and 3 are parsed as forward and
        /// reflected power, with forward power calibrated by its setter. Fields 1 and 4 are not
        /// used. Example: "1110000 00500 00480 00012 00000" gives control mode 1, work mode 1,
        /// Status ON, code 0, forward 480 before calibration and reflected 12.
        /// </summary>
        private void ParseQueryData(string[] strInfo)
        {
            // 7位，控制模式、工作模式、RF状态、记录读取状态、警告订正内容、温度状态、自我保护动作状态
            string controlString = strInfo[0].Substring(0, 1);
            ControlMode = (EnumRfPowerControlMode)Convert.ToUInt16(controlString);
            string workModeString = strInfo[0].Substring(1, 1);
            WorkMode = (EnumRfPowerWorkMode)Convert.ToUInt16(workModeString);

            // Any character other than '1' or '0' leaves Status unchanged.
            switch (strInfo[0][2])
            {
                case '1':
                    Status = GeneratorStatus.ON;
                    break;

                case '0':
                    Status = GeneratorStatus.OFF;
                    break;
            }

            // error code
            byte code = Convert.ToByte(strInfo[0].Substring(5, 2));
            // A nonzero code is reported when _ErrTrigger fires rather than on every reply while
            // the code persists; SetPowerOnOff(false) and Reset clear the trigger.
            _ErrTrigger.CLK = (code > 0);
            if (_ErrTrigger.Q)
            {
                string err = "";
                switch (code)
                {
                    case 0x63:
                        err = "Safety Lock";
                        break;

                    case 0x1D:
                        err = "SW Failure";
                        break;

                    case 0x1A:
                        err = "Dew Condensation";
                        break;

                    case 0x17:
                        err = "PD Limit";
                        break;

                    case 0x16:
                        err = "PD Over";
                        break;

                    case 0x11:
                        err = "Fwd Power Down";
                        break;

                    case 0x10:
                        err = "Voltage Error";
                        break;

                    case 0x0F:
                        err = "Coolant Error";
                        break;

                    case 0x0E:
                        err = "Fan error";
                        break;

                    case 0x0C:
                        err = "Amp Unbalance";
                        break;

                    case 0x0B:
                        err = "RS232C error";
                        break;

                    case 0x0A:
                        err = "RF ON Timer";
                        break;

                    case 0x09:
                        err = "Fwd Power Over";
                        break;

                    case 0x08:
                        err = "Sensor Error";
                        break;

                    case 0x07:
                        err = "Temp Sensor Open";
                        break;

                    case 0x06:
                        err = "Temp Sensor Short";
                        break;

                    case 0x05:
                        err = "Temp Over";
                        break;

                    case 0x04:
                        err = "Cur Limit";
                        break;

                    case 0x03:
                        err = "Cur Over";
                        break;

                    case 0x02:
                        err = "Ref Limit";
                        break;

                    case 0x01:
                        err = "Ref Over";
                        break;
                }

                // Codes not listed in the switch leave err empty, so nothing is logged. Safety
                // Lock is logged as information only; every other listed code is logged as an
                // error and posts PMEntity.MSG.Error to this module's PM.
                if (!string.IsNullOrEmpty(err))
                {
                    if (code == 0x63)
                    {
                        LOG.Write(eEvent.INFO_RF_GENERATOR, Module, "Source Generator " + err);
                    }
                    else
                    {
                        LOG.Write(eEvent.ERR_RF_GENERATOR, Module, "Source Generator " + err);
                        Singleton<RouteManager>.Instance.GetPM(ModuleHelper.Converter(Module)).PostMsg(PMEntity.MSG.Error);
                    }
                }
            }
            // FPwr
            ForwardPower = Convert.ToUInt64(strInfo[2]);
            // RPwr
            ReflectPower = Convert.ToUInt64(strInfo[3]);
        }

        /// <summary>
        /// Marks the generator as ERROR, which IsError reports, until a later parsed reply sets
        /// Status again.
        /// </summary>
        private void SerialPortErrorOccurred(string obj)
        {
            Status = GeneratorStatus.ERROR;
            LOG.Write(eEvent.ERR_RF_GENERATOR, Module, "AdTec RFG 串口出错, [" + obj + "]");
        }

        /// <summary>
        /// Does not touch the port and always returns true. "Q" status queries are left out of the
        /// log to keep polling out of it.
        /// </summary>
        private bool SendCmd(string str)
        {
            if (str != "Q")
            {
                LOG.Write(eEvent.INFO_RF_GENERATOR, Module, "Generator send [" + str + "]");
            }
            SetPointCommandQueue.Add(str);
            return true;
        }

        public override bool ReConnect()
        {
            return _serial.ReConnect();
        }

        /// <summary>
        /// param[0] must be a string such as "true" or "false"; any reason set by SetPowerOnOff is
        /// passed back, and the handler always reports success.
        /// </summary>
        private bool RFOn(out string reason, int time, object[] param)
        {
            SetPowerOnOff(Convert.ToBoolean((string)param[0]), out reason);
            return true;
        }

        /// <summary>
        /// Converts param[0] to ushort, so values outside 0 to 65535 or non-numeric text throw
        /// before SetPower is called.
        /// </summary>
        private bool RFPower(out string reason, int time, object[] param)
        {
            reason = "";
            ushort power = Convert.ToUInt16(param[0]);
            SetPower(power);
            return true;
        }

        /// <summary>
        /// Behaves exactly like RFPower; both operation names lead to the same SetPower path.
        /// </summary>
        private bool RFforward(out string reason, int time, object[] param)
        {
            reason = "";
            ushort power = Convert.ToUInt16(param[0]);
            SetPower(power);
            return true;
        }
        #endregion
    }
}
