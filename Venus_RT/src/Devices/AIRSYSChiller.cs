/*
 * Drives a chiller over a serial line. The constructor reads the port, limits and alarm settings
 * from configuration, and Initialize opens the port and starts a 300 ms timer. Each Monitor call
 * that finds the timer expired sends the next query, alternating a status read and a temperature
 * read. Replies arrive asynchronously in OnPortDataChanged, which updates the feedback temperature
 * or decodes two status bytes into IsError, IsRunning and logged alarm text. SetChillerTemp and
 * SetChillerOnOff write their commands at once and record the setpoint or running flag, and a
 * later status reply can overwrite that flag. While the unit runs with alarms enabled, Monitor
 * also checks the feedback against a band around the setpoint.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO.Ports;
using System.Text;
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.RT.Tolerance;
using Torrozo.Core.Util;
using MECF.Framework.Common.Communications;
using MECF.Framework.Common.Device.Bases;
using MECF.Framework.Common.Equipment;
using Venus_Core;


namespace Venus_RT.Devices
{

    /// <summary>
    /// Chiller driver for Venus Common.
    /// AIRSYS Chiller 23.09
    /// </summary>
    class AIRSYSChiller : ChillerBase
    {
        #region External Contructs

        /// <summary>
        /// Keys for the two command tables below; an operation that is not in the table its
        /// overload of _sendCommand looks in is not sent, and a message is logged instead.
        /// </summary>
        public enum Operation
        {
            ReadTemperature,
            ReadStatus,
            ReadFlowRate,
            ReadResistivity,
            UnitStart,
            UnitStop,
            SelectThermoProbe,
            SetTemperature,
            SetResistivity
        }

        #endregion


        #region Private Fields

        /// <summary>
        /// _controlTcSetPoint is the value last passed to SetChillerTemp, before the offset is
        /// taken off; _controlTcFeedback is the last decoded temperature reply in degrees. Both
        /// stay zero until first set.
        /// </summary>
        private float _controlTcSetPoint,
                     _controlTcFeedback;
        private readonly double _scSetPointLimitMax;
        private readonly double _scSetPointLimitMin;
        private readonly AsyncSerialPort _serial;
        /// <summary>
        /// Poll period in milliseconds; Monitor alternates two queries, so each value is refreshed
        /// at best every 600 ms.
        /// </summary>
        private const ushort CHK_ST_INTERVAL = 300;
        /// <summary>
        /// The constructor overwrites this with the configured port.
        /// </summary>
        private readonly string _PortNum = "COM48";
        private readonly DeviceTimer _timerQueryStatus = new DeviceTimer();
        private string _lastError;
        /// <summary>
        /// Together with _lastError, limits repeats of the same serial error to one log line per
        /// minute.
        /// </summary>
        private Stopwatch _errorStopWatch = new Stopwatch();
        private SCConfigItem _scAlarmRange, _scEnableAlarm, _scAlarmTime;
        /// <summary>
        /// Last text logged by _noRepeatAlarm, used to drop an immediate repeat.
        /// </summary>
        private string _lastAlarmString;

        /// <summary>
        /// Commands without an argument, sent as written; each ends in the carriage return that the
        /// port also uses to split replies.
        /// </summary>
        private readonly Dictionary<Operation, string> _noneParaCommandOp = new Dictionary<Operation, string>()
        {
            {Operation.ReadTemperature, "AA10\r"},
            {Operation.ReadStatus, "AA42\r"},
            {Operation.ReadFlowRate, "AAB1\r"},
            {Operation.ReadResistivity, "AAB2\r"},
            {Operation.UnitStart, "AA90\r"},
            {Operation.UnitStop, "AA91\r"},
            {Operation.SelectThermoProbe, "AAA1\r"},
        };
        /// <summary>
        /// Format strings taking one int, written as at least four uppercase hex digits;
        /// SetChillerTemp shows how a negative value fills this field.
        /// </summary>
        private readonly Dictionary<Operation, string> _oneParaCommandOp = new Dictionary<Operation, string>()
        {
            {Operation.SetTemperature, "AAB0{0:X4}\r"},
            {Operation.SetResistivity, "AAB3{0:X4}\r"},
        };
        /// <summary>
        /// Counter whose parity picks the next query in Monitor.
        /// </summary>
        private int _operation_flag = 0;
        private ToleranceChecker _toleranceChecker = new ToleranceChecker();

        private JetChamber jetChamber;

        #endregion

        #region Public Properties

        public double SetPointLimitMax { get { return _scSetPointLimitMax; } }
        public double SetPointLimitMin { get { return _scSetPointLimitMin; } }

        [Subscription("ControlTcSetPoint")]
        public float ControlTcSetPoint
        {
            get { return _controlTcSetPoint; }
        }

        [Subscription("CoolantInletTempFeedback")]
        public override float CoolantInletTcFeedback
        {
            get { return 0.0f; }
        }

        [Subscription("CoolantOutletTempFeedback")]
        public override float CoolantOutletTcFeedback
        {
            get { return 0.0f; }
        }

        /// <summary>
        /// Snapshot built anew on each read; the coolant inlet and outlet feedbacks come from
        /// properties that return zero, and IsError and IsWarning are set to false here whatever
        /// the decoded status is.
        /// </summary>
        public override AITChillerData DeviceData
        {
            get
            {
                return new AITChillerData()
                {
                    Module = this.Module,
                    DisplayName = this.Display,
                    DeviceName = this.Name,
                    IsError = false,
                    IsWarning = false,
                    IsPowerOn = IsRunning,
                    DeviceModule = this.Module,
                    DeviceSchematicId = this.DeviceID,
                    ScaleMax = this.SetPointLimitMax,
                    ScaleMin = this.SetPointLimitMin,
                    SetPoint = this.ControlTcSetPoint,
                    FeedBack = _controlTcFeedback,
                    CoolantInletFeedBack = this.CoolantInletTcFeedback,
                    CoolantOutletFeedBack = this.CoolantOutletTcFeedback,
                    Unit = "℃",
                };
            }
        }
        #endregion
        /// <summary>
        /// Port, limits and alarm settings are read under "&lt;module&gt;.&lt;name&gt;."; the three
        /// alarm settings are held as config items, and Monitor reads their values on each pass.
        /// </summary>
        public AIRSYSChiller(ModuleName mod, string name)
            : base(mod.ToString(), name, name, "")
        {
            _PortNum = SC.GetStringValue(string.Format("{0}.{1}.Port", mod, Name));
            _scSetPointLimitMax = SC.GetValue<double>(Module + "." + Name + ".SetPointLimitMax");
            _scSetPointLimitMin = SC.GetValue<double>(Module + "." + Name + ".SetPointLimitMin");
            _scEnableAlarm = SC.GetConfigItem(Module + "." + Name + ".EnableToleranceAlarm");
            _scAlarmRange = SC.GetConfigItem(Module + "." + Name + ".ToleranceAlarmRange");
            _scAlarmTime = SC.GetConfigItem(Module + "." + Name + ".ToleranceAlarmTime");

            // 9600 baud, 8 data bits, no parity, two stop bits; incoming data is split into
            // replies at each carriage return.
            _serial = new AsyncSerialPort(_PortNum, 9600, 8, Parity.None, StopBits.Two, "\r");

            // The configured ChamberType integer is cast straight to the JetChamber enum.
            jetChamber = (JetChamber)SC.GetValue<int>(mod.ToString() + ".ChamberType");
        }

        /// <summary>
        /// The reply and error handlers are attached only after the port opens; if it fails to
        /// open, the method logs and returns false before the polling timer is started.
        /// </summary>
        public override bool Initialize()
        {
            base.Initialize();
            if (!_serial.Open())
            {
                LOG.Write(eEvent.ERR_CHILLER, Module, "AIRSYS Chiller串口无法打开");
                return false;
            }

            _serial.OnDataChanged += new Action<string>(OnPortDataChanged);
            _serial.OnErrorHappened += new Action<string>(OnErrorOccurred);

            //sending ever status read command
            _timerQueryStatus.Start(CHK_ST_INTERVAL);
            return true;
        }

        public override void Monitor()
        {
            //open read status
            if (_timerQueryStatus.IsTimeout())
            {
                // Post-increment parity: flag 0 sends ReadStatus, 1 ReadTemperature, 2 ReadStatus
                // again, and so on.
                Operation op = _operation_flag++ % 2 == 0 ? Operation.ReadStatus : Operation.ReadTemperature;
                _sendCommand(op);
                // Restarting the timer after each send keeps it to one query per interval.
                _timerQueryStatus.Start(CHK_ST_INTERVAL);
            }
            // The check runs only while IsRunning is set, and status replies keep that flag
            // current; otherwise the checker is reset, so time spent out of band does not carry
            // into the next run.
            if (IsRunning && _scEnableAlarm != null && _scEnableAlarm.BoolValue)
            {
                int toleranceRange = _scAlarmRange.IntValue;
                int toleranceTime = _scAlarmTime.IntValue;
                // The band is setpoint ± |range|: a setpoint of 25 with a range of 2 or -2 gives
                // 23 to 27. toleranceTime is the duration that the log message reports in seconds.
                _toleranceChecker.Monitor(_controlTcFeedback, _controlTcSetPoint - Math.Abs(toleranceRange), _controlTcSetPoint + Math.Abs(toleranceRange), toleranceTime);
                if (_toleranceChecker.Trig)
                {
                    // Only logs; IsError is left unchanged.
                    LOG.Write(eEvent.ERR_CHILLER, Module, Display + $" temperature out of tolerance in {toleranceTime:0} seconds");
                    
                }
            }
            else
            {
                _toleranceChecker.RST = true;
            }
        }

        public override void SetChillerTemp(float value, float offset)
        {
            // Sends (value - offset) in tenths of a degree. A value of 25.0 with an offset of 0.5
            // gives 245, sent as "00F5". A value of -10 with an offset of 0 gives -100, which the
            // ushort cast turns into 65436, sent as "FF9C". Convert.ToInt16 rounds to the nearest
            // integer and throws OverflowException once the tenths leave the Int16 range.
            int temp = (ushort)Convert.ToInt16((value - offset) * 10);
            _sendCommand(Operation.SetTemperature, temp);
            // The setpoint is stored without the offset and is the centre of the tolerance band;
            // it is recorded whatever _sendCommand returns.
            _controlTcSetPoint = value;
        }

        public override void SetChillerOnOff(bool on)
        {
            // The flag is set before the send and is not restored if the write fails; the next
            // status reply sets it again from the run bit.
            IsRunning = on;
            _sendCommand(on ? Operation.UnitStart : Operation.UnitStop);
        }
        #region Private Methods

        /// <summary>
        /// Handles one reply. A reply must start with "AA" and be at least 8 characters long, so
        /// the four payload characters exist. Other codes of that form are ignored, and anything
        /// else is logged through _noRepeatAlarm.
        /// </summary>
        private void OnPortDataChanged(string obj)
        {

            if (obj.StartsWith("AA") && obj.Length >= 8)
            {
                var code = obj.Substring(2, 2);

                switch (code)
                {
                    case "10":
                        // Four hex digits in tenths of a degree: "AA1000FA" gives 0x00FA = 250,
                        // which is 25.0. int.Parse throws if these characters are not hex.
                        _controlTcFeedback = int.Parse(obj.Substring(4, 4), NumberStyles.HexNumber) / 10.0f;
                        break;

                    case "42":
                        // Characters 4–5 and 6–7 are the high and low status bytes; each is
                        // decoded by its own method.
                        ushort status_high = ushort.Parse(obj.Substring(4, 2), NumberStyles.HexNumber);
                        ushort status_low = ushort.Parse(obj.Substring(6, 2), NumberStyles.HexNumber);
                        _process_signicate_chiller_status(status_high);
                        _process_low_signicate_chiller_status(status_low);
                        break;
                }
            }
            else
            {
                _noRepeatAlarm("AIRSYS chiller receive wrong message:" + obj);
            }
        }

        private void OnErrorOccurred(string obj)
        {
            // The same error text is logged at most once a minute, while new text is logged at
            // once and restarts the stopwatch; the first error always differs from the null
            // _lastError.
            if ((_lastError != obj) || (_errorStopWatch.ElapsedMilliseconds > 60 * 1000))
            {
                _errorStopWatch.Restart();
                LOG.Write(eEvent.ERR_CHILLER, Module, "[" + Module + "] AIRSYS chiller error: [" + obj + "]");
            }
            _lastError = obj;
        }
        /// <summary>
        /// No-argument overload: sends the fixed string and returns the serial write result, or
        /// returns false for an operation that needs a parameter.
        /// </summary>
        private bool _sendCommand(Operation op)
        {
            if (_noneParaCommandOp.ContainsKey(op))
            {
                return _sendCmd(_noneParaCommandOp[op]);
            }
            else
            {
                _noRepeatAlarm(string.Format("Adixen Turbo Pump: The {0} command need parameters", op));
                return false;
            }
        }
        /// <summary>
        /// One-argument overload: fills the table's format string with data before writing.
        /// </summary>
        private bool _sendCommand(Operation op, int data)
        {
            if (_oneParaCommandOp.ContainsKey(op))
            {
                string cmd = string.Format(_oneParaCommandOp[op], data);
                return _sendCmd(cmd);
            }
            else
            {
                _noRepeatAlarm(string.Format("Adixen Turbo Pump: The command {0} does not need one parameter", op));
                return false;
            }
        }

        private bool _sendCmd(string cmd)
        {
            return _serial.Write(cmd);
        }

        /// <summary>
        /// Only an immediate repeat is dropped: two messages that alternate are both logged every
        /// time, and a message is logged again after any other one.
        /// </summary>
        private void _noRepeatAlarm(string alarm)
        {
            if (_lastAlarmString != alarm)
            {
                _lastAlarmString = alarm;
                LOG.Write(eEvent.ERR_CHILLER, Module, alarm);
            }
        }

        /// <summary>
        /// High status byte: each set bit adds one fault name to the text.
        /// </summary>
        private void _process_signicate_chiller_status(ushort status)
        {
            StringBuilder sb = new StringBuilder();
            if ((status & 128) != 0)
            {
                sb.Append("Memory Data Error Fault; ");
            }
            if ((status & 64) != 0)
            {
                sb.Append("Controller Error Fault; ");
            }
            if ((status & 32) != 0)
            {
                sb.Append("Pump Breaker Trip Fault; ");
            }
            if ((status & 16) != 0)
            {
                sb.Append("Heater Breaker Trip Fault; ");
            }
            if ((status & 8) != 0)
            {
                sb.Append("Water Leak Fault; ");
            }
            if ((status & 4) != 0)
            {
                sb.Append("Return Low Flow Fault; ");
            }
            if ((status & 2) != 0)
            {
                sb.Append("Reservoir High Temperature Fault; ");
            }
            if ((status & 1) != 0)
            {
                sb.Append("Reservoir Low Level Fault; ");
            }
            // Every fault name is longer than 10 characters, so a length above 10 means at least
            // one bit was set. IsError is worked out again on each status reply and clears once
            // this byte reads zero.
            if (sb.Length > 10)
            {
                IsError = true;
                _noRepeatAlarm(string.Format("AIRSYS chiller status error:{0}", sb));
            }
            else
            {
                IsError = false;
            }
        }

        /// <summary>
        /// 10000000	Temperature Fuse Fault; 
        /// 01000000	DC Power Fuse Fault;
        /// 00000010	Reservoir High Temperature Warning;
        /// 00000001	Reservoir Low Level Warning;
        /// 00010000	Run/Stop Flag;
        /// </summary>
        /// <param name="status"></param>
        private void _process_low_signicate_chiller_status(ushort status)
        {
            // Low status byte: these fuse faults and warnings are logged but do not change
            // IsError.
            StringBuilder sb = new StringBuilder();
            if ((status & 128) != 0)
            {
                sb.Append("Temperature Fuse Fault; ");
            }
            if ((status & 64) != 0)
            {
                sb.Append("DC Power Fuse Fault; ");
            }
            if ((status & 2) != 0)
            {
                sb.Append("Reservoir High Temperature Warning; ");
            }
            if ((status & 1) != 0)
            {
                sb.Append("Reservoir Low Level Warning; ");
            }
            // Bit 0x10 is the run flag, and it overrides the value SetChillerOnOff stored.
            if ((status & 0x10) == 0)
            {
                IsRunning = false;
            }
            else if ((status & 0x10) != 0)
            {
                IsRunning = true;
            }
            // Same length test as for the high byte: any set bit listed above yields text longer
            // than 10 characters.
            if (sb.Length > 10)
            {
                _noRepeatAlarm(string.Format("AIRSYS chiller status error:{0}", sb));
            }
        }
        #endregion
    }
}
