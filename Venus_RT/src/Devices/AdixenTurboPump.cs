/*
 * Drives a turbo pump over a serial port using ASCII commands framed as "#" plus a three-digit
 * address. A 500 ms timer, gated by _queryWatch to act about once per second, sends either the
 * next queued command or, when the queue is empty, a status query. _lastCommand records a dequeued
 * command awaiting reply; any reply or a 2-second timeout measured by _responseWatch frees it
 * again. Incoming bytes go through OnPortBinaryDataChanged, which finds the frame header, takes
 * the pump and valve status bytes from long frames, and hands the remaining text to
 * OnPortDataChanged to parse speed and temperature. Alarms pass through _noRepeatAlarm, which
 * drops back-to-back duplicates.
 */
using Torrozo.Core.RT.Device;

using MECF.Framework.Common.Device.Bases;
using MECF.Framework.Common.Equipment;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text.RegularExpressions;
using System.Diagnostics;


using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.SCCore;
using System.Text;
using System.Linq;
using System.Timers;
using Venus_Core;

namespace Venus_RT.Devices
{
    class AdixenTurboPump : PumpBase
    {
        /// <summary>
        /// Each member except Invalid selects a template from one of the three tables below;
        /// Invalid is the sentinel meaning no dequeued command is awaiting a reply.
        /// </summary>
        public enum Operation
        {
            SetAddress,
            GetChecksum,
            GetFaultList,
            SetDatalogInterval,
            EnableDatalog,//0x04
            EnableEcho,
            DisableEcho,
            IdentifyDevice,
            IdentifyProduct,//0x08
            GetCurrentValues,
            SwitchSpeedToNormal,
            SwitchSpeedToStandbyValue,
            SetStandbySpeed,
            GetParametersState,
            GetIntervalParametersState,
            SetPumpWorkingTime,
            SetElectronicWorkingTime,
            SetStartDelay,
            SetTimeToVent,
            SetVentingTime,
            SetSpeedThreshold,
            SetControlTemperatrue,
            StopPumpThermostage,
            SetBearingThreshold,
            GetCurrentSpeed,
            StartPumpRotation,
            StopPump,
            SetVersions,
            SetAnalogOutput,
            SetTemperatureUnit,
            SetBuzzerOpt,
            SetCommandMode,
            SetBraking,
            Invalid,
        }

        /// <summary>
        /// Templates that take only the address: {0:D3} zero-pads it to three digits, so an address
        /// of 6 gives "#006TMPON\r".
        /// </summary>
        readonly Dictionary<Operation, string> _noneParaCommandOp = new Dictionary<Operation, string>
        {
            { Operation.EnableDatalog, "#{0:D3}DLR\r"},
            { Operation.EnableEcho, "#{0:D3}ECHON\r"},
            { Operation.DisableEcho, "#{0:D3}ECHOFF\r"},
            { Operation.SwitchSpeedToNormal, "#{0:D3}NSP\r"},
            { Operation.SwitchSpeedToStandbyValue, "#{0:D3}SBY\r"},
            { Operation.StopPumpThermostage, "#{0:D3}SET31,30\r"},
            { Operation.StartPumpRotation, "#{0:D3}TMPON\r"},
            { Operation.StopPump, "#{0:D3}TMPOFF\r"},
        };

        /// <summary>
        /// Query templates; _sendCommand(Operation) formats them exactly like the no-parameter
        /// table.
        /// </summary>
        readonly Dictionary<Operation, string> _readDataCommandOp = new Dictionary<Operation, string>
        {
            { Operation.GetChecksum, "#{0:D3}CHKVS\r"},
            { Operation.GetFaultList, "#{0:D3}DEF\r"},
            { Operation.IdentifyDevice, "#{0:D3}IDN\r"},
            { Operation.IdentifyProduct, "#{0:D3}IDP\r"},
            { Operation.GetCurrentValues, "#{0:D3}LEV10\r"},
            { Operation.GetParametersState, "#{0:D3}SEL10\r"},
            { Operation.GetCurrentSpeed, "#{0:D3}SPD\r"},
            { Operation.GetIntervalParametersState, "#{0:D3}STA\r"},
        };

        /// <summary>
        /// The second argument is zero-padded to the field width, e.g. SetStandbySpeed with 270
        /// gives "#006RPM,0270\r"; D formats never truncate, so 27000 would still be written as
        /// five digits.
        /// </summary>
        readonly Dictionary<Operation, string> _setDataCommandOp = new Dictionary<Operation, string>
        {
            { Operation.SetAddress, "#{0:D3}ADR {1:D3}\r"},
            { Operation.SetDatalogInterval, "#{0:D3}DLI {1:D3}\r"},
            { Operation.SetStandbySpeed, "#{0:D3}RPM,{1:D4}\r"},
            { Operation.SetPumpWorkingTime, "#{0:D3}SET10,{1:D5}\r"},
            { Operation.SetElectronicWorkingTime, "#{0:D3}SET11,{1:D5}\r"},
            { Operation.SetStartDelay, "#{0:D3}SET13,{1:D5}\r"},
            { Operation.SetTimeToVent, "#{0:D3}SET14,{1:D5}\r"},
            { Operation.SetVentingTime, "#{0:D3}SET15,{1:D4}\r"},
            { Operation.SetSpeedThreshold, "#{0:D3}SET30,{1:D2}\r"},
            { Operation.SetControlTemperatrue, "#{0:D3}SET31,{1:D2}\r"},
            { Operation.SetBearingThreshold, "#{0:D3}SET32,{1:D3}\r"},
            { Operation.SetAnalogOutput, "#{0:D3}OPT01,{1:D1}\r"},
            { Operation.SetTemperatureUnit, "#{0:D3}OPT02,{1:D1}\r"},
            { Operation.SetBuzzerOpt, "#{0:D3}OPT11,{1:D1}\r"},
            { Operation.SetCommandMode, "#{0:D3}OPT14,{1:D1}\r"},
            { Operation.SetBraking, "#{0:D3}OPT25,{1:D1}\r"},
        };

        /// <summary>
        /// Keyed by the first four characters of an error reply; OnPortDataChanged logs the raw
        /// reply for any code not listed here.
        /// </summary>
        readonly Dictionary<string, string> _comError = new Dictionary<string, string>
        {
            { "Err0", "adjustment error(out of bounds)" },
            { "Err1", "command error (syntax) " },
            { "Err2", "parameter error (e.g. non hexadecimal character)" },
            { "Err3", "context error" },
            { "Err4", "checksum error" },
        };

        /// <summary>
        /// PUMP_ON_FLAG and PUMP_ERROR_FLAG are tested against _pumpStatus, the other three against
        /// _valveStatus, so PUMP_ERROR_FLAG and VALVE_AT_SPEED_FLAG share 0x40 without clashing.
        /// </summary>
        readonly ushort PUMP_ON_FLAG = 0x02;        //rmt 
        readonly ushort PUMP_ERROR_FLAG = 0x40;     //pump fault
        readonly ushort ISO_VALVE_OPEN_FLAG = 0x01; //iso
        readonly ushort WATER_VALVE_OEPN_FLAG = 0x08;//alim
        readonly ushort VALVE_AT_SPEED_FLAG = 0x40;//at speed

        /// <summary>
        /// Milliseconds to wait for a reply to a dequeued command before the timer abandons it.
        /// </summary>
        readonly int _timeout = 2000;
        readonly int _address;
        /// <summary>
        /// Minimum byte count, counted from '#', for a reply to be treated as a full status frame
        /// that carries the status bytes.
        /// </summary>
        readonly int _internal_parameters_length = 78;//inter parameters for normal query

        private readonly MECF.Framework.Common.Communications.AsyncSerialPort _serial;
        /// <summary>
        /// _queryWatch paces the timer to one action per _readInterval; _responseWatch measures the
        /// time since the last write.
        /// </summary>
        private Stopwatch _queryWatch = new Stopwatch();
        private Stopwatch _responseWatch = new Stopwatch();
        private readonly int _readInterval = 1000;

        /// <summary>
        /// Filled by SetPumpOnOff and drained by the timer callback, which System.Timers.Timer
        /// raises on a thread-pool thread, hence the concurrent queue.
        /// </summary>
        private ConcurrentQueue<Operation> _queCommands = new ConcurrentQueue<Operation>();

        /// <summary>
        /// Set only after a dequeued command is sent; cleared by any reply, by the response timeout
        /// and by Reset.
        /// </summary>
        private Operation _lastCommand = Operation.Invalid;

        private string _lastAlarmString = String.Empty;


        private Regex _rex_ok = new Regex(@"#\d{1,3},OK");
        private Regex _rex_err = new Regex(@"#\d{1,3},Err");
        private byte _pumpStatus;
        private byte _valveStatus;
        private string _port;

        /// <summary>
        /// An open port whose upper-cased configured name, e.g. "com3" becoming "COM3", no longer
        /// appears in the system's port list is closed here and reported as disconnected.
        /// </summary>
        public override bool IsConnected
        {
            get
            {
                if (_serial.IsOpen() == true)
                {
                    var ports = SerialPort.GetPortNames();
                    if (ports.Contains(_port.ToUpper()) == true)
                        return true;
                    else
                    {
                        if (_serial.IsOpen() == true)
                            _serial.Close();
                        return false;
                    }
                }
                else
                    return false;
            }
        }
        public override bool IsRunning
        {
            get
            {
                // Example: a status byte of 0x43 gives 0x43 & 0x02 = 0x02, so the pump counts as
                // running.
                return (_pumpStatus & PUMP_ON_FLAG) == PUMP_ON_FLAG;
            }
        }
        public override bool IsError
        {
            get
            {
                return (_pumpStatus & PUMP_ERROR_FLAG) == PUMP_ERROR_FLAG;
            }
        }
        public bool IsISOValveOpen
        {
            get { return (_valveStatus & ISO_VALVE_OPEN_FLAG) == ISO_VALVE_OPEN_FLAG; }
        }

        public bool IsWaterValveOpen
        {
            get { return (_valveStatus & WATER_VALVE_OEPN_FLAG) == WATER_VALVE_OEPN_FLAG; }
        }
        /// <summary>
        /// Reads bit 0x40 of the valve status byte, not the pump status byte.
        /// </summary>
        public override bool AtSpeed
        {
            get { return (_valveStatus & VALVE_AT_SPEED_FLAG) == VALVE_AT_SPEED_FLAG; }
        }
        public string sTemperature
        {
            get { return Temperature.ToString(); }
        }
        public string RotationalSpeed
        {
            get { return Speed.ToString(); }
        }
        /// <summary>
        /// The port name comes from the "{mod}.TurboPump.Port" setting, opened at 9600 baud, 8 data
        /// bits, no parity, one stop bit. The timer starts here, but it sends nothing until
        /// Initialize starts _queryWatch, whose elapsed time stays 0 until then.
        /// </summary>
        public AdixenTurboPump(ModuleName mod)
        {
            Name = VenusDevice.TMP.ToString();
            Module = mod.ToString();
            string comPort = SC.GetStringValue($"{mod}.TurboPump.Port");
            _serial = new MECF.Framework.Common.Communications.AsyncSerialPort(comPort, 9600, 8, Parity.None, StopBits.One, "\r");
            _port = comPort;

            timer.Start();
            timer.Elapsed += Timer_Elapsed;
        }
        #region Timer
        /// <summary>
        /// With 500 ms ticks and a strict "&gt; 1000" test, the callback acts every second or third
        /// tick, so roughly every 1 to 1.5 s.
        /// </summary>
        System.Timers.Timer timer = new System.Timers.Timer(500);
        /// <summary>
        /// Byte buffer that OnHandleBinaryData grows across calls until a complete frame arrives.
        /// </summary>
        private byte[] GetData = new byte[0];
        /// <summary>
        /// A new command is sent only when no dequeued command is pending; otherwise the callback
        /// just checks for a reply timeout.
        /// </summary>
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (_queryWatch.ElapsedMilliseconds > _readInterval)
            {
                _queryWatch.Restart();

                if (_lastCommand == Operation.Invalid)
                {
                    if (_queCommands.IsEmpty == true)
                    {
                        // The status poll does not set _lastCommand, so the next cycle sends again
                        // without waiting for its reply.
                        _sendCommand(Operation.GetIntervalParametersState);
                    }
                    else
                    {
                        if (_queCommands.TryDequeue(out var op))
                        {
                            _sendCommand(op);
                            _lastCommand = op;
                        }
                    }
                }
                else
                {
                    // Once 2000 ms pass after the write, stale input is discarded and the slot
                    // freed, so the following cycle can send.
                    if (_responseWatch.ElapsedMilliseconds > _timeout)
                    {
                        _serial.ClearPortBuffer();
                        _lastCommand = Operation.Invalid;
                    }
                }
            }
        }
        #endregion

        private void AdixenTurboPump_sendDataChangedEvent(string obj)
        {
        }

        /// <summary>
        /// Returns false without attaching the receive handlers if the port does not open. Starting
        /// _queryWatch here is what lets the timer begin polling. Temperature is published as
        /// "{Module}.{Name}.Temperature".
        /// </summary>
        public override bool Initialize()
        {
            if (!_serial.Open())
            {
                LOG.Write(eEvent.ERR_PM, Module, "Adixen Turbo Pump 串口无法打开");
                return false;
            }

            _serial.OnDataChanged += OnPortDataChanged;
            _serial.OnBinaryDataChanged += OnPortBinaryDataChanged;
            _serial.OnErrorHappened += OnErrorOccurred;

            _queryWatch.Start();

            DATA.Subscribe($"{Module}.{Name}.Temperature", () => Temperature);
            return true;
        }

        public override void Monitor()
        {

        }

        /// <summary>
        /// Drains every queued command and frees the pending slot; a reply already on its way is
        /// still parsed when it arrives.
        /// </summary>
        public override void Reset()
        {
            while (_queCommands.TryDequeue(out var item)) ;
            _lastCommand = Operation.Invalid;
        }

        public override void Terminate()
        {
            _serial?.Close();
        }

        private void OnErrorOccurred(string obj)
        {
            _noRepeatAlarm($"[{Module}] Adixen Turbo Pump serial port error: [{obj}]");
        }

        /// <summary>
        /// Receives the reply text after the "#ddd," header. _lastCommand is cleared first, so any
        /// reply, even one that fails to parse, lets the next command go out. Text shorter than the
        /// prefixes makes Substring throw, which the catch reports as an alarm.
        /// </summary>
        private void OnPortDataChanged(string obj)
        {
            try
            {
                _lastCommand = Operation.Invalid;

                //#006,Err1 or #006,OK
                if (obj.Substring(0, 2) == "OK")
                    return;
                else if (obj.Substring(0, 3) == "Err")
                {
                    // Example: "Err1" maps to "command error (syntax) ".
                    if (_comError.ContainsKey(obj.Substring(0, 4)))
                        _noRepeatAlarm(string.Format("Adixen Turbo Pump communication error: {0}", _comError[obj.Substring(0, 4)]));
                    else
                        _noRepeatAlarm($"Adixen Turbo Pump unknown communication error: {obj}");
                    return;
                }
                //006,30,46,065,000,013,0,0,028,000,200,700,000,18448,01,0,00,050,68,038,029,026,N,38,1,00,083,00950,051,6,0,024,150,000,000,0,0,
                string[] strTemp = obj.Trim().Split(',');

                // Field 0 becomes Speed and field 8 becomes Temperature; for the sample above that
                // is 6 and 28. A reply with fewer than nine fields, or a field that fails to
                // parse, leaves the previous value in place.
                if (strTemp.Length >= 9)
                {
                    int nSpeed = int.MinValue;//the speed will keep runing,so...
                    int nTemperature = int.MinValue;

                    if (int.TryParse(strTemp[0], out nSpeed))
                        Speed = nSpeed;

                    if (int.TryParse(strTemp[8], out nTemperature))
                        Temperature = nTemperature;
                }
            }
            catch (Exception e)
            {
                _noRepeatAlarm($"[{Module}] Adixen Turbo Pump error: [{e.Message}], Data: {obj}");
            }
        }

        /// <summary>
        /// Alternative receive path that lets the serial helper assemble and validate a 78-byte
        /// frame starting with '#'. Its buffers and flag are reset after each valid frame so the
        /// next frame starts clean.
        /// </summary>
        private void _OnHandleBinaryData(byte[] obj)
        {
            byte header = Encoding.Default.GetBytes("#")[0];
            _serial.HandlePorts(obj, 78, header, Module, eEvent.ERR_PM, 9);
            if (_serial.bValidate)
            {
                _pumpStatus = _serial.GetData[6];
                _valveStatus = _serial.GetData[7];
                OnPortDataChanged(_serial.str.ToString());
                _serial.str.Clear();
                _serial.GetData = new byte[0];
                _serial.bValidate = false;
            }
        }

        /// <summary>
        /// Appends each chunk to GetData until some '#' has at least 78 bytes after it. It then
        /// takes the status bytes at offsets 6 and 7, drops the first 9 bytes, empties the buffer
        /// and parses the rest.
        /// </summary>
        private void OnHandleBinaryData(byte[] obj)
        {
            bool bValidate = false;
            GetData = GetData.Concat(obj).ToArray();
            for (int i = 0; i < GetData.Length; i++)
            {
                if (GetData[i] == '#' && GetData.Length - i >= 78)
                {
                    _pumpStatus = GetData[i + 6];
                    _valveStatus = GetData[i + 7];
                    int nFiltered = 9;
                    byte[] p = new byte[GetData.Length - i - nFiltered];
                    Array.Copy(GetData, i + nFiltered, p, 0, GetData.Length - i - nFiltered);
                    GetData = new byte[0];
                    var data = Encoding.Default.GetString(p);
                    OnPortDataChanged(data);
                    bValidate = true;
                    break;
                }
            }
            // 156 is two frame lengths; above that, with no frame found, the buffered bytes are
            // reported.
            if (GetData.Length > 156 && !bValidate)
            {
                var invalidata = Encoding.Default.GetString(GetData);
                _noRepeatAlarm($"Receive invalidate data:{invalidata} ");
            }
        }

        /// <summary>
        /// The attached receive handler, which works on each chunk alone without buffering. A
        /// header is a '#' with ',' four bytes later, as in "#006,".
        /// </summary>
        private void OnPortBinaryDataChanged(byte[] obj)
        {
            bool bValidate = false;
            for (int i = 0; i < obj.Length; i++)
            {
                // The length check keeps obj[i + 4] in range. Example: for "#006,Err1" the 9 bytes
                // from '#' are under 78, so 5 are dropped and "Err1" is parsed.
                if (obj[i] == '#' && obj.Length > i + 5 && obj[i + 4] == ',')
                {
                    // how many data must be processed. Parameters should be excluded
                    int nFiltered = 5;
                    // In a full status frame the pump and valve bytes sit at offsets 6 and 7 after
                    // '#', and 9 bytes are skipped instead of 5.
                    if (obj.Length - i >= _internal_parameters_length)
                    {
                        _pumpStatus = obj[i + 6];
                        _valveStatus = obj[i + 7];
                        nFiltered = 4 + 5;
                    }
                    byte[] p = new byte[obj.Length - i - nFiltered];
                    Array.Copy(obj, i + nFiltered, p, 0, obj.Length - i - nFiltered);
                    var data = Encoding.Default.GetString(p);
                    OnPortDataChanged(data);
                    bValidate = true;
                    break;
                }
            }
            if (!bValidate)
            {
                var invalidata = Encoding.Default.GetString(obj);
                // Any control character produces a fixed message, so raw control bytes are not
                // written into the log.
                foreach (char c in invalidata)
                {
                    if (char.IsControl(c))
                    {
                        _noRepeatAlarm($"Receive invalidate data which isControl");
                        return;
                    }
                    if(c == 127)
                    {
                        _noRepeatAlarm($"Receive invalidate data which is 127");
                        return;
                    }
                }

                _noRepeatAlarm($"Receive invalidate data:{invalidata} ");
            }
        }


        /// <summary>
        /// A start request is refused while the module's TurboPumpInterlock is false; a stop
        /// request is always queued. Either one is sent only on a later timer cycle, after any
        /// pending command is answered or times out.
        /// </summary>
        public override void SetPumpOnOff(bool on)
        {
            var Pm = DEVICE.GetDevice<JetPMBase>(Module);
            if (on == true && Pm.TurboPumpInterlock == false)
            {
                LOG.Write(eEvent.ERR_PM, Module, $"Cannot Run Turbo Pump for Turbo Pump Interlock is off.");
                return; 
            }
            
            _queCommands.Enqueue(on ? Operation.StartPumpRotation : Operation.StopPump);
        }

        /// <summary>
        /// Looks in the no-parameter table, then the query table. Any other operation raises an
        /// alarm and returns false without writing, so _responseWatch is not restarted.
        /// </summary>
        private bool _sendCommand(Operation op)
        {
            if (_noneParaCommandOp.ContainsKey(op))
            {

                string cmd = string.Format(_noneParaCommandOp[op], _address);
                return _sendCmd(cmd);
            }
            else if (_readDataCommandOp.ContainsKey(op))
            {
                string cmd = string.Format(_readDataCommandOp[op], _address);
                return _sendCmd(cmd);
            }
            else
            {
                _noRepeatAlarm($"Adixen Turbo Pump: The {op} command need parameters");
                return false;
            }
        }

        /// <summary>
        /// Only operations in the set-data table are accepted; data fills the second, width-padded
        /// placeholder.
        /// </summary>
        private bool _sendCommand(Operation op, int data)
        {
            if (_setDataCommandOp.ContainsKey(op))
            {
                string cmd = string.Format(_setDataCommandOp[op], _address, data);
                return _sendCmd(cmd);
            }
            else
            {
                _noRepeatAlarm($"Adixen Turbo Pump: The command {op} does not need one parameter");
                return false;
            }
        }

        /// <summary>
        /// The watch restarts before the write, so the timeout counts from the send attempt even
        /// when the write fails.
        /// </summary>
        private bool _sendCmd(string cmd)
        {
            _responseWatch.Restart();
            return _serial.Write(cmd);
        }

        /// <summary>
        /// Suppresses only consecutive repeats: the sequence A, A, B, A logs A, B, A.
        /// </summary>
        private void _noRepeatAlarm(string alarm)
        {
            if (_lastAlarmString != alarm)
            {
                _lastAlarmString = alarm;
                LOG.Write(eEvent.ERR_PM, Module, alarm);
            }
        }

        public override bool ReConnect()
        {
            return _serial.ReConnect();
        }

        private void ClearDeviceValue()
        {
            if (IsConnected == false)
                IsRunning = false;
        }
    }
}
