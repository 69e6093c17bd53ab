/*
 * Drives an RF generator over a serial link by sending fixed-layout binary frames and decoding its
 * replies into power readings and an on/off status. Initialize opens the port, hooks the receive
 * and error events, then sends reset, obtain-control and pulse-off frames. Each Monitor cycle
 * polls the two readback values, tracks RF-on time into the shared stats item and checks the
 * turn-on timeout. Replies arrive asynchronously in SerialPortDataReceived, which reassembles
 * frames in a shared byte buffer and hands each to parsecmd. Outgoing variable frames are built as
 * header, 4-byte value, CRC16 bytes, then a 0x55 terminator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MECF.Framework.Common.Communications;
using MECF.Framework.Common.DataCenter;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.Device;
using Venus_Core;
using Torrozo.Core.Util;
using MECF.Framework.Common.Equipment;
using Torrozo.Core.RT.SCCore;
using System.IO.Ports;

namespace Venus_RT.Devices
{
    public class TruPlasmaRF : MECF.Framework.Common.Device.Bases.RfPowerBase
    {
        /// <summary>
        /// Serial port used by every command writer; its binary and error events are attached only
        /// after a successful Open in Initialize.
        /// </summary>
        private AsyncSerialPort _serial;
        private double _total = 0;
        private double _fromLast = 0;
        /// <summary>
        /// Last on/off state commanded through SetPowerOnOff, not the reported one; Monitor clocks
        /// it to time out a turn-on that the generator never confirms.
        /// </summary>
        private bool _bRFPowerOn = false;
        public string LastPMTime
        {
            // Falls back to an empty string when no stats item was loaded.
            get { return _statRFOnTime?.LastPMTime.ToString() ?? ""; }
        }

        /// <summary>
        /// Reads 0 without a stats item, and the setter is silently ignored then; Monitor writes
        /// elapsed hours here while RF is on.
        /// </summary>
        public float DaysFromLastPM
        {
            get { return _statRFOnTime?.fromLastPM ?? 0; }
            set
            {
                if (_statRFOnTime != null)
                    _statRFOnTime.fromLastPM = value;
            }
        }

        public float TotalDays
        {
            get { return _statRFOnTime?.Total ?? 0; }
            set
            {
                if (_statRFOnTime != null)
                    _statRFOnTime.Total = value;
            }
        }

        public double PMIntervalDays
        {
            get { return _statRFOnTime?.PMInterval ?? 0; }
        }

        public bool IsPMNeeded
        {
            // Strictly greater, so with an interval of 30 a value of exactly 30 is not yet due.
            get { return DaysFromLastPM > PMIntervalDays; }
        }

        public bool EnableAlarm
        {
            // Defaults to true when no stats item exists, so PM alarms stay on.
            get { return _statRFOnTime?.AlarmEnable ?? true; }
        }
       
        
        private readonly double _scPowerAlarmTime;
        private readonly double _scPowerAlarmRange;
        private readonly double _scPowerWarningTime;
        private readonly double _scPowerWarningRange;
        private readonly double _scReflectPowerAlarmTime;
        private readonly double _scReflectPowerAlarmRange;
        private readonly double _scPowerRange;
        private float _forwardPower;
        /// <summary>
        /// Reported scale comes straight from the PowerRange config value read in the constructor.
        /// </summary>
        public override float ScalePower
        {
            get
            {
                return (float)_scPowerRange;
            }
        }


        /// <summary>
        /// Reads all configuration once at construction; later config changes are only seen where
        /// Monitor reads SC directly.
        /// </summary>
        public TruPlasmaRF(ModuleName mod, VenusDevice device) : 
            base(mod.ToString(), device.ToString())
        {

            Status = GeneratorStatus.Unknown;
            // The Rf device reads the Rf port key; any other device value reads the BiasRf key.
            string port = SC.GetStringValue(device == VenusDevice.Rf 
                ? $"{mod}.Rf.Port"
                : $"{mod}.BiasRf.Port");
            // Opens nothing yet; Initialize performs the Open, at 9600 baud, 8 data bits, no
            // parity, one stop bit.
            _serial = new AsyncSerialPort(port, 9600, 8, Parity.None, StopBits.One, "/r");
            // Loads the stats item keyed Module.NameOnTime, the same key Monitor later increments.
            ResetRFStats();
            _scPowerAlarmTime = SC.GetValue<double>(Module + "." + Name + ".PowerAlarmTime");
            _scPowerAlarmRange = SC.GetValue<double>(Module + "." + Name + ".PowerAlarmRange");
            _scPowerWarningTime = SC.GetValue<double>(Module + "." + Name + ".PowerWarningTime");
            _scPowerWarningRange = SC.GetValue<double>(Module + "." + Name + ".PowerWarningRange");
            _scReflectPowerAlarmTime = SC.GetValue<double>(Module + "." + Name + ".ReflectPowerAlarmTime");
            _scReflectPowerAlarmRange = SC.GetValue<double>(Module + "." + Name + ".ReflectPowerAlarmRange");

            _scPowerRange = SC.GetValue<double>(Module + "." + Name + ".PowerRange");
            _scEnableCalibration = SC.GetConfigItem(Module + "." + Name + ".EnableCalibration");
            _scCalibrationTable = SC.GetConfigItem(Module + "." + Name + ".CalibrationTable");
            _scRFPhysicalMaxPower = SC.GetConfigItem(Module + "." + Name + ".RFPhysicalMaxPower");
            _scCurrentRFMaxPower = SC.GetConfigItem(Module + "." + Name + ".CurrentRFMaxPower");
        }
        /// <summary>
        /// Holds bytes across receive callbacks so frames split between reads can be reassembled.
        /// </summary>
        private List<byte> buffer = new List<byte>(4096);
        private readonly DeviceTimer _timerQueryStatus = new DeviceTimer();
        private readonly DeviceTimer _timerTotal = new DeviceTimer();
        private readonly DeviceTimer _timerFromLast = new DeviceTimer();
        private readonly DeviceTimer _timerRFTurnOn = new DeviceTimer();
        private readonly RD_TRIG _rfOnTrigger = new RD_TRIG();
        private readonly R_TRIG _ErrTrigger = new R_TRIG();
        private readonly R_TRIG _trigPMNeeded = new R_TRIG();
        private readonly RD_TRIG _trigOnOff = new RD_TRIG();
        private StatsDataItemRFAndPump _statRFOnTime = new StatsDataItemRFAndPump();
        /// <summary>
        /// Returns false and logs if the port cannot be opened, leaving no event handlers attached.
        /// </summary>
        public override bool Initialize()
        {
            base.Initialize();
            DATA.Subscribe($"{Module}.{Name}.DeviceData", () => DeviceData);
            if (_serial.Open())
            {
                // 串口监听
                _serial.OnBinaryDataChanged += SerialPortDataReceived;
                _serial.OnErrorHappened += SerialPortErrorOccurred;
                // Order matters: reset first, then obtain control so later setting frames are
                // accepted, then force pulse mode off.
                ResetCommand();
                getcontrol();
                SetPulseMode(false);
            }
            else
            {
                LOG.Write(eEvent.ERR_RF_GENERATOR, this.Module, "Tru 射频发生器串口无法打开");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Built fresh on each read, so subscribers always get the current power values and on
        /// state.
        /// </summary>
        public AITRfData DeviceData => new AITRfData()
        {
            Module = Module,
            DeviceName = Name,
            ScalePower = ScalePower,
            ForwardPower = this.ForwardPower,
            ReflectPower = this.ReflectPower,
            IsRfOn = this.IsPowerOn,
            PowerSetPoint = this.PowerSetPoint,
        };


        /// <summary>
        /// Frames start with 0x06 then 0xAA and end with 0x55, either 13 or 18 bytes long; leading
        /// bytes other than 0x06 are dropped one at a time.
        /// </summary>
        private void SerialPortDataReceived(byte[] rawMessage)
        {
            try
            {
                buffer.AddRange(rawMessage);
                // Nothing is parsed until 18 bytes are buffered, even for a 13-byte frame; with 20
                // bytes holding one 13-byte frame, 7 remain and wait for more data.
                while (buffer.Count >= 18)
                {
                    if (buffer[0] == 0x06)
                    {
                        byte[] retMsg = new byte[13];
                        byte[] retMsg_add = new byte[18];
                        buffer.CopyTo(0, retMsg, 0, 13);
                        buffer.CopyTo(0, retMsg_add, 0, 18);
                        // The 13-byte layout is tried first; only if index 12 is not 0x55 is the
                        // 18-byte layout checked at index 17.
                        if (retMsg[12] == 0x55 && retMsg[1] == 0xAA)
                        {
                            parsecmd(retMsg);
                            buffer.RemoveRange(0, 13);
                        }
                        else if (retMsg_add[17] == 0x55 && retMsg[1] == 0xAA)
                        {
                            // Long frames carry the 4-byte readback value that parsecmd decodes.
                            parsecmd(retMsg_add);
                            buffer.RemoveRange(0, 18);
                        }
                        else
                        {
                            // A 0x06 start without a valid terminator discards the whole buffer,
                            // including any later good frames, and logs a communication error.
                            buffer.Clear();
                            LOG.Write(eEvent.ERR_RF_GENERATOR, Module, "rf通讯错误");
                        }
                    }
                    else
                    {
                        buffer.RemoveAt(0);
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception also empties the buffer so the next callback starts from fresh
                // data.
                buffer.Clear();
                LOG.WriteExeption(e);
            }
        }

        public GeneratorStatus Status { get; set; }

        public override float ForwardPower
        {
            get { return _forwardPower; }
            set
            {
                // Forward power is passed through CalibrationData with false before storing, while
                // ReflectPower is stored unchanged.
                _forwardPower = CalibrationData(value, false);
            }
        }

        private bool GetBitValue(byte value, int bit)
        {
            // Builds the single-bit mask, e.g. bit 4 gives 16 (0x10), and tests it against the
            // byte.
            int temp = (int)Math.Pow(2, bit);
            if ((value & temp) > 0)
                return true;
            else
                return false;
        }

        public override bool ReConnect()
        {
            return _serial.ReConnect();
        }

        /// <summary>
        /// Derived only from Status; the setter has no effect, so assignments in parsecmd change
        /// nothing.
        /// </summary>
        public override bool IsPowerOn
        {
            get { return Status == GeneratorStatus.ON; }
            set
            {
                
            }
        }

        /// <summary>
        /// Updates Status from every frame, then decodes readbacks by message[5] and error codes by
        /// message[9]; exceptions such as a short array are logged, not thrown.
        /// </summary>
        public void parsecmd(byte[] message)
        {
            try
            {
                this.IsPowerOn = GetBitValue(message[4], 4);
                // Bit 4 of byte 4 set means ON, clear means OFF, e.g. 0x10 gives ON and 0x00 gives
                // OFF.
                if (GetBitValue(message[4], 4))
                    this.Status = GeneratorStatus.ON;
                else
                    this.Status = GeneratorStatus.OFF;

                var res = message[5];
                switch (res)
                {
                    case 0x01:
                        {
                            // Readbacks are taken only from 18-byte frames; byte 6 selects whether
                            // the value becomes reflected or forward power.
                            if (message.Length == 18 && message[6] == 0x14)
                            {
                                byte[] bytes = new byte[] { message[11], message[12], message[13], message[14] };

                                // Bytes 11 to 14 are read by BitConverter in machine order,
                                // little-endian on x86/x64, so E8 03 00 00 gives 1000.
                                int num = (int)BitConverter.ToInt32(bytes, 0);
                                this.ReflectPower = (float)num;
                            }
                            else if (message.Length == 18 && message[6] == 0x12)
                            {
                                byte[] bytes = new byte[] { message[11], message[12], message[13], message[14] };
                                int num = (int)BitConverter.ToInt32(bytes, 0);
                                this.ForwardPower = num;
                            }  
                        }
                        break;

                    // 0xFE in byte 5 is only logged; a 0x02 reply is accepted without action.
                    case 0xFE:
                        {
                            LOG.Write(eEvent.ERR_RF_GENERATOR, this.Module, "Telegram structure is not correct");
                        }
                        break;
                    case 0x02:
                        break;
                }

                // Checked independently of byte 5; code 38 forces OFF even when bit 4 said ON.
                res = message[9];
                switch (res)
                {
                    case 36:
                        {
                            LOG.Write(eEvent.ERR_RF_GENERATOR, this.Module, "Telegram structure is not correct");
                        }
                        break;
                    case 38:
                        {
                            this.Status = GeneratorStatus.OFF;    
                            this.IsPowerOn = false;
                        }
                        break;
                }
            }
            catch (Exception e)
            {
                LOG.WriteExeption(e);
            }
        }

        private void SerialPortErrorOccurred(string obj)
        {
            LOG.Write(eEvent.ERR_RF_GENERATOR, Module, $"Tru 射频串口出错, [{obj}]");
        }

        public override void SetPower(float val)
        {
            // Fixed 10-byte header followed by the 4-byte setpoint, CRC16 bytes and the 0x55
            // terminator.
            List<byte> bytes = new List<byte>() { 0xAA, 0x02, 0x0B, 0x00, 0x02, 0x06, 0x00, 0x01, 0x00, 0x04 };
            // The ushort cast drops fractions and wraps above 65535, e.g. 250.7 becomes 250; with
            // calibration enabled the calibrated value is cast instead.
            val = _scEnableCalibration.BoolValue == false ? (ushort)val : (ushort)CalibrationData(val, true);
            // Sent as a 4-byte int in machine order, so 250 is FA 00 00 00 on little-endian
            // hardware.
            byte[] sendvalue = BitConverter.GetBytes((int)val);
            bytes.AddRange(sendvalue);
            bytes = CRC16(bytes.ToArray());
            bytes.Add(0x55);
            _serial.Write(bytes.ToArray());
            // Records the value actually sent, after truncation and calibration, not the caller's
            // argument.
            PowerSetPoint = val;
        }

        /// <summary>
        /// Sends both readback polls every cycle; the answers update powers later through the
        /// receive event, so this cycle's checks use earlier replies.
        /// </summary>
        public override void Monitor()
        {
            readpi();
            readpr();

            // RF on time is tracked from the reported on state, not from the commanded one.
            _rfOnTrigger.CLK = IsPowerOn;
            if (_rfOnTrigger.R)
            {
                _total = TotalDays;
                _fromLast = DaysFromLastPM;
                // Timers restart from zero each time the R output fires, and the power alarm and
                // warning checkers are re-armed with their configured times.
                _timerTotal.Start(0);
                _timerFromLast.Start(0);
                _timerTotal.Restart(0);
                _timerFromLast.Restart(0);
                _alarmChecker.Reset(_scPowerAlarmTime);
                _warningChecker.Reset(_scPowerWarningTime);
            }

            if (_rfOnTrigger.M)
            {
                // Elapsed milliseconds are converted to hours, e.g. 5,400,000 ms gives 1.5.
                TotalDays = Convert.ToSingle(_timerTotal.GetElapseTime() / 1000.0 / 60 / 60);
                DaysFromLastPM = Convert.ToSingle(_timerFromLast.GetElapseTime() / 1000.0 / 60 / 60);
            }
            // PM checking is skipped entirely when the interval is 0 or negative; the log fires on
            // the Q output of the PMNeeded trigger only when alarms are enabled.
            if (PMIntervalDays > 0)
            {
                _trigPMNeeded.CLK = IsPMNeeded;
                if (_trigPMNeeded.Q && EnableAlarm)
                {
                    LOG.Write(eEvent.ERR_RF_GENERATOR, Module ?? "", "rf on time value larger than setting interval days");
                }
                    
            }
            if (_rfOnTrigger.T)
            {
                this._timerTotal.Stop();
                this._timerFromLast.Stop();
                // When the T output fires, timers stop and the on-time values are added to the
                // shared stats item under the key loaded by ResetRFStats.
                Singleton<StatsDataManager>.Instance.Increase($"{Module}.{Name}OnTime", $"{Module}{Name}RfOnTime", DaysFromLastPM, TotalDays);
            }

            _trigOnOff.CLK = _bRFPowerOn;
            if (_trigOnOff.R)
            {
                // RFTurnOnTimeout is in seconds, e.g. 10 gives a 10000 ms timer.
                this._timerRFTurnOn.Start(SC.GetValue<int>(Module + "." + Name + ".RFTurnOnTimeout") * 1000);
            }
            if (_trigOnOff.M)
            {
                // Logs a failed turn-on only if the timer has expired and the generator still
                // reports off, then stops the timer.
                if (_timerRFTurnOn.IsTimeout() && !IsPowerOn)
                {
                    LOG.Write(eEvent.ERR_RF_GENERATOR, Module ?? "", Name + " Turn On Failed");
                    _timerRFTurnOn.Stop();
                }
            }
            if (_trigOnOff.T)
            {
                _timerRFTurnOn.Stop();
            }
            base.Monitor();
        }

        public override void ResetRFStats()
        {
            // Replaces the cached stats item; the PM properties read from whatever this returns.
            _statRFOnTime = Singleton<StatsDataManager>.Instance.GetItemRFAndPump($"{Module}.{Name}OnTime");
        }
        /// <summary>
        /// Sends a fixed frame ending in the 0x55 terminator; SetPowerOnOff sends it before every
        /// on/off command.
        /// </summary>
        public void getcontrol()
        {
            byte[] cmdObtain = new byte[]
            {
                        0xAA,
                        0x02,
                        0x06,
                        0x00,
                        0x05,
                        0x01,
                        0x00,
                        0x00,
                        0xFF,
                        0x34,
                        0x8A,
                        0x55,
            };
            this._serial.Write(cmdObtain.ToArray());
        }

        /// <summary>
        /// Fixed frame sent after an off command; it differs from the obtain frame only in byte 5
        /// and the two bytes before the terminator.
        /// </summary>
        public void releasecontrol()
        {
            byte[] cmdObtain = new byte[]
            {
                            0xAA,
                            0x02,
                            0x06,
                            0x00,
                            0x05,

                            0x02,
                            0x00,
                            0x00,
                            0xFF,
                            0xE8,
                            0x11,
                            0x55,

            };
            this._serial.Write(cmdObtain.ToArray());
        }

        /// <summary>
        /// Fixed poll frame; the reply is decoded in parsecmd.
        /// </summary>
        public void readpr()
        {
            byte[] cmdRead = new byte[]
            {
                    0xAA,
                    0x02,
                    0x06,
                    0x00,
                    0x01,
                    0x14,
                    0x00,
                    0x01,
                    0xFF,
                    0xE1,
                    0x97,
                    0x55
            };
            this._serial.Write(cmdRead.ToArray());
        }

        /// <summary>
        /// Companion poll to readpr, differing only in byte 5 and the two bytes before the
        /// terminator.
        /// </summary>
        public void readpi()
        {
            byte[] cmdRead = new byte[]
            {
                    0xAA,
                    0x02,
                    0x06,
                    0x00,
                    0x01,
                    0x12,
                    0x00,
                    0x01,
                    0xFF,
                    0x78,
                    0xB0,
                    0x55
            };
            this._serial.Write(cmdRead.ToArray());
        }

        /// <summary>
        /// Sends the same frame as Reset but also writes a log entry; Initialize uses this one.
        /// </summary>
        public void ResetCommand()
        {
            LOG.Write(eEvent.ERR_RF_GENERATOR, Module, "Send rest");
            byte[] message = new byte[]
            {
                0xAA,
                0x02,
                0x0B,
                0x00,
                0x02,
                0x4D,
                0x00,
                0x01,
                0x00,
                0x04,
                0x01,
                0x00,
                0x00,
                0x00,
                0x30,
                0x72,
                0x55
            };
            this._serial.Write(message.ToArray());
        }
        /// <summary>
        /// Same fixed frame as ResetCommand, without logging.
        /// </summary>
        public override void Reset()
        {
            byte[] message = new byte[]
            {
                0xAA,
                0x02,
                0x0B,
                0x00,
                0x02,
                0x4D,
                0x00,
                0x01,
                0x00,
                0x04,
                0x01,
                0x00,
                0x00,
                0x00,
                0x30,
                0x72,
                0x55
            };
            this._serial.Write(message.ToArray());
        }

        /// <summary>
        /// Returns false only when turning on fails the interlock check; str is always empty.
        /// </summary>
        public override bool SetPowerOnOff(bool on, out string str)
        {
            str = "";
            var pm = DEVICE.GetDevice<JetPMBase>(Module);
            // The interlock is checked only for turning on; turning off always proceeds.
            if (on && !pm.CheckGeneratorAndHVInterlock(Venus_Core.VenusDevice.RFGENERATOR)) return false;
            getcontrol();
            List<byte> bytes = new List<byte>() { 0xAA, 0x02, 0x0B, 0x00, 0x02, 0x6F, 0x00, 0x01, 0x00, 0x07 };
            if (on)
            {
                this._bRFPowerOn = true;
                bytes.AddRange(new List<byte>() { 0x01, 0x00, 0x00, 0x00 });
            }
            else
            {
                this._bRFPowerOn = false;
                bytes.AddRange(new List<byte>() { 0x00, 0x00, 0x00, 0x00 });
            }
            bytes = CRC16(bytes.ToArray());
            bytes.Add(0x55);
            this._serial.Write(bytes.ToArray());
            // Control is released only after an off command has been written, so the off frame
            // goes out while control is still held.
            if (!on)            
                releasecontrol();
            return true;
        }

        /// <summary>
        /// Byte 5 selects the setting and the 4-byte value is 1 for on or 0 for off, followed by
        /// CRC16 bytes and 0x55.
        /// </summary>
        public override void SetPulseMode(bool on)
        {
            List<byte> bytes = new List<byte>() { 0xAA, 0x02, 0x0B, 0x00, 0x02, 0x6A, 0x01, 0x01, 0x00, 0x04 };
            if (on)
            {
                bytes.AddRange(new List<byte>() { 0x01, 0x00, 0x00, 0x00 });
            }
            else
            {
                bytes.AddRange(new List<byte>() { 0x00, 0x00, 0x00, 0x00 });
            }
            bytes = CRC16(bytes.ToArray());
            bytes.Add(0x55);
            this._serial.Write(bytes.ToArray());
        }
        public override void SetPulseRateFreq(int nFreq)
        {
            // Zero or negative frequencies are logged and nothing is sent.
            if (nFreq > 0)
            {
                List<byte> bytes = new List<byte>() { 0xAA, 0x02, 0x0B, 0x00, 0x02, 0x6C, 0x01, 0x01, 0x00, 0x04 };
                byte[] sendvalue = BitConverter.GetBytes(nFreq);
                bytes.AddRange(sendvalue);
                bytes = CRC16(bytes.ToArray());
                bytes.Add(0x55);
                this._serial.Write(bytes.ToArray());
            }
            else
            {
                LOG.Write(eEvent.ERR_RF_GENERATOR, this.Module, $"{this.Name},SetPulseRateFreq() parameter error: {nFreq}");
            }
        }
        public override void SetPulseDutyCycle(int percentage)
        {
            // Accepts 10 to 90 inclusive; 5 or 95 is logged and nothing is sent.
            if (percentage>=10 && percentage<=90)
            {
                List<byte> bytes = new List<byte>() { 0xAA, 0x02, 0x0B, 0x00, 0x02, 0x6D, 0x01, 0x01, 0x00, 0x04 };
                byte[] sendvalue = BitConverter.GetBytes(percentage);
                bytes.AddRange(sendvalue);
                bytes = CRC16(bytes.ToArray());
                bytes.Add(0x55);
                this._serial.Write(bytes.ToArray());
            }
            else
            {
                LOG.Write(eEvent.ERR_RF_GENERATOR, this.Module, $"{this.Name},SetPulseDutyCycle() parameter error: {percentage}");
            }
        }  


        // need to do CRC 16 bit check for message
        private bool CRC16(byte[] buffer, ref byte[] ResCRC16)
        {
            // Computes the checksum over the buffer and compares it with the two expected bytes,
            // high byte first; an empty buffer leaves the initial 0xFFFF.
            bool _ResBool = false;
            ushort usDataLen = 0;
            byte[] CRC_Data = buffer;
            ushort Crc = 0xffff;
            usDataLen = (ushort)buffer.Length;
            int k = 0;
            if (usDataLen > 0)
            {
                while (usDataLen-- > 0)
                {
                    // Exchange High bit and low bit
                    Crc = (ushort)((Crc >> 8) | (Crc << 8));
                    Crc ^= CRC_Data[k++];

                    // calculate CRC-16
                    Crc ^= (ushort)((byte)(Crc & 0xff) >> 4);
                    Crc ^= (ushort)(Crc << 12);
                    Crc ^= (ushort)((Crc & 0xff) << 5);
                }
            }
            // Byte 0 must equal the high byte and byte 1 the low byte of the result.
            if (ResCRC16[0] == ((Crc >> 8) & 0xff) && ResCRC16[1] == (Crc & 0xff))
            {
                _ResBool = true;
            }
            return _ResBool;
        }

        /// <summary>
        /// Same checksum loop as the checking overload, starting from 0xFFFF, swapping bytes then
        /// mixing in each data byte with shifts.
        /// </summary>
        private List<byte> CRC16(byte[] buffer)
        {
            ushort usDataLen = 0;
            byte[] CRC_Data = buffer;
            ushort Crc = 0xffff;
            usDataLen = (ushort)buffer.Length;
            int k = 0;
            if (usDataLen > 0)
            {
                while (usDataLen-- > 0)
                {
                    // Exchange High bit and low bit
                    Crc = (ushort)((Crc >> 8) | (Crc << 8));
                    Crc ^= CRC_Data[k++];

                    // calculate CRC-16
                    Crc ^= (ushort)((byte)(Crc & 0xff) >> 4);
                    Crc ^= (ushort)(Crc << 12);
                    Crc ^= (ushort)((Crc & 0xff) << 5);
                }
            }
            // Returns a copy of the input with the checksum appended; callers add the 0x55
            // terminator afterwards.
            List<byte> ret = buffer.ToList();
            // Appended low byte first, then high byte, the reverse of the order the checking
            // overload compares.
            ret.Add((byte)(Crc & 0xff));
            ret.Add((byte)((Crc >>8) & 0xff));
            return ret;
        }
    }
}
