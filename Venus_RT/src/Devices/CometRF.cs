/*
 * Drives an RF generator with a built-in matcher over a TCP socket using binary request frames
 * that carry a transaction counter, acting as a module's bias RF device. Initialize connects,
 * registers operations and published data, resets the generator and starts a background thread
 * that cycles through eight read requests while connected. Replies arrive on the socket callback
 * in OnDataChanged, which passes values to ParseReceiveData to update status, power and capacitor
 * readings. Operation writes and polling reads both go through SendCmd, whose static lock and 100
 * ms pause space requests so each reply can be paired with the last transaction and command
 * number. Monitor, called periodically, adds RF-on time to shared statistics, checks power
 * tolerances and turns the generator off on a sustained violation.
 */
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Device;
using Torrozo.Core.Util;
using MECF.Framework.Common.Communications;
using MECF.Framework.Common.Device.Bases;
using MECF.Framework.Common.Equipment;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.RT.Tolerance;
using MECF.Framework.Common.DataCenter;
using Venus_Core;
using Venus_RT.Modules;

namespace Venus_RT.Devices
{
    /// <summary>
    /// Nothing is sent to the device until Initialize runs, and the statistics-backed properties
    /// return defaults until then because _statRFOnTime is assigned there.
    /// </summary>
    class CometRF : RfPowerBase
    {
        /// <summary>
        /// Baselines captured when RF turns on; Monitor adds the whole elapsed timer time to them
        /// on each call rather than adding small increments.
        /// </summary>
        double _total = 0, _fromLast = 0;
        private readonly SCConfigItem _scPowerAlarmTime;
        private readonly SCConfigItem _scPowerAlarmRange;
        private readonly SCConfigItem _scReflectPowerAlarmTime;
        private readonly SCConfigItem _scReflectPowerAlarmRange;
        private readonly SCConfigItem _scPowerRange;

        private readonly DeviceTimer _timerQueryStatus = new DeviceTimer();
        /// <summary>
        /// Both timers restart at each RF-on and are read by Monitor in milliseconds.
        /// </summary>
        private readonly DeviceTimer _timerTotal = new DeviceTimer();
        private readonly DeviceTimer _timerFromLast = new DeviceTimer();
        private readonly RD_TRIG _rfOnTrigger = new RD_TRIG();
        private readonly R_TRIG _ErrTrigger = new R_TRIG();
        private readonly R_TRIG _trigPMNeeded = new R_TRIG();
        private readonly RD_TRIG _trigOnOff = new RD_TRIG();
        /// <summary>
        /// Incremented for every frame in BuildMessage and compared with the first two bytes of
        /// each reply; it wraps to 0 after 65535.
        /// </summary>
        private int TransactionNumber;
        /// <summary>
        /// Static, so every instance shares it; it is written only while _locker is held.
        /// </summary>
        private static byte[] _sendData;
        private const int QUERY_INTERVAL = 500;
        protected bool _commErr;
        protected bool _exceuteErr;
        protected string _addr;
        /// <summary>
        /// Command number of the last frame sent; read replies carry no command number, so
        /// OnDataChanged uses this to know which value arrived.
        /// </summary>
        private int _currentCommandNumber;
        /// <summary>
        /// Volatile because Terminate sets it on one thread while the polling thread checks it on
        /// each loop pass.
        /// </summary>
        private volatile bool _terminated;
        public const string delimiter = "\r";
        protected AsyncSocketDevice _socket;
        private static byte ProtocolIdentifierHighByte = 0X00;
        private static byte ProtocolIdentifierLowByte = 0x00;
        /// <summary>
        /// Address, function codes and their reply variants; 0xC1 and 0xC2 are the read and write
        /// codes with the top bit set, and OnDataChanged treats them as rejected requests.
        /// </summary>
        private static byte _address = 0x0a;
        private static byte _read = 0x41;
        private static byte _write = 0x42;
        private static byte _readInvalid = 0xC1;
        private static byte _writeInvalid = 0xC2;
        /// <summary>
        /// Static, so SendCmd is serialized across all instances and threads, not only within one
        /// device.
        /// </summary>
        protected static object _locker = new object();
        public GeneratorStatus Status { get; set; }
        public GeneratorStatus StatusMatch { get; set; }
        public MatchingAutoMode MatchMode { get; set; }
        public int ErrorCode { get; set; }
        public bool Initalized { get; set; }

        /// <summary>
        /// Full-scale power comes from the PowerRange configuration item, read again on every
        /// access.
        /// </summary>
        public override float ScalePower
        {
            get { return (float)_scPowerRange.DoubleValue; }
        }

        /// <summary>
        /// 连接状态：IP地址
        /// </summary>
        public string Address
        {
            get { return _addr; }
        }

        /// <summary>
        /// 连接状态：网络是否已连接
        /// </summary>
        public bool IsConnected
        {
            // Falls back to false when no socket exists; otherwise reports the socket's live
            // state.
            get { return _socket == null ? false : _socket.IsConnected; }
        }

        public bool Disconnect()
        {
            return true;
        }

        /// <summary>
        /// Device communication status. It's only for communicaiton success or not
        /// </summary>
        public bool Communication { get { return !_commErr || _commErr || _exceuteErr ? true : false; } }

        public bool Error { get { return ErrorCode > 0 ? true : false; } }

        public int MatchProcessMode
        {
            get { return (int)MatchMode; }
        }

        /// <summary>
        /// Status changes only through status replies (8000), Reset and OnErrorHandler; the setter
        /// discards assignments, so writes from outside have no effect.
        /// </summary>
        public override bool IsPowerOn
        {
            get { return Status == GeneratorStatus.ON ? true : false; }
            set { }
        }

        public override bool IsMatchOn
        {
            get { return StatusMatch == GeneratorStatus.ON ? true : false; }
            set { }
        }

        public override bool IsError
        {
            get { return Status == GeneratorStatus.ERROR ? true : false; }
            set { }
        }

        public override bool IsMatchError
        {
            get { return StatusMatch == GeneratorStatus.ERROR ? true : false; }
            set { }
        }

        /// <summary>
        /// Returns an empty string until Initialize has fetched the statistics item.
        /// </summary>
        public string LastPMTime
        {
            get
            {
                if (_statRFOnTime == null)
                    return "";

                return _statRFOnTime.LastPMTime.ToString();
            }
        }

        /// <summary>
        /// Passes through to the shared statistics item, which Monitor updates while RF is on;
        /// reads give 0 and writes are dropped before Initialize.
        /// </summary>
        public float DaysFromLastPM
        {
            get
            {
                if (_statRFOnTime != null)
                    return _statRFOnTime.fromLastPM;
                else
                    return 0;
            }
            set
            {
                if (_statRFOnTime != null)
                {
                    _statRFOnTime.fromLastPM = value;
                }
            }
        }

        public float TotalDays //RF ON时间: RF启动后就开始计算时间，RF关闭后计时停止
        {
            get
            {
                if (_statRFOnTime == null)
                    return 0;
                else
                    return _statRFOnTime.Total;
            }
            set
            {
                if (_statRFOnTime != null)
                {
                    _statRFOnTime.Total = value;
                }
                    
            }
        }

        public double PMIntervalDays
        {
            get { return _statRFOnTime != null ? _statRFOnTime.PMInterval : 0; }
        }

        /// <summary>
        /// Compares time since the last PM with the configured interval; without a statistics item
        /// both are 0, so this is false.
        /// </summary>
        public bool IsPMNeeded
        {
            get { return DaysFromLastPM > PMIntervalDays; }
        }

        /// <summary>
        /// Defaults to true when no statistics item is available.
        /// </summary>
        public bool EnableAlarm
        {
            get { return _statRFOnTime == null ? true : _statRFOnTime.AlarmEnable; }
        }

        /// <summary>
        /// The start time is set by Monitor at RF-on; the elapsed value keeps its last value after
        /// RF goes off, so the displayed time stops rather than resetting.
        /// </summary>
        private DateTime _powerOnStartTime;
        private TimeSpan _powerOnElapsedTime;
        /// <summary>
        /// 射频开启后的累计时间
        /// </summary>
        [Subscription("PowerOnTime", 0, "")]
        public string PowerOnTime
        {
            get
            {
                // Elapsed time advances only while the device reports ON; hours are not wrapped at
                // 24, so 26 h 5 min shows as "26:05:..".
                if (IsPowerOn)
                {
                    _powerOnElapsedTime = DateTime.Now - _powerOnStartTime;
                }
                return string.Format("{0:00}:{1:00}:{2:00}", (int)_powerOnElapsedTime.TotalHours, _powerOnElapsedTime.Minutes, _powerOnElapsedTime.Seconds > 0 ? _powerOnElapsedTime.Seconds + 1 : 0);
            }
        }

        private StatsDataItemRFAndPump _statRFOnTime;
        private ToleranceChecker _checkerPower;
        private ToleranceChecker _checkerReflectPower;
        private readonly DIAccessor _diIntlk;
        /// <summary>
        /// Reads true when no interlock input is mapped; otherwise follows the input's value.
        /// </summary>
        public bool RFInterlock => _diIntlk == null || _diIntlk.Value;

        private bool _isPowerOn;
        private float _forwardPower;

        public override float ForwardPower
        {
            get { return _forwardPower; }
            // Readings pass through the base class CalibrationData with flag false, the
            // counterpart of the flag-true mapping that SetPower applies to setpoints.
            set { _forwardPower = CalibrationData(value, false); }
        }

        public AITRfData DeviceData
        {
            get
            {
                // Builds a fresh snapshot on every read, and Initialize publishes it as
                // DeviceData; WorkMode and DisplayName are fixed values.
                return new AITRfData()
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
                    IsMatchOn = IsMatchOn,
                    MatchPositionC1 = CLoad,
                    MatchPositionC2 = CTune,
                    MatchVPP = (float)VPP,
                    MatchPresetMode = MatchProcessMode,
                    MatchPositionC1SetPoint = CLoadSet,
                    MatchPositionC2SetPoint = CTuneSet,
                    WorkMode = 1,
                    DisplayName = "Bias RF"
                };
            }
        }

        public CometRF(ModuleName mod, string address)
            : base(mod.ToString(), VenusDevice.RF.ToString())
        {
            // In simulator mode the configured address is replaced by the local host on port 502.
            if (SC.GetValue<bool>("System.IsSimulatorMode"))
            {
                address = "127.0.0.1:502";
            }

            Status = GeneratorStatus.Unknown;
            StatusMatch = GeneratorStatus.Unknown;
            MatchMode = MatchingAutoMode.Preset;
            _addr = address;
            // Reply and error handlers are attached here, before Initialize calls Connect.
            _socket = new AsyncSocketDevice(address, delimiter);
            _socket.OnDataChanged += OnDataChanged;
            _socket.OnErrorHappened += OnErrorHandler;
            // Configuration keys are built as Module.Name.Item, so each module's RF instance reads
            // its own alarm, range and calibration settings.
            _scPowerAlarmTime = SC.GetConfigItem(Module + "." + Name + ".PowerAlarmTime");
            _scPowerAlarmRange = SC.GetConfigItem(Module + "." + Name + ".PowerAlarmRange");
            _scReflectPowerAlarmTime = SC.GetConfigItem(Module + "." + Name + ".ReflectPowerAlarmTime");
            _scReflectPowerAlarmRange = SC.GetConfigItem(Module + "." + Name + ".ReflectPowerAlarmRange");
            _scPowerRange = SC.GetConfigItem(Module + "." + Name + ".PowerRange");
            _scEnableCalibration = SC.GetConfigItem(Module + "." + Name + ".EnableCalibration");
            _scCalibrationTable = SC.GetConfigItem(Module + "." + Name + ".CalibrationTable");
            // The interlock input may be absent; RFInterlock treats a missing input as satisfied.
            _diIntlk = IO.DI[Module + ".DI_RF_Generator_Interlock"];

            Initalized = false;
        }

        /// <summary>
        /// Every error marks both the generator and the matcher as ERROR, but a log entry is
        /// written only when the error code differs from the last logged one, so a repeating
        /// failure is logged once.
        /// </summary>
        private void OnErrorHandler(ErrorEventArgsDevice args)
        {
            Status = GeneratorStatus.ERROR;
            StatusMatch = GeneratorStatus.ERROR;
            if (oldargs != null && oldargs.Code == args.Code)
            {
                return;
            }
            LOG.Write(eEvent.ERR_RF, Module, Module + " Comet RF Error " + args.Reason);
            oldargs = args;
        }
        /// <summary>
        /// Holds the last logged error for the duplicate check above.
        /// </summary>
        private ErrorEventArgsDevice oldargs;
        /// <summary>
        /// The order matters: the socket is connected before any command is sent, the statistics
        /// item and tolerance checkers exist before Monitor needs them, and Reset plus the two
        /// start-up writes run before polling begins.
        /// </summary>
        public override bool Initialize()
        {

            base.Initialize();
            DATA.Subscribe($"{Module}.{Name}.DeviceData", () => DeviceData);

            Connect();

            // Until this assignment the statistics properties return their null defaults.
            _statRFOnTime = StatsDataManager.Instance.GetItemRFAndPump(Module + ".BiasRfOnTime");

            _timerQueryStatus.Start(QUERY_INTERVAL);

            // Monitor calls Reset and Monitor on these checkers, so they must exist before its
            // RF-on branch first fires.
            _checkerPower = new ToleranceChecker(_scPowerAlarmTime.DoubleValue);
            _checkerReflectPower = new ToleranceChecker(_scReflectPowerAlarmTime.DoubleValue);

            OP.Subscribe(Module + "." + Name + ".Reconnect", (cmd, args) =>
            {
                return Connect();
            });
            OP.Subscribe(string.Format("{0}.{1}.{2}",Module,Name,AITRfOperation.RfOn), PowerOnOff);
            OP.Subscribe(string.Format("{0}.{1}.{2}",Module,Name,AITRfOperation.SetPower), SetPower);
            OP.Subscribe(string.Format("{0}.{1}.{2}",Module,Name,AITRfOperation.SetCalibration), SetCalibration);
            OP.Subscribe(string.Format("{0}.{1}.{2}",Module,Name,AITRfOperation.SetMatchMode), SetMatchMode);
            OP.Subscribe(string.Format("{0}.{1}.{2}",Module,Name,AITRfOperation.MatchC1), SetMatch);
            OP.Subscribe(string.Format("{0}.{1}.{2}",Module,Name,AITRfOperation.MatchC2), SetMatch2);
            OP.Subscribe(string.Format("{0}.{1}.{2}",Module,Name,AITRfOperation.MatchStopAuto), SetMatchStopAuto);

            // Publishes the live socket state, separate from the DeviceData snapshot.
            DATA.Subscribe(Module + "." + Name + ".CommunicationStatus", () => _socket != null && _socket.IsConnected);

            // Sends the 1001 write with argument 9 and sets both statuses to OFF before polling
            // starts.
            Reset();

            // Each of these start-up writes holds the send lock for about 100 ms; 8201 is the
            // register ParseReceiveData labels as the match control method.
            SendCmd(Mode.Write, 1201, 0);
            SendCmd(Mode.Write, 8201, 2);

            // 启动读取数据线程
            var threadReadData = new Thread(() =>
            {
                // This loop polls until the device is terminated. While connected, its
                // pacing comes only from the sleep inside SendCmd.
                while (!_terminated)
                {
                    // While disconnected, the loop waits 500 ms per pass instead of sending.
                    if (!IsConnected)
                    {
                        Thread.Sleep(QUERY_INTERVAL);
                        continue;
                    }
                    // Each read holds the lock for about 100 ms, so one cycle of eight reads takes
                    // about 800 ms, and writes from operations slot in between reads.
                    SendCmd(Mode.Read, 8000, 1);                 // 读取RF状态
                    SendCmd(Mode.Read, 8021, 1);                 // 读取RF前向功率
                    SendCmd(Mode.Read, 8022, 1);                 // 读取RF反射功率

                    SendCmd(Mode.Read, 9201, 1);                 // 读取当前匹配状态
                    SendCmd(Mode.Read, 9202, 1);                 // 读取自适应匹配状态
                    SendCmd(Mode.Read, 9203, 1);                 // 读取当前C1值
                    SendCmd(Mode.Read, 9204, 1);                 // 读取当前C2值
                    SendCmd(Mode.Read, 9251, 1);                 // 读取当前匹配器峰峰值
                }
            });
            // The polling thread waits while the socket is not connected and polls once it is.
            threadReadData.IsBackground = true;
            // A background thread does not keep the process alive; the loop ends when Terminate
            // sets the flag.
            threadReadData.Start();

            return true;
        }

        /// <summary>
        /// 设置RF设备功率 瓦
        /// </summary>
        /// <param name="val"></param>
        public override void SetPower(float val)
        {
            // With calibration enabled, the setpoint is first mapped through CalibrationData with
            // flag true.
            float value = !_scEnableCalibration.BoolValue ? val : CalibrationData(val, true);
            // The device takes power in thousandths, so 150 W is sent as 150000; ParseReceiveData
            // divides the 1206 echo by 1000 again.
            SendCmd(Mode.Write, 1206, (int)value * 1000);               // 设置RF设定功率
        }

        public override bool SetPowerOnOff(bool on, out string str)
        {
            str = "";
            // The interlock is checked only when switching on; an off request is always sent.
            JetPMBase jpmodule = DEVICE.GetDevice<JetPMBase>(Module);
            if (on && !jpmodule.CheckGeneratorAndHVInterlock(VenusDevice.ACDriver))
                return false;
            // This is the requested state, not the device's reply, and it feeds Monitor's trigger
            // clock.
            _isPowerOn = on;
            SendCmd(Mode.Write, 1001, on ? 1 : 0);               // 开启RF发生器
            return true;
        }


        public override bool SetMatchingAutoMode(bool on, out string str)
        {
            str = "";
            // On writes 1 and off writes 0 to 8202; ParseReceiveData maps an echoed 0 to Hold and
            // 1 to Preset.
            SendCmd(Mode.Write, 8202, on ? 1 : 0);
            return true;
        }

        /// <summary>
        /// 设置匹配手动调整电容位置
        /// </summary>
        /// <param name="c1"></param>
        /// <param name="c2"></param>
        /// <param name="reason"></param>
        /// <returns></returns>
        public override bool SetMatchPosition(double c1, double c2, out string reason)
        {
            reason = string.Empty;
            // Each position is validated on its own; an out-of-range value is skipped without
            // error, the method still returns true, and reason mentions only the positions that
            // were sent.
            if (c1 <= 100 && c1 >= 0)        // 限制C1位置范围在0到100之间
            {
                double temp = c1;
                // Positions go out in tenths, so 37.5 is written as 375.
                SendCmd(Mode.Write, 8203, (int)(c1 * 10));
                reason = string.Format("Match position C1 set to {0} ", temp);
            }
            
            if (c2 <= 100 && c2 >= 0)        // 限制C2位置范围在0到100之间
            {
                double temp = c2;
               SendCmd(Mode.Write, 8204, (int)(c2 * 10));
               reason += string.Format("Match position C2 set to {0}", temp);
            }
           
            return true;
        }

        /// <summary>
        /// 设置脉冲模式
        /// </summary>
        /// <param name="on"></param>
        public override void SetPulseMode(bool on)
        {
            // On writes 2 and off writes 0.
            SendCmd(Mode.Write, 1301, on ? 2 : 0);
        }

        /// <summary>
        /// 设置脉冲频率
        /// </summary>
        /// <param name="nFreq"></param>
        public override void SetPulseRateFreq(int nFreq)
        {
            if (nFreq > 0)
            {
                // Converts frequency to a period by integer division: 1000 gives 10000 and 3 gives
                // 3333333.
                int nPeriod = 10000000 / nFreq;
                SendCmd(Mode.Write, 1302, nPeriod);
            }
            else
            {
                LOG.Write(eEvent.ERR_RF, Module, $"{Name},SetPulseRateFreq() parameter error: {nFreq}");
            }
        }

        /// <summary>
        /// 设置脉冲占空比
        /// </summary>
        /// <param name="percentage">10~90，25%写入250</param>
        public override void SetPulseDutyCycle(int percentage)
        {
            // Written in tenths of a percent, so 25 becomes 250; values outside 10–90 are only
            // logged.
            if (percentage >= 10 && percentage <= 90)
            {
                SendCmd(Mode.Write, 1303, percentage * 10);
            }
            else
            {
                LOG.Write(eEvent.ERR_RF, Module, $"{Name},SetPulseDutyCycle() parameter error: {percentage}");
            }
        }
        /// <summary>
        /// Logs selected commands, then builds and writes one frame under the shared lock; it
        /// always returns true whether or not a socket exists.
        /// </summary>
        private bool SendCmd(Mode mode, int command, int argument)
        {
            // Only on, off and setpoint commands are logged; the argument-9 write from Reset is
            // not.
            if (command == 1001 && argument == 0)
            {
                LOG.Write(eEvent.NORMAL_DEVICE_COMMAND, Module, $"Bias Generator send RF off");
            }
            else if (command == 1001 && argument == 1)
            {
                LOG.Write(eEvent.NORMAL_DEVICE_COMMAND, Module, $"Bias Generator send RF on");
            }
            if (command == 1206)
            {
                // Integer division turns 150000 back into 150 for the log.
                LOG.Write(eEvent.NORMAL_DEVICE_COMMAND, Module, $"Bias Generator send [{argument / 1000}W]");
            }

            // The command number, transaction number and buffer are all set inside the lock, so a
            // reply can only be paired with the frame sent last.
            lock (_locker)
            {
                _currentCommandNumber = command;
                _sendData = BuildMessage(mode, command, argument);
                _socket?.Write(_sendData);
                // Holding the lock through this pause gives the device time to reply before the
                // next command replaces _currentCommandNumber and TransactionNumber.
                Thread.Sleep(100);
            }
            return true;
        }

        /// <summary>
        /// Frame layout: 2-byte transaction id, 2-byte protocol id, 2-byte length, address,
        /// function code, 2-byte command number, then either a 2-byte data length of 1 (read) or a
        /// 4-byte argument (write), all big-endian.
        /// </summary>
        protected byte[] BuildMessage(Mode mode, int commandNumber, int argumentNumber)
        {
            List<byte> buffer = new List<byte>();
            TransactionNumber++;
            // Keeps the counter within two bytes: after 65535 the next value is 0.
            if (TransactionNumber > 65535)
            {
                TransactionNumber = 0;
            }
            // On a little-endian host, index 1 of BitConverter's output is the high byte of the
            // low 16 bits, so 0x1234 goes out as 0x12 then 0x34.
            buffer.Add(BitConverter.GetBytes(TransactionNumber)[1]);   // Transaction Identifier high byte
            buffer.Add(BitConverter.GetBytes(TransactionNumber)[0]);   // Transaction Identifier low byte
            buffer.Add(ProtocolIdentifierHighByte);                    // Protocol Identifier high byte
            buffer.Add(ProtocolIdentifierLowByte);                     // Protocol Identifier low byte
            // The length counts the bytes after the length field: a read has address 1 + function
            // 1 + command 2 + data length 2 = 6, and a write has 1 + 1 + 2 + 4 = 8.
            if (mode == Mode.Read)
            {
                buffer.Add(0X00);                                      // Length high byte
                buffer.Add(0X06);                                      // Length low byte
            }
            else if (mode == Mode.Write)
            {
                buffer.Add(0X00);                                      // Length high byte
                buffer.Add(0X08);                                      // Length low byte
            }

            buffer.Add(_address);                   // 0X0A, address byte

            if (mode == Mode.Read)
            {
                buffer.Add(_read);                       // 0X41, read function code
            }
            else if (mode == Mode.Write)
            {
                buffer.Add(_write);                      // 0X42, write function code
            }

            buffer.Add(BitConverter.GetBytes(commandNumber)[1]);    // Command Number, high byte
            buffer.Add(BitConverter.GetBytes(commandNumber)[0]);    // Command Number, low byte

            if (mode == Mode.Read)
            {
                buffer.Add(0X00);                                    // Data Length, high byte
                buffer.Add(0X01);                                    // Data Length, low byte
            }

            else if (mode == Mode.Write)
            {
                // The argument is written most significant byte first, so 150000 (0x000249F0) goes
                // out as 00 02 49 F0.
                buffer.Add(BitConverter.GetBytes(argumentNumber)[3]); // Argument, first byte
                buffer.Add(BitConverter.GetBytes(argumentNumber)[2]); // Argument, second byte
                buffer.Add(BitConverter.GetBytes(argumentNumber)[1]); // Argument, third byte
                buffer.Add(BitConverter.GetBytes(argumentNumber)[0]); // Argument, fourth byte
            }
            return buffer.ToArray();
        }

        /// <summary>
        /// Reads four bytes big-endian: {0x00, 0x01, 0x86, 0xA0} gives 100000.
        /// </summary>
        public int BytesToInt(byte[] src, int offset)
        {
            return (src[offset + 3] & 0xFF)
                    | ((src[offset + 2] & 0xFF) << 8)
                    | ((src[offset + 1] & 0xFF) << 16)
                    | ((src[offset] & 0xFF) << 24);
        }

        /// <summary>
        /// Inverse of BytesToInt: 100000 gives {0x00, 0x01, 0x86, 0xA0}.
        /// </summary>
        public byte[] IntToBytes(int value)
        {
            byte[] src = new byte[4];
            src[0] = (byte)((value >> 24) & 0xFF);
            src[1] = (byte)((value >> 16) & 0xFF);
            src[2] = (byte)((value >> 8) & 0xFF);
            src[3] = (byte)(value & 0xFF);
            return src;
        }

        /// <summary>
        /// Runs on the socket's callback; it checks the transaction id and address, then branches
        /// on the function code at byte 7 to a value, a write echo or an exception code.
        /// </summary>
        public void OnDataChanged(byte[] rawMessage)
        {
            try
            {
                // Reassembles the big-endian transaction id from bytes 0 and 1; a reply to an
                // older frame is dropped, and logged only outside simulator mode.
                if (BitConverter.ToInt32(new byte[] { rawMessage[1], rawMessage[0], 0x00, 0x00 }, 0) != TransactionNumber)
                {
                    if (!SC.GetValue<bool>("System.IsSimulatorMode"))
                        LOG.Write(eEvent.ERR_RF, Module, "RF transaction number is different");
                    return;
                }

                // A wrong address byte is logged, but processing of the frame continues.
                if (rawMessage[6] != _address)         // 0x0a,  address byte
                {
                    LOG.Write(eEvent.ERR_RF, Module, "RF invalid address byte");
                }

                // In a read reply, byte 8 is the data length: 4 means a 32-bit integer at bytes
                // 9–12, and any other length is read as ASCII text of that many bytes.
                if (rawMessage[7] == _read)         // 0X41,  read valid function code
                {
                    if (rawMessage[8] == 0x04)      // 0x04
                    {
                        int value = BytesToInt(new byte[] { rawMessage[9], rawMessage[10], rawMessage[11], rawMessage[12] }, 0);
                        IntToBytes(value);
                        // Read replies carry no command number, so the value is assigned to the
                        // last command sent.
                        ParseReceiveData(_currentCommandNumber, value);
                    }
                    else
                    {
                        string str = Encoding.ASCII.GetString(rawMessage, 9, Convert.ToInt32(rawMessage[8]));
                        ParseReceiveData(_currentCommandNumber, 0, str);
                    }
                }
                else if (rawMessage[7] == _write)        // 0X42,  write valid function code
                {
                    // A write echo carries its own command number at bytes 8–9 and value at bytes
                    // 10–13, so it does not depend on _currentCommandNumber.
                    int cometCommandNumber = BitConverter.ToInt32(new byte[] { rawMessage[9], rawMessage[8], 0x00, 0x00 }, 0);
                    int cometCommand = BytesToInt(new byte[] { rawMessage[10], rawMessage[11], rawMessage[12], rawMessage[13] }, 0);
                    ParseReceiveData(cometCommandNumber, cometCommand);
                }
                else if (rawMessage[7] == _readInvalid)    // 0XC1,  read invalid function code
                {
                    // A rejected request has a one-byte exception code at byte 8; it is only
                    // logged, with the last command number sent.
                    int exception = BitConverter.ToInt32(new byte[] { rawMessage[8], 0x00, 0x00, 0x00 }, 0);
                    LOG.Write(eEvent.ERR_RF, Module, $"{Module} [{Display} Read] invalid request, Command Number is {_currentCommandNumber.ToString()}, Exception Code is 0x{exception.ToString("X")}");
                }
                else if (rawMessage[7] == _writeInvalid)    // 0XC2,  write invalid function code
                {
                    int exception = BitConverter.ToInt32(new byte[] { rawMessage[8], 0x00, 0x00, 0x00 }, 0);
                    LOG.Write(eEvent.ERR_RF, Module, $"{Module} [{Display} Write] invalid request, Command Number is {_currentCommandNumber.ToString()}, Exception Code is 0x{exception.ToString("X")}");
                }
                else
                {
                    LOG.Write(eEvent.ERR_RF, Module, "RF invalid function code");
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as indexing past the end of a short frame, sets _commErr,
                // which makes the next Reset reconnect.
                _commErr = true;
                LOG.WriteExeption("RF failed：", ex);
            }
        }

        /// <summary>
        /// Dispatches on command number; commands not listed are ignored, and only 8000 and 9201
        /// change the generator and matcher status.
        /// </summary>
        private void ParseReceiveData(int cometCommand, int value, string sValue = "")
        {
            switch (cometCommand)
            {
                case 8000:                          // RF能力，是否可以工作，激活，出错
                    // Only values 1, 2 and 3 change Status; 0 and 4–6 only log and leave the
                    // previous status, and every status reply writes a log entry.
                    switch (value)
                    {
                        // 设备未准备就绪
                        case 0:
                            LOG.Write(eEvent.WARN_RF, Module, $"{Module} [{Display} Read] Device is not ready");
                            break;
                        // 设备准备就绪，RF关闭
                        case 1:
                            LOG.Write(eEvent.INFO_RF, Module, $"{Module} [{Display} Read] Device is ready, RF is off");
                            Status = GeneratorStatus.OFF;
                            break;
                        // 设备已激活，RF开启
                        case 2:
                            LOG.Write(eEvent.INFO_RF, Module, $"{Module} [{Display} Read] Device is active, RF is on");
                            Status = GeneratorStatus.ON;
                            break;
                        // 设备错误
                        case 3:
                            LOG.Write(eEvent.ERR_RF, Module, $"{Module} [{Display} Read] Device is in error state");
                            Status = GeneratorStatus.ERROR;
                            break;
                        // 设备校准
                        case 4:
                            LOG.Write(eEvent.INFO_RF, Module, $"{Module} [{Display} Read] Device is in calibration state");
                            break;
                        // 设备固件更新
                        case 5:
                            LOG.Write(eEvent.INFO_RF, Module, $"{Module} [{Display} Read] Device is waiting for firmware update");
                            break;
                        // 设备正在切换工程参数
                        case 6:
                            LOG.Write(eEvent.INFO_RF, Module, $"{Module} [{Display} Read] Device is blocked for configuration update");
                            break;
                    }
                    break;
                case 8021:                    // RF 前向功率，单位瓦
                    // Integer division in thousandths: 150500 becomes 150.
                    ForwardPower = value / 1000;
                    break;
                case 8022:                    // RF 反射功率，单位瓦
                    ReflectPower = value / 1000;
                    break;
                case 1001:
                    break;
                case 1201:
                    break;
                case 1206:
                    // The setpoint echo uses float division and the flag-false calibration
                    // mapping, so 150000 becomes 150.0 before that mapping.
                    PowerSetPoint = CalibrationData(value / 1000f, false);
                    break;
                case 8202:
                    // Values other than 0 and 1 leave MatchMode unchanged.
                    switch (value)
                    {
                        case 0: MatchMode = MatchingAutoMode.Hold; break;
                        case 1: MatchMode = MatchingAutoMode.Preset; break;
                    }
                    break;
                case 9201:                      // 读取当前匹配状态
                    // States 1, 2, 11 and 12 all count as ON and 21 as ERROR; any other value
                    // leaves StatusMatch unchanged.
                    switch (value)
                    {
                        // 不可工作
                        case 0:
                            StatusMatch = GeneratorStatus.OFF;
                            break;
                        // 可工作
                        case 1:
                            StatusMatch = GeneratorStatus.ON;
                            break;
                        // 正在匹配
                        case 2:
                            StatusMatch = GeneratorStatus.ON;
                            break;
                        // 手动控制
                        case 11:
                            StatusMatch = GeneratorStatus.ON;
                            break;
                        // 预置模式
                        case 12:
                            StatusMatch = GeneratorStatus.ON;
                            break;
                        // 匹配错误
                        case 21:
                            StatusMatch = GeneratorStatus.ERROR;
                            break;
                    }
                    break;
                case 9202: // 自适应匹配状态
                    break;
                case 9203:
                    // Positions arrive in tenths: 375 becomes 37.5, matching the ×10 applied when
                    // setting.
                    CLoad = ((float)value / 10);
                    break;
                case 9204:
                    CTune = ((float)value / 10);
                    break;
                case 9251:
                    // Integer division in thousandths, like the power readings.
                    VPP = value / 1000;
                    break;
                case 8201:                 // 匹配控制方式
                    break;
                case 8203:
                    this.CLoadSet = ((float)value / 10);
                    break;
                case 8204:
                    this.CTuneSet = ((float)value / 10);
                    break;
            }
        }
        /// <summary>
        /// Timed event monitor，Must be called each time period
        /// </summary>
        public override void Monitor()
        {
            // The trigger's clock combines a positive setpoint with the requested on state, not
            // with the device-reported status.
            _rfOnTrigger.CLK = PowerSetPoint > 0 && _isPowerOn;

            // At RF-on the statistics baselines are captured, both timers and the power-on clock
            // restart, and the tolerance checkers are reset with the current alarm times.
            if (_rfOnTrigger.R)
            {
                _total = TotalDays;
                _fromLast = DaysFromLastPM;
                _timerTotal.Start(0);
                _timerFromLast.Start(0);
                //开启RF， 再次计时间
                _powerOnStartTime = DateTime.Now;
                _checkerPower.Reset(_scPowerAlarmTime.DoubleValue);
                _checkerReflectPower.Reset(_scReflectPowerAlarmTime.DoubleValue);
            }
            if (_rfOnTrigger.M)
            {
                // Converts elapsed milliseconds to hours before adding to the baselines: 5,400,000
                // ms adds 1.5.
                TotalDays = Convert.ToSingle(_total + _timerTotal.GetElapseTime() / 1000.0 / 60.0 / 60);
                DaysFromLastPM = Convert.ToSingle(_fromLast + _timerFromLast.GetElapseTime() / 1000.0 / 60.0 / 60);
                // The allowed band is setpoint ± PowerAlarmRange: a setpoint of 500 with range 20
                // allows 480–520 for PowerAlarmTime.
                _checkerPower.Monitor(ForwardPower, PowerSetPoint - _scPowerAlarmRange.DoubleValue, PowerSetPoint + _scPowerAlarmRange.DoubleValue, _scPowerAlarmTime.DoubleValue);

                if (_checkerPower.Trig)
                {
                    LOG.Write(eEvent.ERR_RF, Module, $"{Display} Forward power {ForwardPower:0} out of range[{PowerSetPoint - _scPowerAlarmRange.DoubleValue:0},{PowerSetPoint + _scPowerAlarmRange.DoubleValue:0}] in {_scPowerAlarmTime.DoubleValue:0} seconds");
                    string err;
                    // Switching off clears _isPowerOn, so the trigger clock drops on the next
                    // Monitor call.
                    SetPowerOnOff(false, out err);// 超时报警关闭Generator
                }

                // Reflected power has only an upper limit; double.MinValue leaves the lower side
                // unbounded.
                _checkerReflectPower.Monitor(ReflectPower, double.MinValue, _scReflectPowerAlarmRange.DoubleValue, _scReflectPowerAlarmTime.DoubleValue);
                if (_checkerReflectPower.Trig)
                {
                    string err;
                    LOG.Write(eEvent.ERR_RF, Module, $"{Display} Reflect power {ReflectPower:0} out of range[0,{_scReflectPowerAlarmRange.DoubleValue:0}] in {_scReflectPowerAlarmTime.DoubleValue:0} seconds");
                    SetPowerOnOff(false, out err);// 超时报警关闭Generator
                }
            }

            // An interval of 0 disables the PM check, and the alarm is logged only on the
            // trigger's Q output when alarms are enabled.
            if (PMIntervalDays > 0)
            {
                _trigPMNeeded.CLK = IsPMNeeded;
                if (_trigPMNeeded.Q && EnableAlarm) //报警
                {
                    LOG.Write(eEvent.ERR_RF, Module, $"rf on time value larger than setting interval days");
                }
            }

            // When T is set while the clock is low, the readings are zeroed; the next polling
            // replies overwrite them.
            if (_rfOnTrigger.T && !_rfOnTrigger.CLK)
            {
                ForwardPower = 0;
                ReflectPower = 0;
            }

            // The base class Monitor runs after this class's own checks.
            base.Monitor();
        }

        /// <summary>
        /// Clears the communication error flag before connecting and always returns true, so the
        /// Reconnect operation reports success regardless of the outcome.
        /// </summary>
        public virtual bool Connect()
        {
            _commErr = false;
            
            _socket?.Connect(_addr);

            return true;
        }

        /// <summary>
        /// Resets the triggers so Monitor starts from a clean edge state, and sets both statuses to
        /// OFF until the next poll reports otherwise.
        /// </summary>
        public override void Reset()
        {
            _rfOnTrigger.RST = true;
            _ErrTrigger.RST = true;
            _trigPMNeeded.RST = true;
            SendCmd(Mode.Write, 1001, 9);
            Status = GeneratorStatus.OFF;
            StatusMatch = GeneratorStatus.OFF;
            _exceuteErr = false;
            if (_commErr)
            {
                Connect();
            }
        }

        /// <summary>
        /// terminate the device or module
        /// </summary>
        public override void Terminate()
        {
            // The polling loop stops at its next flag check; disposing the socket stops further
            // writes and callbacks.
            _terminated = true;
            _socket?.Dispose();
        }

        /// <summary>
        /// The finalizer also disposes the socket, covering instances whose Terminate never ran.
        /// </summary>
        ~CometRF()
        {
            _socket?.Dispose();
        }

        /// <summary>
        /// The first parameter must be a string such as "True" or "False"; the method returns true
        /// even when SetPowerOnOff refuses to switch on.
        /// </summary>
        private bool PowerOnOff(out string reason, int time, object[] param)
        {
            SetPowerOnOff(Convert.ToBoolean((string)param[0]), out reason);
            return true;
        }

        private bool SetPower(out string reason, int time, object[] param)
        {
            reason = "";
            // Convert.ToUInt16 throws for negative values or values above 65535, so out-of-range
            // requests fail before any command is sent.
            UInt16 powerWatt = Convert.ToUInt16(param[0]);
            SetPower(powerWatt);
            return true;
        }

        private bool SetCalibration(out string reason, int time, object[] param)
        {
            reason = "";
            UInt16 powerWatt = Convert.ToUInt16(param[0]);
            SetPower(powerWatt);
            return true;
        }

        private bool SetMatchMode(out string reason, int time, object[] param)
        {
            // Parsing ignores case; Adaptive writes 0 to 8202 and any other mode writes 1.
            BiasRfMatchMode mode = (BiasRfMatchMode)Enum.Parse(typeof(BiasRfMatchMode), (string)param[0],true);
            reason = "";
            if (mode == BiasRfMatchMode.Adaptive)
            {
                SetMatchingAutoMode(false, out reason);
            }
            else
            {
                SetMatchingAutoMode(true, out reason);
            }
            return true;
        }

        private bool SetMatch(out string reason, int time, object[] param)
        {
            // In Adaptive mode this returns success without sending anything.
            if (MatchMode == MatchingAutoMode.Adaptive)
            {
                reason = string.Empty;
                return true;
            }
            // The parameter must be a string; the position is sent only if it lies within 0–100,
            // while reason names the value either way.
            double ret = Convert.ToDouble((string)param[0]);
            float capC1 = (float)ret;
             reason = $"Set RF match position c1 :{capC1}";
            if (capC1 <= 100 && capC1 >= 0)        // 限制C1位置范围在0到100之间
            {
                SendCmd(Mode.Write, 8203, (int)(capC1 * 10));
            }
            return true;
        }

        private bool SetMatch2(out string reason, int time, object[] param)
        {
            if (MatchMode == MatchingAutoMode.Adaptive)
            {
                reason = string.Empty;
                return true;
            }
            // Same as SetMatch, but for the second capacitor's register 8204.
            double ret = Convert.ToDouble((string)param[0]);
            float capC2 = (float)ret;
            reason = $"Set RF match position c2 :{capC2}";
            if (capC2 <= 100 && capC2 >= 0)        // 限制C2位置范围在0到100之间
            {
                SendCmd(Mode.Write, 8204, (int)(capC2 * 10));
            }
            return true;
        }

        /// <summary>
        /// Takes C1 from the first parameter and C2 from the second, both as strings, and applies
        /// the range checks of SetMatchPosition.
        /// </summary>
        private bool SetMatchStopAuto(out string reason, int time, object[] param)
        {
            double c1, c2;
            c1 = Convert.ToDouble((string)param[0]);
            c2 = Convert.ToDouble((string)param[1]);
            return SetMatchPosition(c1, c2, out reason);
        }
    }
}
