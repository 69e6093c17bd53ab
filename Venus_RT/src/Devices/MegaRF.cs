/*
 * Drives an RF generator over a serial link with fixed 16-byte binary frames. MegaRFMessage turns
 * a command, a read/write flag and four data bytes into a frame ending in a CRC-32. MegaRF queues
 * setpoint frames and, from Monitor, writes at most one frame per 300 ms tick, polling forward and
 * reflected power when the queue is empty. Replies arrive through SerialPortDataReceived, which
 * updates ForwardPower, ReflectPower and Status. Monitor then uses Status to time RF-on periods
 * for the maintenance statistics and to log a failed turn-on. Initialize must open the port and
 * fill the poll list before Monitor runs.
 */
using Torrozo.Core.Common;
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.RT.Tolerance;
using Torrozo.Core.Util;
using MECF.Framework.Common.Communications;
using MECF.Framework.Common.DataCenter;
using MECF.Framework.Common.Device.Bases;
using MECF.Framework.Common.Equipment;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Venus_RT.Devices
{
    /// <summary>
    /// MEGARF 头两位0x5A 0xA6bytes  最后4位为crc校验
    /// 写 第三位为 0x00 读第三位为0x80
    /// 第四位 写 0xFF 读0x7F
    /// 5 6 分别为地址
    /// 7 8  数据长度 
    /// 9 10 11 12 data
    /// </summary>
    public class MegaRFMessage
    {
        /// <summary>
        /// Each member maps to a two-byte register address in _Command2Address; Address2Cmd uses
        /// the same table in reverse to identify replies.
        /// </summary>
        public enum MegaRFCommand
        {
            OnOff,
            SetPower,
            SetPulseMode,
            SetPulseFrequency,
            SetPulseDutyCycle,
            ReadVdc,
            ReadForwardPower,
            ReadReflectPower,
            Reset,
        }

        /// <summary>
        /// Chooses the header in toByte: write frames use WriteHeader, read frames use ReadHeader.
        /// </summary>
        public bool IsWrite { get; private set; }
        public MegaRFCommand Command { get; private set; }
        /// <summary>
        /// Always four bytes from every caller in this class, in big-endian order; toByte appends
        /// it unchanged.
        /// </summary>
        public byte[] Data { get; private set; }

        private readonly byte[] WriteHeader = new byte[] { 0x5A, 0xA6, 0x00, 0xff };
        private readonly byte[] ReadHeader = new byte[] { 0x5A, 0xA6, 0x80, 0x7F };
        private readonly Dictionary<MegaRFCommand, byte[]> _Command2Address = new Dictionary<MegaRFCommand, byte[]>()
        {
            { MegaRFCommand.OnOff,new byte[]{0x02,0x08}},
            { MegaRFCommand.SetPower,new byte[]{0x02,0x1c}},
            { MegaRFCommand.SetPulseMode,new byte[]{0x02,0x20}},
            { MegaRFCommand.SetPulseFrequency,new byte[]{0x02,0x24}},
            { MegaRFCommand.SetPulseDutyCycle,new byte[]{0x02,0x28}},
            { MegaRFCommand.ReadVdc,new byte[]{0x05,0x68}},
            { MegaRFCommand.ReadForwardPower,new byte[]{0x05,0x08}},
            { MegaRFCommand.ReadReflectPower,new byte[]{0x05,0x10}},
            { MegaRFCommand.Reset,new byte[]{0x02,0x3c}},
        };

        public MegaRFMessage()
        {
        }

        public MegaRFMessage(bool  isWrite, MegaRFCommand cmd, byte[] data)
        {
            IsWrite = isWrite;
            Command = cmd;
            Data = data;
        }

        /// <summary>
        /// Scans the table linearly and returns the first command whose two address bytes match, or
        /// null for an unknown address. It reads address[0] and address[1], so the array must hold
        /// at least two bytes.
        /// </summary>
        public MegaRFCommand? Address2Cmd(byte[] address)
        {
            foreach (var item in _Command2Address)
            {
                if(item.Value[0]==address[0] && item.Value[1] == address[1])
                {
                    return item.Key;
                }
            }
            return null;
        }

        /// <summary>
        /// Builds header (4) + address (2) + length (2) + data (4) + CRC (4), giving 16 bytes when
        /// Data has four bytes. The length field is the constant 0x0004.
        /// </summary>
        public byte[] toByte()
        {

            List<byte> comm = new List<byte>();

            if (IsWrite)
            {
                comm.AddRange(WriteHeader.ToArray());
            }
            else
            {
                comm.AddRange(ReadHeader.ToArray());
            }

            // Throws KeyNotFoundException if Command is missing from the table, so each enum
            // member needs an entry.
            comm.AddRange(_Command2Address[Command]);

            //数据域长度
            comm.AddRange(new byte[] { 0x00, 0x04 });

            //发送内容
            if (Data.Length<4)
            {
                comm.AddRange(Data);
            }
            else
            {
                comm.AddRange(Data);
            }

            // The CRC covers all 12 bytes before it, header included, and is appended big-endian.
            comm.AddRange(Crc32(comm.ToArray()));
            return comm.ToArray();

        }

        /// <summary>
        /// Standard reflected CRC-32 (polynomial 0xEDB88320, initial value 0xFFFFFFFF, final
        /// inversion). It returns null for a null or empty buffer, a negative start, or a range
        /// past the end. len 0 means "to the end of the buffer".
        /// </summary>
        private byte[] Crc32(byte[] buffer, int start = 0, int len = 0)
        {
            if (buffer == null || buffer.Length == 0)
                return null;

            if (start < 0)
                return null;

            if (len == 0)
                len = buffer.Length - start;

            int end_pos = start + len;
            if (end_pos > buffer.Length)
                return null;

            // Bit-by-bit version: each byte is XORed into the low bits and shifted out eight
            // times, with no lookup table.
            uint r = 0xffffffff;
            for (int i = start; i < end_pos; i++)
            {
                r = r ^ ((uint)buffer[i]);
                for (int j = 0; j < 8; j++)
                {
                    if ((r & 1) > 0)
                    {
                        r = (r >> 1) ^ 0xEDB88320;
                    }
                    else
                    {
                        r = (r >> 1);
                    }
                }
            }
            // BitConverter gives little-endian bytes on a little-endian host; reversing them puts
            // the most significant CRC byte first.
            byte[] rst = BitConverter.GetBytes(~r);
            Array.Reverse(rst);
            return rst;
        }
    }

    /// <summary>
    /// Device wrapper built on RfPowerBase. Setpoint commands go through SetPointCommands and are
    /// paced by Monitor. Reset, the pulse setters and the Read methods write straight to the port
    /// without waiting for a tick.
    /// </summary>
    public class MegaRF : RfPowerBase
    {
        private readonly AsyncSerialPort _serial;
        private readonly double _scPowerAlarmTime;
        private readonly double _scPowerAlarmRange;
        private readonly double _scPowerWarningTime;
        private readonly double _scPowerWarningRange;
        private readonly double _scReflectPowerAlarmTime;
        private readonly double _scReflectPowerAlarmRange;

        private List<byte> buffer = new List<byte>(4096);
        private readonly byte[] _onbytes = new byte[] { 0x00, 0x00, 0x00, 0x01 };
        private readonly byte[] _offbytes = new byte[] { 0x00, 0x00, 0x00, 0x00 };
        /// <summary>
        /// Payload sent with every read request.
        /// </summary>
        private readonly byte[] _readdata = new byte[] { 0x00, 0x00, 0x00, 0x04 };
        private readonly DeviceTimer _timerQueryStatus = new DeviceTimer();
        private readonly DeviceTimer _timerTotal = new DeviceTimer();
        private readonly DeviceTimer _timerFromLast = new DeviceTimer();
        private readonly DeviceTimer _timerRFTurnOn = new DeviceTimer();
        /// <summary>
        /// Fed with IsPowerOn in Monitor; its outputs start, update and stop the RF-on time
        /// statistics.
        /// </summary>
        private readonly RD_TRIG _rfOnTrigger = new RD_TRIG();
        private readonly R_TRIG _ErrTrigger = new R_TRIG();
        private readonly R_TRIG _trigPMNeeded = new R_TRIG();
        /// <summary>
        /// Fed with _bRFPowerOn, the requested on/off state, to watch whether the generator
        /// actually turns on after being commanded.
        /// </summary>
        private readonly RD_TRIG _trigOnOff = new RD_TRIG();
        private ToleranceChecker _alarmChecker = new ToleranceChecker();
        private ToleranceChecker _warningChecker = new ToleranceChecker();
        private ToleranceChecker _checkerReflectPower;
        private double _total;
        private double _fromLast;
        private StatsDataItemRFAndPump _statRFOnTime = new StatsDataItemRFAndPump();

        private float _forwardPower = 0f;
        private bool _bRFPowerOn=false;

        /// <summary>
        /// Thread-safe queue filled by SetPower and SetPowerOnOff and drained one frame per tick in
        /// Monitor, so setpoints keep their call order.
        /// </summary>
        BlockingCollection<byte[]> SetPointCommands = new BlockingCollection<byte[]>();
        Stopwatch stopwatch = new Stopwatch();
        /// <summary>
        /// Minimum milliseconds between frames written by Monitor.
        /// </summary>
        int commandIntervalTime = 300;
        //需要定时发询问状态命令
        List<byte[]> FeedBackCommands = new List<byte[]>();
        /// <summary>
        /// Round-robin position in FeedBackCommands; with two poll frames it alternates 0, 1, 0, 1.
        /// </summary>
        private int index;

        public override float ForwardPower
        {
            get => _forwardPower;
            // Incoming readings go through CalibrationData with false. SetPower passes true when
            // calibration is enabled.
            set => _forwardPower = CalibrationData(value, false);
        }
        
        public string LastPMTime => _statRFOnTime == null ? "" : _statRFOnTime.LastPMTime.ToString();

        public override bool IsPowerOn => Status == GeneratorStatus.ON;

        public float DaysFromLastPM
        {
            get => _statRFOnTime == null ? 0f : _statRFOnTime.fromLastPM;
            set
            {
                if (_statRFOnTime != null)
                    _statRFOnTime.fromLastPM = value;
            }
        }

        public float TotalDays
        {
            get => _statRFOnTime == null ? 0f : _statRFOnTime.Total;
            set
            {
                if (_statRFOnTime != null)
                    _statRFOnTime.Total = value;
            }
        }

        public double PMIntervalDays => _statRFOnTime == null ? 0f : _statRFOnTime.PMInterval;

        /// <summary>
        /// True once the days-since-PM counter exceeds the configured interval; Monitor logs only
        /// when the interval is positive.
        /// </summary>
        public bool IsPMNeeded => DaysFromLastPM > PMIntervalDays;

        public bool EnableAlarm => _statRFOnTime == null || _statRFOnTime.AlarmEnable;

        private readonly double _scPowerRange;
        /// <summary>
        /// Subscribed as a lambda in Initialize, so each read builds a fresh snapshot from the
        /// current values.
        /// </summary>
        public AITRfData DeviceData => new AITRfData
        {
            Module = Module,
            DeviceName = Name,
            ScalePower = ScalePower,
            ForwardPower = ForwardPower,
            ReflectPower = ReflectPower,
            IsRfOn = Status == GeneratorStatus.ON,
            PowerSetPoint = PowerSetPoint
        };

        public GeneratorStatus Status { get; set; }
        public override float ScalePower => (float)_scPowerRange;

        /// <summary>
        /// Reads the port name from the Rf or BiasRf key according to the device, then loads alarm,
        /// warning, range and calibration settings under "{Module}.{Name}".
        /// </summary>
        public MegaRF(ModuleName mod, Venus_Core.VenusDevice device)
            : base(mod.ToString(), device.ToString())
        {
            Status = GeneratorStatus.Unknown;
            string port = SC.GetStringValue(device == Venus_Core.VenusDevice.Rf ? $"{mod}.Rf.Port" : $"{mod}.BiasRf.Port");
            // 115200 baud, 8 data bits, no parity, one stop bit.
            _serial = new AsyncSerialPort(port, 115200, 8, System.IO.Ports.Parity.None, System.IO.Ports.StopBits.One, "/r", false);

            ResetRFStats();
            _scPowerAlarmTime = SC.GetValue<double>($"{Module}.{Name}.PowerAlarmTime");
            _scPowerAlarmRange = SC.GetValue<double>($"{Module}.{Name}.PowerAlarmRange");
            _scPowerWarningTime = SC.GetValue<double>($"{Module}.{Name}.PowerWarningTime");
            _scPowerWarningRange = SC.GetValue<double>($"{Module}.{Name}.PowerWarningRange");
            _scReflectPowerAlarmTime = SC.GetValue<double>($"{Module}.{Name}.ReflectPowerAlarmTime");
            _scReflectPowerAlarmRange = SC.GetValue<double>($"{Module}.{Name}.ReflectPowerAlarmRange");
            _scPowerRange = SC.GetValue<double>($"{Module}.{Name}.PowerRange");
            _scEnableCalibration = SC.GetConfigItem($"{Module}.{Name}.EnableCalibration");
            _scCalibrationTable = SC.GetConfigItem($"{Module}.{Name}.CalibrationTable");
            _scRFPhysicalMaxPower = SC.GetConfigItem($"{Module}.{Name}.RFPhysicalMaxPower");
            _scCurrentRFMaxPower = SC.GetConfigItem($"{Module}.{Name}.CurrentRFMaxPower");
        }

        public override bool Initialize()
        {
            base.Initialize();

            // Registered before the port is opened, so device data stays readable even when
            // Initialize returns false.
            DATA.Subscribe($"{Module}.{Name}.DeviceData", () => DeviceData);

            if (_serial.Open() == true)
            {
                _serial.OnBinaryDataChanged += SerialPortDataReceived;
                _serial.OnErrorHappened += SerialPortErrorOccurred;

                // Written straight to the port as soon as it opens, so pulse mode is off before
                // any queued command.
                SetPulseMode(false);

                // Fixed poll frames are built once here and reused every tick; Monitor indexes
                // this list, so it depends on this step having run.
                FeedBackCommands.Add(new MegaRFMessage(false, MegaRFMessage.MegaRFCommand.ReadForwardPower, _readdata).toByte());
                FeedBackCommands.Add(new MegaRFMessage(false, MegaRFMessage.MegaRFCommand.ReadReflectPower, _readdata).toByte());

                stopwatch.Start();

            }
            else
            {
                LOG.Write(eEvent.ERROR_MODULE, Module, $"射频发生器串口无法打开");
                return false;
            }

            return true;
        }

        public override void Monitor()
        {
            // One frame per interval: a queued setpoint always wins over polling. Forward and
            // reflected power are therefore not refreshed while setpoints are waiting.
            if (stopwatch.ElapsedMilliseconds > commandIntervalTime)
            {
                if (SetPointCommands.Count > 0)
                {
                    if (SetPointCommands.TryTake(out byte[] data))
                        _serial.Write(data);
                }
                else
                {
                    byte[] feedBack = FeedBackCommands[index];
                    _serial.Write(feedBack);
                    index = (index + 1) % FeedBackCommands.Count;
                }

                stopwatch.Restart();
            }

            // When power comes on, the saved totals are captured and the timers and tolerance
            // checkers restarted. While it stays on, the counters are rewritten each tick.
            _rfOnTrigger.CLK = IsPowerOn;
            if (_rfOnTrigger.R)
            {
                _total = TotalDays;
                _fromLast = DaysFromLastPM;
                _timerTotal.Start();
                _timerFromLast.Start();
                _timerTotal.Restart();
                _timerFromLast.Restart();
                _alarmChecker.Reset(_scPowerAlarmTime);
                _warningChecker.Reset(_scPowerWarningTime);
            }
            if (_rfOnTrigger.M)
            {
                // Elapsed milliseconds / 1000 / 60 / 60 gives hours; for example, 7,200,000 ms
                // becomes 2.0.
                TotalDays = Convert.ToSingle(_timerTotal.GetElapseTime() / 1000d / 60 / 60);
                DaysFromLastPM = Convert.ToSingle(_timerFromLast.GetElapseTime() / 1000d / 60 / 60);
            }

            // A PM interval of zero or less turns the overdue-PM log off.
            if (PMIntervalDays > 0)
            {
                _trigPMNeeded.CLK = IsPMNeeded;
                if (_trigPMNeeded.Q && EnableAlarm)
                    LOG.Write(eEvent.ERROR_MODULE, Module ?? "", "rf on time value larger than setting interval days");
            }

            // When power goes off, the timers stop and the accumulated values are added to the
            // statistics item. The key matches the one ResetRFStats reads.
            if (_rfOnTrigger.T)
            {
                _timerTotal.Stop();
                _timerFromLast.Stop();
                Singleton<StatsDataManager>.Instance.Increase(Module + "." + Name + "OnTime", Module + Name + "RfOnTime", DaysFromLastPM, TotalDays);
            }

            #region 射频未开始输出情况下却报已开启的问题 解决

            // Covers a generator that was commanded on but never reports forward power.
            _trigOnOff.CLK = _bRFPowerOn;
            if (_trigOnOff.R)
            {
                // RFTurnOnTimeout is configured in seconds and converted to milliseconds for the
                // timer.
                _timerRFTurnOn.Start(SC.GetValue<int>($"{Module}.{Name}.RFTurnOnTimeout") * 1000);
            }
            if (_trigOnOff.M)
            {
                // Logs once and stops the timer, so a failed turn-on is not reported again on
                // every tick.
                if (_timerRFTurnOn.IsTimeout() && !IsPowerOn)
                {
                    LOG.Write(eEvent.ERROR_MODULE, Module ?? "", Name + " Turn On Failed");
                    _timerRFTurnOn.Stop();
                }
            }
            if (_trigOnOff.T)
            {
                _timerRFTurnOn.Stop();
            }

            #endregion

            base.Monitor();
        }

        private void SerialPortDataReceived(byte[] rawbytes)
        {
            try
            {
                // Frames are accepted only with the 0x5A 0xA6 lead bytes and at least 16 bytes.
                // Address bytes sit at offsets 4 and 5, and the four data bytes at offsets 8 to
                // 11.
                if (rawbytes[0] == 0x5A && rawbytes[1]== 0xA6 && rawbytes.Length >= 16)
                {
                    var cmd = new MegaRFMessage().Address2Cmd(new byte[] { rawbytes[4], rawbytes[5] });

                    // Replies for unknown addresses are dropped; replies for known addresses other
                    // than the two power readings are recognised but ignored below.
                    if (!cmd.HasValue)
                        return;

                    byte[] result = new byte[4];

                    // The data arrives big-endian. Reversing it lets BitConverter read it on a
                    // little-endian host; for example, 00 00 05 DC becomes 1500.
                    Array.Copy(rawbytes, 8, result, 0, result.Length);
                    Array.Reverse(result);

                    int data= BitConverter.ToInt32(result, 0);

                    if(cmd== MegaRFMessage.MegaRFCommand.ReadForwardPower)
                    {
                        // The device reports tenths: 1500 becomes 150.0.
                        ForwardPower = (float)(data * 0.1);
                        // Status comes only from this reading: above 5 is ON, so 5.1 is ON and 0.5
                        // is OFF. IsPowerOn, and through it the Monitor timers, follow this value.
                        if (ForwardPower > 5)
                        {
                            Status = GeneratorStatus.ON;
                        }
                        else
                        {
                            Status = GeneratorStatus.OFF;
                        }
                    }
                    else if(cmd== MegaRFMessage.MegaRFCommand.ReadReflectPower)
                    {
                        ReflectPower = (float)(data * 0.1);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception while parsing is logged with its stack trace and the frame is
                // discarded.
                LOG.Write(eEvent.ERROR_MODULE, Module, $"RF occured error : {ex.StackTrace}");
            }
        }

        private void SerialPortErrorOccurred(string obj)
        {
            LOG.Write(eEvent.ERROR_MODULE, Module, $"射频串口出错, [{obj}]");
        }

        public override void SetPower(float val)
        {
            // The setpoint is truncated to a whole number (through ushort) after optional
            // calibration, so fractions are lost.
            val = _scEnableCalibration.BoolValue ? (ushort)CalibrationData(val, true) : (ushort)val;

            // Sent in tenths, big-endian: 150 becomes 1500 = 0x000005DC, which is transmitted as
            // 00 00 05 DC.
            byte[] powers = BitConverter.GetBytes((int)val*10);
            Array.Reverse(powers);
            SetPointCommands.Add(new MegaRFMessage(true, MegaRFMessage.MegaRFCommand.SetPower, powers).toByte());
        }

        public override void Reset()
        {
            // Bypasses the setpoint queue and the 300 ms pacing.
            _serial.Write(new MegaRFMessage(true, MegaRFMessage.MegaRFCommand.Reset, _onbytes).toByte());
        }

        public override bool SetPowerOnOff(bool on, out string str)
        {
            str = "";

            // Records the requested state for the turn-on watch in Monitor. The command itself is
            // only queued here and is sent on a later tick.
            _bRFPowerOn = on;

            byte[] onOff = on ? _onbytes : _offbytes;

            if (on)
            {
                _bRFPowerOn = true;
            }
            else
            {
                _bRFPowerOn = false;
            }


            // Always returns true with an empty message; success is judged later from the forward
            // power reading.
            SetPointCommands.Add(new MegaRFMessage(true, MegaRFMessage.MegaRFCommand.OnOff, onOff).toByte());
            return true;
        }


        public override void SetPulseRateFreq(int nFreq)
        {
            // The frequency is sent as a big-endian 32-bit integer, unscaled.
            byte[] freq = BitConverter.GetBytes(nFreq);
            Array.Reverse(freq);
            _serial.Write(new MegaRFMessage(true, MegaRFMessage.MegaRFCommand.SetPulseFrequency, freq).toByte());
        }

        public override void SetPulseDutyCycle(int percentage)
        {
            // Same encoding as the frequency; the percentage is sent unscaled.
            byte[] dutyCycle = BitConverter.GetBytes(percentage);
            Array.Reverse(dutyCycle);
            _serial.Write(new MegaRFMessage(true, MegaRFMessage.MegaRFCommand.SetPulseDutyCycle, dutyCycle).toByte());
        }

        public override void SetPulseMode(bool on)
        {
            // On and off reuse the same four-byte patterns as the power switch.
            byte[] mode = on ? _onbytes : _offbytes;
            _serial.Write(new MegaRFMessage(true, MegaRFMessage.MegaRFCommand.SetPulseMode, mode).toByte());
        }

        /// <summary>
        /// Single on-demand read outside the polling rotation; the reply is handled by
        /// SerialPortDataReceived like the polled ones.
        /// </summary>
        public void ReadForwardPower()
        {
            _serial.Write(new MegaRFMessage(false, MegaRFMessage.MegaRFCommand.ReadForwardPower, _readdata).toByte());
        }

        public void ReadReflectPower()
        {
            _serial.Write(new MegaRFMessage(false, MegaRFMessage.MegaRFCommand.ReadReflectPower, _readdata).toByte());
        }

        public void ReadPowerOnOff()
        {
            // The reply has the OnOff address, which SerialPortDataReceived recognises but does
            // not store.
            _serial.Write(new MegaRFMessage(false, MegaRFMessage.MegaRFCommand.OnOff, _readdata).toByte());
        }

        public override void ResetRFStats()
        {
            // Fetches the shared statistics item for "{Module}.{Name}OnTime". Monitor increments
            // that same key when power goes off, and the LastPMTime, TotalDays and PM properties
            // read from it.
            _statRFOnTime = Singleton<StatsDataManager>.Instance.GetItemRFAndPump($"{Module}.{Name}OnTime");
        }

    }
}
