/*
 * Drives a dry pump over a serial port and keeps its run state, readings, fault logs and pump-on
 * time up to date. Commands are queued as text ending in a carriage return, while replies come
 * back as byte chunks that are joined until a CR LF ends the frame. A RUN_PARA reply is cut at
 * fixed offsets into reading strings, and its status bytes are split into bits that set StatusDry
 * and StatusRoose and log faults. The ON/OFF acknowledgements and the later status bits share
 * R_TRIG edges and timers to detect a pump that does not follow a command. Monitor must run after
 * Initialize has loaded the stats item; it reports missing replies, accumulates running time and
 * raises the PM-interval alarm.
 */
using System.Text;

using MECF.Framework.Common.Communications;

using System;
using System.IO.Ports;
using System.Collections.Generic;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Device.Unit;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using Venus_Core;
using System.Linq;
using MECF.Framework.Common.DataCenter;
using System.Diagnostics;
using System.Collections;
using Venus_RT.Modules;
using System.Net.Sockets;
using Torrozo.Core.Common;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.Device.Bases;
using Torrozo.Core.Common.DeviceData;


namespace Venus_RT.Devices
{
    /// <summary>
    /// Commands leave through PumpBase members: SendCmd adds to SetPointCommandQueue,
    /// SerachCommandList holds the status poll, and text reaching SkyPump_sendDataChangedEvent is
    /// written to the port.
    /// </summary>
    class SkyPump : PumpBase
    {
        /// <summary>
        /// The interval constants are in milliseconds; this one only starts _timerQueryStatus in
        /// Initialize.
        /// </summary>
        private const ushort CHK_ST_INTERVAL = 1000;
        /// <summary>
        /// If 20 s pass with no received chunk at all, Monitor logs the "no reply" warning.
        /// </summary>
        private const ushort CHK_REC_INTERVAL = 20000;
        /// <summary>
        /// Grace period after an ON or OFF acknowledgement before the status bit is allowed to
        /// report that the pump failed to follow the command.
        /// </summary>
        private const ushort CHK_PUMP_REC_INTERVAL = 10000;
        /// <summary>
        /// Snapshots of TotalDays and DaysFromLastPM, taken on the rising edge of IsRunning.
        /// </summary>
        double _total = 0;
        double _fromLast = 0;
        public SkyPumpState StatusDry { get; set; }
        public SkyPumpState StatusRoose { get; set; }

        /// <summary>
        /// The reading fields hold raw ASCII substrings of the RUN_PARA reply, with no numeric
        /// conversion, and stay null until the first reply is parsed.
        /// </summary>
        private string _fdp_Current;
        public string FDP_Current => _fdp_Current;
        private string _roots_Current;
        public string ROOTS_Current => _roots_Current;
        private string _fdp_Temp;
        public string FDP_Temp => _fdp_Temp;
        private string _roots_Temp;
        public string ROOTS_Temp => _roots_Temp;
        private string _n2Flow;
        public string N2Flow => _n2Flow;
        private string _pressure;
        public string Pressure => _pressure;

        private string _runTime;
        public string RunTime => _runTime;

        /// <summary>
        /// Empty until Initialize has opened the port and loaded the stats item.
        /// </summary>
        public string LastPMTime => _statPumpOnTime == null ? "" : _statPumpOnTime.LastPMTime.ToString();

        public float DaysFromLastPM
        {
            get => _statPumpOnTime == null ? 0 : _statPumpOnTime.fromLastPM;
            set
            {
                if (_statPumpOnTime == null)
                    return;
                _statPumpOnTime.fromLastPM = value;
            }
        }

        public float TotalDays
        {
            get => _statPumpOnTime == null ? 0 : _statPumpOnTime.Total;
            set
            {
                if (_statPumpOnTime == null)
                    return;
                _statPumpOnTime.Total = value;
            }
        }

        public double PMIntervalDays => _statPumpOnTime == null ? 0 : _statPumpOnTime.PMInterval;


        /// <summary>
        /// Looks the stats item up again on every read instead of using _statPumpOnTime; Monitor
        /// only evaluates it when PMIntervalDays is above zero.
        /// </summary>
        public bool IsPMNeeded => StatsDataManager.Instance.GetItemRFAndPump(Module + ".PumpOnTime").fromLastPM > PMIntervalDays;

        /// <summary>
        /// With no stats item loaded, the alarm counts as enabled.
        /// </summary>
        public bool EnableAlarm => _statPumpOnTime == null || _statPumpOnTime.AlarmEnable;

        readonly AsyncSerialPort _serial;
        /// <summary>
        /// Default only; the constructor replaces it with the configured port name.
        /// </summary>
        readonly string _PortNum = "COM91";
        readonly DeviceTimer _timerQueryStatus = new DeviceTimer();
        readonly DeviceTimer _timerReceiveStatus = new DeviceTimer();
        readonly DeviceTimer _timerPumpOn = new DeviceTimer();
        readonly DeviceTimer _timerPumpOff = new DeviceTimer();
        readonly DeviceTimer _timerTotal = new DeviceTimer();
        readonly DeviceTimer _timerFromLast = new DeviceTimer();
        /// <summary>
        /// The pump-on and pump-off edges are set by the acknowledgements in
        /// OnPortBinaryDataChanged and cleared by the status-bit handlers, so each pending command
        /// is checked once.
        /// </summary>
        readonly R_TRIG _trigPumpOn = new R_TRIG();
        readonly R_TRIG _trigPumpOff = new R_TRIG();
        readonly R_TRIG _trigReceiveStatus = new R_TRIG();
        /// <summary>
        /// Clocked with IsRunning in Monitor; its R output starts the running-time snapshot and its
        /// M output gates the per-second accumulation.
        /// </summary>
        readonly RD_TRIG _trigOnOff = new RD_TRIG();
        readonly R_TRIG _trigPMNeeded = new R_TRIG();
        private const string EOF = "\r";
        private const char MSG_DELIMITER = ' ';
        /// <summary>
        /// _counter counts RUN_PARA status parses and wraps back to 0 when it reaches 30.
        /// </summary>
        private const int _counterMax = 30;
        private int _counter;
        private StatsDataItemRFAndPump _statPumpOnTime;
        /// <summary>
        /// Measures time since the last logged serial error so that a repeated error is written at
        /// most once a minute.
        /// </summary>
        private Stopwatch _errorStopWatch = new Stopwatch();
        private Stopwatch _pumpOnTimeWatch = new Stopwatch();
        private string _lastError;

        /// <summary>
        /// Follows bit 6 of the run-status byte, which RunStaTure and RunStaFalse write into
        /// StatusDry.
        /// </summary>
        [Subscription("IsRunning", 0, "")]
        public override bool IsRunning => StatusDry == SkyPumpState.ON;
        /// <summary>
        /// A new object is built on every read; the error, warning and enable flags are fixed
        /// values and only IsOn follows the pump.
        /// </summary>
        public override Torrozo.Core.Common.DeviceData.AITPumpData DeviceData => new AITPumpData
        {
            DeviceName = this.Name,
            DeviceModule = this.Module,
            DeviceSchematicId = this.DeviceID,
            DisplayName = this.Display,

            IsError = false,
            IsWarning = false,
            IsOn = this.IsRunning,
            IsDryPumpEnable = true,
            IsN2PressureEnable = false,
            IsWaterFlowEnable = false,
        };

        [Subscription("IsError", 0, "")]
        public override bool IsError => StatusDry == SkyPumpState.ERROR || StatusDry == SkyPumpState.Disconnected;

        /// <summary>
        /// Holds a partial reply between received chunks until a CR LF ends the frame.
        /// </summary>
        private List<byte> bytes = new List<byte>();

        /// <summary>
        /// The port name is read from the "&lt;module&gt;.DryPump.Port" setting, and the port is
        /// set to 9600 baud, 8 data bits, no parity, one stop bit. The single poll command asks for
        /// run parameters, so status arrives only as RUN_PARA replies.
        /// </summary>
        public SkyPump(ModuleName mod) : base(mod.ToString(), VenusDevice.Dry_Pump.ToString(), "SKY pump", "")
        {
            _PortNum = SC.GetStringValue($"{mod}.DryPump.Port");
            StatusDry = SkyPumpState.Unknown;

            _serial = new AsyncSerialPort(_PortNum, 9600, 8, Parity.None, StopBits.One, "\r\n", false);
            SerachCommandList = new List<string>() { "@00READ_RUN_PARA" };
            sendDataChangedEvent += SkyPump_sendDataChangedEvent;
            baseStopwatch.Start();
            baseTimer.Enabled = true;
        }

        /// <summary>
        /// Adds a carriage return and writes the text to the port. A write exception is caught and
        /// logged, so a failed send never reaches the caller.
        /// </summary>
        private void SkyPump_sendDataChangedEvent(string obj)
        {
            try
            {
                string value = obj + "\r";
                if (SC.GetValue<bool>("System.EnableDeviceLog"))
                {
                    string socket = "";
                    if (_serial != null)
                    {
                        socket = _serial.PortName + (_serial.IsOpen()).ToString();
                    }
                    LOG.Write(eEvent.DEV_DEBUG, ModuleName.System, Name + " send " + obj + ",socket " + socket);

                }
                _serial?.Write(value);
            }
            catch
            {
                LOG.Write(eEvent.DEV_DEBUG, ModuleName.System, Name + " send " + obj + ",socket error");
            }
        }

        /// <summary>
        /// The base is initialised first. If the port cannot be opened, the pump is marked
        /// Disconnected and false is returned before the stats item is loaded or any handler is
        /// attached, so no replies are processed. On success, the trigger resets clear stale edges
        /// before the reply handlers start clocking them.
        /// </summary>
        public override bool Initialize()
        {
            base.Initialize();

            if (!_serial.Open())
            {
                StatusDry = SkyPumpState.Disconnected;
                LOG.Write(eEvent.ERR_RFPOWER, Module, "Sky Pump串口无法打开");
                return false;
            }
            _statPumpOnTime = StatsDataManager.Instance.GetItemRFAndPump(Module + ".PumpOnTime");

            StatusDry = SkyPumpState.Connected;
            _trigPumpOn.RST = true;
            _trigPumpOff.RST = true;
            _trigReceiveStatus.RST = true;
            _serial.OnDataChanged += OnPortDataChanged;
            _serial.OnBinaryDataChanged += OnPortBinaryDataChanged;
            _serial.OnErrorHappened += OnErrorOccurred;
            _timerQueryStatus.Start(CHK_ST_INTERVAL);
            _timerReceiveStatus.Start(CHK_REC_INTERVAL);

            DATA.Subscribe($"{Module}.PumpOnTime", () =>
            {
                return StatsDataManager.Instance.GetRFPumpTotalTime($"{Module}.PumpOnTime");
            }, SubscriptionAttribute.FLAG.SaveDB);
            return true;
        }

        /// <summary>
        /// Every chunk, even a short or invalid one, counts as a sign of life: the receive timer
        /// restarts and the no-reply edge is cleared so the warning can fire again after the next
        /// silence.
        /// </summary>
        private void OnPortBinaryDataChanged(byte[] obj)
        {

            try
            {
                _timerReceiveStatus.Stop();
                _timerReceiveStatus.Start(CHK_REC_INTERVAL);
                _trigReceiveStatus.RST = true;

                if (obj.Length < 2) return;

                // A chunk starting with ASCII '@' '0', the start of every "@00" reply, begins a
                // new frame and drops any unfinished bytes.
                if (obj[0] == 0x40 && obj[1] == 0x30) { bytes.Clear(); }

                bytes.AddRange(obj);

                // Returns until the buffer ends in CR LF (0x0D 0x0A); the bytes so far stay
                // buffered for the next chunk.
                if (bytes[bytes.Count - 1] != 0x0A || bytes[bytes.Count - 2] != 0X0D) return;

                obj = bytes.ToArray();

                var retDesc = System.Text.Encoding.ASCII.GetString(obj);
                bytes.Clear();

                if (retDesc.Contains("\r\n"))
                {
                    string resOK = "";
                    // The frame length picks how long a prefix to compare. An 11-character prefix
                    // fits "@00FDP_ONOK" and "@00RUN_PARA", and a 12-character one fits
                    // "@00FDP_OFFOK". Any other length leaves resOK empty, so no branch matches.
                    if (obj.Length == 14 || obj.Length >= 40)
                    {
                        resOK = System.Text.Encoding.ASCII.GetString(obj, 0, 11);
                    }
                    else if (obj.Length == 15)
                    {
                        resOK = System.Text.Encoding.ASCII.GetString(obj, 0, 12);
                    }

                    if (resOK == "@00FDP_ONOK")
                    {
                        // Sets the ON edge and starts the 10 s grace timer; RunStaFalse warns if
                        // bit 6 still reads off after it expires.
                        _trigPumpOn.CLK = true;
                        _timerPumpOn.Start(CHK_PUMP_REC_INTERVAL);
                        LOG.Write(eEvent.DEV_DEBUG, Module, $"[{Module}] @00FDP_ONOK");
                    }
                    else if (resOK == "@00FDP_OFFOK")
                    {
                        _trigPumpOff.CLK = true;
                        _timerPumpOff.Start(CHK_PUMP_REC_INTERVAL);
                        LOG.Write(eEvent.DEV_DEBUG, Module, $"[{Module}] @00FDP_OFFOK");
                    }
                    else if (resOK == "@00RUN_PARA")
                    {
                        // Fixed layout after the 11-byte header: FDP current at 11–12, roots
                        // current at 13–14, FDP temperature at 15–17, roots temperature at 18–20,
                        // N2 flow at 21–22, pressure at 23–26 and run time at 27–31. Status bytes
                        // follow at 32, 33, 34 and 36, and byte 35 is not read.
                        _fdp_Current = System.Text.Encoding.ASCII.GetString(obj, 11, 2);
                        _roots_Current = System.Text.Encoding.ASCII.GetString(obj, 13, 2);
                        _fdp_Temp = System.Text.Encoding.ASCII.GetString(obj, 15, 3);
                        _roots_Temp = System.Text.Encoding.ASCII.GetString(obj, 18, 3);
                        _n2Flow = System.Text.Encoding.ASCII.GetString(obj, 21, 2);
                        _pressure = System.Text.Encoding.ASCII.GetString(obj, 23, 4);
                        _runTime = System.Text.Encoding.ASCII.GetString(obj, 27, 5);

                        // A BitArray built from one byte puts the least significant bit at index
                        // 0. For example, 0x40 sets only index 6.
                        ParaErrSta1(new BitArray(new byte[] { obj[32] }));
                        ParaErrSta2(new BitArray(new byte[] { obj[33] }));
                        ParaRunSta(new BitArray(new byte[] { obj[34] }));
                        ParaErrSta3(new BitArray(new byte[] { obj[36] }));
                    }
                }
                else if (SC.GetValue<bool>("System.IsSimulatorMode") == false)
                {
                    LOG.Write(eEvent.DEV_DEBUG, Module, $"[{Module}] Sky Pump 数据无效:[{retDesc}]");
                }
            }
            catch (Exception ex)
            {
                // Parse exceptions are swallowed, and they are logged only when the simulator is
                // off.
                if( SC.GetValue<bool>("System.IsSimulatorMode") == false)
                {
                    LOG.WriteExeption($"[{Module}] sky pump data para error: ", ex);
                }
            }
        }

        /// <summary>
        /// The same error text is logged again only after 60 s, while a different text is logged at
        /// once. Because _lastError is updated on every call, two alternating errors are both
        /// logged each time.
        /// </summary>
        private void OnErrorOccurred(string obj)
        {
            if (_lastError != obj || _errorStopWatch.ElapsedMilliseconds > 60 * 1000)
            {
                _errorStopWatch.Restart();
                LOG.Write(eEvent.ERR_RFPOWER, Module, $"[{Module}] sky pump error: [{obj}]");
            }
            _lastError = obj;
        }

        private void OnPortDataChanged(string obj)
        {
            if (string.IsNullOrEmpty(obj))
            {
                try
                {
                    string strInputData = obj.ToString();
                    string[] splitedData = strInputData.Split('\n');

                    // Only the text before the first CR of the first line is parsed. It uses the
                    // same offsets as the binary path, with each status character's code taken as
                    // the byte.
                    var value = splitedData[0].Split('\r');
                    string resOK = value[0];
                    if (resOK == "@00FDP_ONOK")
                    {
                        return;
                    }
                    else if (resOK == "@00FDP_OFFOK")
                    {
                        return;
                    }
                    else if (resOK.Substring(0, 11) == "@00RUN_PARA")
                    {
                        _fdp_Current = resOK.Substring(11, 2);
                        _roots_Current = resOK.Substring(13, 2);
                        _fdp_Temp = resOK.Substring(15, 3);
                        _roots_Temp = resOK.Substring(18, 3);
                        _n2Flow = resOK.Substring(21, 2);
                        _pressure = resOK.Substring(23, 4);
                        _runTime = resOK.Substring(27, 5);
                        ParaErrSta1(new BitArray(new byte[] { Convert.ToByte(resOK[32]) }));
                        ParaErrSta2(new BitArray(new byte[] { Convert.ToByte(resOK[33]) }));
                        ParaRunSta(new BitArray(new byte[] { Convert.ToByte(resOK[34]) }));
                        ParaErrSta3(new BitArray(new byte[] { Convert.ToByte(resOK[36]) }));
                    }
                }
                catch (Exception ex)
                {
                    LOG.WriteExeption($"[{Module}] sky pump error: ", ex);
                }
            }
        }

        /// <summary>
        /// Logs one fault for each set bit, so 0x03 logs bits 0 and 1. Active faults are logged
        /// again on every RUN_PARA reply.
        /// </summary>
        public void ParaErrSta1(BitArray bits)
        {
            for (int i = 0; i < bits.Count; i++)
            {
                if (bits[i])
                {
                    ErrSta1(i);
                }
            }
        }
        public void ParaErrSta2(BitArray bits)
        {
            for (int i = 0; i < bits.Count; i++)
            {
                if (bits[i])
                {
                    ErrSta2(i);
                }
            }
        }

        public void ParaErrSta3(BitArray bits)
        {
            for (int i = 0; i < bits.Count; i++)
            {
                if (bits[i])
                {
                    ErrSta3(i);
                }
            }
        }

        /// <summary>
        /// All eight bits go through RunStaTure or RunStaFalse, so each reply resets StatusDry from
        /// bit 6 and StatusRoose from bit 5. The text pieces are joined into the local str.
        /// </summary>
        public void ParaRunSta(BitArray bits)
        {
            string str = $"sky pump status: ";

            for (int i = 0; i < bits.Count; i++)
            {
                if (bits[i])
                {
                    str += RunStaTure(i);
                }
                else
                {
                    str += RunStaFalse(i);
                }
            }

            _counter++;
            if (_counter == _counterMax)
            {
                _counter = 0;
            }
        }
        /// <summary>
        /// Only bits 6 and 5 change state; the other bits just return text.
        /// </summary>
        public string RunStaTure(int code)
        {
            switch (code)
            {
                case 7:
                    return "远程。";
                case 6:
                    // Bit 6 set means the pump is on. A pending ON edge logs "opened". An
                    // acknowledged OFF command that is still on after its 10 s grace logs a
                    // warning and clears the OFF edge; before the timeout the edge stays pending.
                    // The ON edge is cleared either way.
                    this.StatusDry = SkyPumpState.ON;
                    if (_trigPumpOn.Q)
                    {
                        LOG.Write(eEvent.DEV_DEBUG, Module, $"Dry Pump打开");
                    }

                    if (_trigPumpOff.Q && _timerPumpOff.IsTimeout())
                    {
                        _trigPumpOff.RST = true;
                        LOG.Write(eEvent.WARN_EQUIPMENT_DRYPUMP, Module, $"Dry Pump 无法关闭");
                    }
                    _trigPumpOn.RST = true;
                    return "干泵开, ";
                case 5:
                    this.StatusRoose = SkyPumpState.ON;
                    return "罗茨泵开, ";
                case 4:
                    return "泵冷阀开, ";
                case 3:
                    return "清洗阀开, ";
                case 2:
                    return "有警示, ";
                case 1:
                    return "有故障, ";
                case 0:
                    return "无水, ";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Mirrors RunStaTure for a cleared bit: bits 6 and 5 set the states to OFF, and the rest
        /// return text.
        /// </summary>
        public string RunStaFalse(int code)
        {
            switch (code)
            {
                case 7:
                    return "本地。";
                case 6:
                    // Bit 6 clear means the pump is off. An acknowledged ON command that is still
                    // off after the 10 s grace is warned about and cleared, a pending OFF edge
                    // logs "closed", and the OFF edge is then cleared.
                    this.StatusDry = SkyPumpState.OFF;
                    if (_trigPumpOn.Q && _timerPumpOn.IsTimeout())
                    {
                        _trigPumpOn.RST = true;
                        LOG.Write(eEvent.WARN_DEVICE_INFO, ModuleHelper.Converter(Module), $"Dry Pump 无法打开");
                    }

                    if (_trigPumpOff.Q)
                    {
                        LOG.Write(eEvent.DEV_DEBUG, Module, $"Dry Pump关闭");
                    }
                    _trigPumpOff.RST = true;
                    return "干泵关, ";
                case 5:
                    this.StatusRoose = SkyPumpState.OFF;
                    return "罗茨泵关, ";
                case 4:
                    return "泵冷阀关, ";
                case 3:
                    return "清洗阀关, ";
                case 2:
                    return "无警示, ";
                case 1:
                    return "无故障, ";
                case 0:
                    return "有水, ";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Maps a bit index of status byte 32 to one fault log entry; indices outside 0–7 log
        /// nothing.
        /// </summary>
        public void ErrSta1(int error)
        {
            switch (error)
            {
                case 7:
                    LOG.Write(eEvent.ERR_RFPOWER, Module, $"[{Module}]上泵变频器除通讯外故障");
                    break;
                case 6:
                    LOG.Write(eEvent.ERR_RFPOWER, Module, $"[{Module}]下泵变频器除通讯外故障");
                    break;
                case 5:
                    LOG.Write(eEvent.ERR_RFPOWER, Module, $"[{Module}]上泵接触器");
                    break;
                case 4:
                    LOG.Write(eEvent.ERR_RFPOWER, Module, $"[{Module}]下泵接触器");
                    break;
                case 3:
                    LOG.Write(eEvent.ERR_RFPOWER, Module, $"[{Module}]上泵电机过热");
                    break;
                case 2:
                    LOG.Write(eEvent.ERR_RFPOWER, Module, $"[{Module}]下泵电机过热");
                    break;
                case 1:
                    LOG.Write(eEvent.ERR_RFPOWER, Module, $"[{Module}]急停");
                    break;
                case 0:
                    LOG.Write(eEvent.ERR_RFPOWER, Module, $"[{Module}]水冷");
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Maps a bit index of status byte 33 to one fault log entry.
        /// </summary>
        public void ErrSta2(int error)
        {
            switch (error)
            {
                case 7:
                    LOG.Write(eEvent.ERR_RFPOWER, Module, $"[{Module}]下泵变频器通讯故障");
                    break;
                case 6:
                    LOG.Write(eEvent.ERR_RFPOWER, Module, $"[{Module}]上泵变频器通讯故障");
                    break;
                case 5:
                    LOG.Write(eEvent.ERR_RFPOWER, Module, $"[{Module}]排气压力");
                    break;
                case 4:
                    LOG.Write(eEvent.ERR_RFPOWER, Module, $"[{Module}]氮气流量");
                    break;
                case 3:
                    LOG.Write(eEvent.ERR_RFPOWER, Module, $"[{Module}]下泵电流");
                    break;
                case 2:
                    LOG.Write(eEvent.ERR_RFPOWER, Module, $"[{Module}]上泵电流");
                    break;
                case 1:
                    LOG.Write(eEvent.ERR_RFPOWER, Module, $"[{Module}]下泵温度");
                    break;
                case 0:
                    LOG.Write(eEvent.ERR_RFPOWER, Module, $"[{Module}]上泵温度");
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Only bits 0 and 1 of status byte 36 log a fault; the other bits are ignored.
        /// </summary>
        public void ErrSta3(int error)
        {
            switch (error)
            {
                case 0:
                    LOG.Write(eEvent.ERR_RFPOWER, Module, $"[{Module}]上泵温度传感器未连接");
                    break;
                case 1:
                    LOG.Write(eEvent.ERR_RFPOWER, Module, $"[{Module}]下泵温度传感器未连接");
                    break;
                default:
                    break;
            }
        }


        /// <summary>
        /// Called cyclically. The no-reply check is skipped while StatusDry is ERROR, and its
        /// R_TRIG lets the warning fire once per silence, until the next chunk resets it.
        /// </summary>
        public override void Monitor()
        {
            try
            {
                if (_timerReceiveStatus.IsTimeout() && StatusDry != SkyPumpState.ERROR)
                {
                    _trigReceiveStatus.CLK = true;
                    if (_trigReceiveStatus.Q)
                    {
                        LOG.Write(eEvent.WARN_EQUIPMENT_DRYPUMP, Module, $"Dry Pump 没有回复");
                    }
                }

                _trigOnOff.CLK = IsRunning;
                // On the rising edge of IsRunning, the current totals are stored and the timers
                // and stopwatch are started.
                if (_trigOnOff.R)
                {
                    _total = TotalDays;
                    _fromLast = DaysFromLastPM;
                    _timerTotal.Start(0);
                    _timerFromLast.Start(0);
                    _pumpOnTimeWatch.Start();
                }
                if (_trigOnOff.M)
                {
                    // Runs once the stopwatch passes 1000 ms and then restarts it. The stats
                    // record is updated only for modules that ModuleHelper.IsPm accepts.
                    if (_pumpOnTimeWatch.ElapsedMilliseconds > 1000)
                    {
                        // One second expressed in hours: 1/3600 ≈ 0.000278.
                        const double TIME_INCREASE = 1 / 3600.0; //increase pump on time one second per time
                        TotalDays = (float)TIME_INCREASE;
                        DaysFromLastPM = (float)TIME_INCREASE;
                        _pumpOnTimeWatch.Restart();

                        if (ModuleHelper.IsPm(Module))
                        {
                            StatsDataManager.Instance.Increase($"{Module}.PumpOnTime", $"{Module} PumpOnTime", DaysFromLastPM, TotalDays, 0.0f, false);
                        }
                    }
                }
                // With an interval of zero, or no stats loaded, the PM check is skipped. Otherwise
                // the R_TRIG makes the alarm fire once when the limit is crossed, until Reset
                // clears it.
                if (PMIntervalDays > 0)
                {
                    _trigPMNeeded.CLK = IsPMNeeded;
                    if (_trigPMNeeded.Q && EnableAlarm)
                    {
                        LOG.Write(eEvent.ERR_RFPOWER, Module, $"pump on time value larger than setting interval days");
                    }
                }

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Only queues the command with a trailing carriage return and always returns true; nothing
        /// is written to the port here.
        /// </summary>
        private bool SendCmd(string str)
        {
            var cmd = str + EOF;
            SetPointCommandQueue.Add(cmd);
            return true;
        }

        /// <summary>
        /// Clearing the edges lets the open/close checks, the no-reply warning and the PM alarm
        /// fire again.
        /// </summary>
        public override void Reset()
        {
            _trigPumpOn.RST = true;
            _trigPumpOff.RST = true;
            _trigReceiveStatus.RST = true;
            _trigPMNeeded.RST = true;
        }
        public override void Terminate()
        {
            _serial?.Close();
        }

        /// <summary>
        /// Reloads the stats item, so the PM and time properties read the current record.
        /// </summary>
        public override void ResetPumpStats()
        {
            _statPumpOnTime = StatsDataManager.Instance.GetItemRFAndPump(Module + ".PumpOnTime");
        }

        /// <summary>
        /// Only queues the command. StatusDry changes when a later RUN_PARA reply reports bit 6,
        /// and the ON/OFF acknowledgement arms the grace timer used for the failure check.
        /// </summary>
        public override void SetPumpOnOff(bool on)
        {
            SendCmd(on ? "@00CON_FDP_ON" : "@00CON_FDP_OFF");
        }
    }
}
