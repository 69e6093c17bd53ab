/*
 * Drives a pendulum valve over a serial line with text commands made of a letter, a colon and a
 * payload, ending in CR LF. Callers and the polling Monitor loop build commands from lookup tables
 * keyed by Operation and place them on a queue. A background task started in the constructor
 * drains that queue to the port, pausing 100 ms between writes. Replies arrive on
 * OnPortDataChanged, which updates Pressure, Position, IsOpen, Status and the PID values that
 * DeviceData and the DATA subscriptions publish. Initialize must run before Monitor does anything,
 * and open or setpoint commands must first pass interlock checks against the chamber's turbo pump
 * and pressures.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading.Tasks;
using System.Diagnostics;
using Torrozo.Core.RT.Device;
using Venus_Core;
using Torrozo.Core.RT.DataCenter;
using MECF.Framework.Common.CommonData.DeviceData;
using MECF.Framework.Common.Communications;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.Event;
using MECF.Framework.Common.Equipment;
using Venus_RT.Modules;

namespace Venus_RT.Devices
{
    /// <summary>
    /// Every value this class exposes comes from the latest reply parsed on the serial callback.
    /// Commands are queued rather than written directly, so no method here waits for the valve to
    /// answer.
    /// </summary>
    internal class PendulumValve : Torrozo.Core.RT.Device.IDevice
    {
        /// <summary>
        /// Names the commands the class knows. An Operation can be sent only if it has an entry in
        /// one of the command tables. Invalid serves as the not-found marker when inquiry replies
        /// are matched back to an Operation.
        /// </summary>
        public enum Operation
        {
            SetPosition = 0,        //00B0 Set Position Setpoint        唯一可用的开阀命令
            GetPositionSP,          //00B1 Get Position Setpoint

            //无参数指令
            Hold,  //00B3 Set HOLD     阀门会处在上一次SetPosition的位置
            OpenValve, //04AA Open Valve //不会关闭PID，阀处在最大开位，只负责开口到最大开口位。 
            CloseValve,	//04AB Close Valve //关阀。

            //设置压力值指令可以开关阀，并进行PID控制压力
            SetPressure,          //00B2 Set Pressure Setpoint       非零时PID pressure 自动打开，打开阀门，否则PID无效
            GetPressureSP,          //00B4 Get Pressure Setpoint

            //查询命令
            GetAssembly,			//0000 Assembly Configuration (read only)  查询产品和固件版本信息：型号和固件版本
            GetPosition,            //0028 Actual Position                     获取阀门开口位置：  type:INT16， Short（短整型）	2	-32,768 ... +32,767
            GetPressure,            //0029 Actual Pressure
            GetSensor1Data,         //0040 Sensor 1 Detailed Status            获取混合压力模块0数据：[Actual Pressure, Pressure limit for learning, Internal pressure, Drift speed, Self test result]; Actual Pressure 0 ... 10000000 ppm Read actual pressure 
            GetSensor2Data,         //0041 Sensor 2 Detailed Status            获取混合压力模块1数据：[Actual Pressure, Pressure limit for learning, Internal pressure, Drift speed, Self test result]
            GetPressureCtrlStatus,  //0024 Pressure Control Status             获取压力控制状态：bit 0进度，1合格，2不合格，3误差足够小，4自动关阀开启，5手动关阀开启，6应急关阀开启，7断电强制开阀关闭
            GetDeviceStatus,        //0038 Device Status                       获取设备状态：[Position Mode, Synchronization, Position Status, Error, Warning, Batch]
            GetWarnings,            //0023 Warnings                            获取警告信息：入料气体故障
            GetSensorOffset,        //0030 Sensor Offset                       获取模块偏置信息：模块0，模块1，两个平均值
            GetSensor1Offset,       //0018 Sensor 1 Offset                     获取偏置信息：osition offset (in ppm) with respect to full range(0 ... +10000000).
            GetSensor2Offset,       //0019 Sensor 2 Offset	

            GetLearnStatus,         //0020 Learn Status
            GetLearnPressureLimit,	//0022 Learn Pressure Limit
            GetErrorStatus,			//0034 Error Status
            GetFatalErrorStatus,	//0032 Fatal Error Status
            GetThrottleCycleCounter,//0046 Throttle Cycle Counter
            GetIsolationCycleCounter,//0047 Isolation Cycle Counter
            GetPowerUpCounter,		//0048 Power Up Counter
            GetHardwareConfiguration, //0050 Hardware Configuration
            GetFirmwareConfiguration, //0052 Firmware Configuration
            GetIdentification,		//0053 Identification

            //设置参数命令
            SetAccessMode,          //01C4 Access Mode(write only，write only)  2 Access Mode Modbus 使用4个寄存器设置某种模式的值
            SetInterfaceConfiguration,//02C0
            SetValveConfiguration,  //040402：Valve Configuration bit 1 only, 0101 bit 0 只读
                                    //bit 1：Fail-safe closed − kuromaku에서는 모두 1로 Valve closed as fail-safe behavior(정지되면 밸브 닫힘)
            SetSensorConfiguration, //0102：Sensor Configuration  sensor0 和 sensor1 具体选择方式
            SetRangeConfiguration,  //02C1 Processing Range   Pressure Range [± ppm] 设置最大压力和最小压力
            SetZero,                //0117：Set Zero Position = Close Valve [Pwd] Set the valve closed for setting the position zero (close step only!), with confirmation of password.
            SetPressureAlignment,   //C60001：Set Pressure Alignment灵敏度配置 [Port Configuration, Pwd] 
                                    //espond with <cmd> followed by “O” if Pwd was correct. Respond with “E” if Pwd was incorrect.
            SetLearn,               //0103：Set Learn（x1010：KEEP VALVE POSITION，
                                    //x1001：INCREASE PRESSURE，
                                    //x1100：DECREASE PRESSURE） 开始Learn，a Learn（ incl. Pwd）
            DownloadLearnData,      //D00104E8：download learn（set Learn Pressure 1，Start Pressure 2，0 Device status，24 Data Length）
            UploadLearnData,        //U001
            SetPIDConfiguration,    //02BA PID Conf（Speed，P,I） (read/write)1~ 150 Integrator condition for preventing windup 设置P I
            GetPIDConfiguration,
            SetValveSpeed,          //0103V00nnnn Valve Speed  (write only) 0~9999 Valve opening/closing speed
            GetValveSpeed,

            Reset, //创建、Reset
            Invalid, //无效的参数指令

            SetP,
            SetI,
            GetP,
            GetI,
        }

        public string Module { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// Pressure is in the configured full-range units: a raw P reply is multiplied by
        /// PressureFullRange and divided by 1,000,000.
        /// </summary>
        public float Pressure { get; private set; }
        /// <summary>
        /// Position is the raw A reply divided by 100, so a reply of 4570 yields 45.7.
        /// </summary>
        public float Position { get; private set; }

        /// <summary>
        /// PValue and IValue are filled only from inquiry replies that start with i:02 and carry
        /// sub-code 04 or 05. They stay 0 until such a reply arrives.
        /// </summary>
        public float PValue = 0;
        public float IValue = 0;
        /// <summary>
        /// 状态字
        /// </summary>
        public string Status { get; private set; }

        /// <summary>
        /// An O reply or a status whose second character is 4 sets this true. A C reply or a status
        /// whose second character is 3 sets it false, and ClearDeviceValue also clears it while the
        /// port is disconnected.
        /// </summary>
        public bool IsOpen { get; private set; }

        /// <summary>
        /// Builds a fresh snapshot on every read. The valve counts as open if IsOpen is set or any
        /// nonzero position was reported, but position and both setpoints are shown as 0 unless
        /// IsOpen is true. For example, a reported position of 30 with IsOpen false shows as open
        /// with position 0.
        /// </summary>
        public MECF.Framework.Common.CommonData.DeviceData.AITPendulumValveData DeviceData
        {
            get => new MECF.Framework.Common.CommonData.DeviceData.AITPendulumValveData()
            {
                DeviceName = this.Name,
                Module = this.Module,
                Pressure = Pressure,
                IsOpen = IsOpen || Position > 0,
                Position = IsOpen ? Position : 0,
                PValue = PValue,
                IValue = IValue,
                PressureSetPoint = IsOpen ? m_PressureSetPoint : 0,
                PositionSetPoint = IsOpen ? m_PositionSetPoint : 0,
            };
        }
        #region Command declare
        /// <summary>
        /// Commands without a payload; SendCommand(op) appends CR LF to the string as is.
        /// _tryParseInqueryData also searches this table to map a reply's first four characters
        /// back to an Operation, so the longer PID read entries are handled by its separate i:02
        /// branch instead.
        /// </summary>
        private readonly Dictionary<Operation, string> _noneParaCommandOp = new Dictionary<Operation, string>()
        {
            {Operation.GetPositionSP,         "i:38" },
           
            //无参数指令
            {Operation.Hold,                  "H:"},
            {Operation.CloseValve,            "C:"},
            {Operation.OpenValve,             "O:"},

            {Operation.GetPressureSP,         "i:38" },

            {Operation.GetAssembly,           "i:76"},
            {Operation.GetPosition,           "A:" },
            {Operation.GetPressure,           "P:" },
            {Operation.GetSensor1Data,        "i:64" },
            {Operation.GetSensor2Data,        "i:65" },
            {Operation.GetPressureCtrlStatus, "i:36" },
            {Operation.GetDeviceStatus,       "i:30" },
            {Operation.GetWarnings,           "i:35" },
            {Operation.GetSensorOffset,       "i:62" },
            {Operation.GetSensor1Offset,      "i:60" },
            {Operation.GetSensor2Offset,      "i:61" },
            {Operation.GetLearnStatus,        "i:32" },
            {Operation.GetLearnPressureLimit, "i:34" },
            {Operation.GetErrorStatus,        "i:52" },
            {Operation.GetFatalErrorStatus,   "i:50" },
            {Operation.GetThrottleCycleCounter, "i:70" },
            {Operation.GetIsolationCycleCounter, "i:71" },
            {Operation.GetPowerUpCounter,      "i:72" },
            {Operation.GetHardwareConfiguration, "i:80" },
            {Operation.GetFirmwareConfiguration, "i:82" },
            {Operation.GetIdentification,     "i:83" },

            { Operation.GetP, "i:02B04" },
            { Operation.GetI, "i:02B05" },
        };

        /// <summary>
        /// Commands with one integer argument, filled in by string.Format. D6 and D8 pad to six or
        /// eight digits with leading zeros, so SetPosition with 4570 becomes R:004570 and
        /// SetPressure with 200000 becomes S:00200000. SetP and SetI use a plain {0} and send the
        /// number unpadded.
        /// </summary>
        private readonly Dictionary<Operation, string> _singleParaCommandOp = new Dictionary<Operation, string>()
        {
            { Operation.SetPosition,              "R:{0:D6}" },//设置阀门开口
            { Operation.SetPressure,              "S:{0:D8}"},//设置压力"I:
            { Operation.SetAccessMode,            "c:01{0:D2}"},//设置访问模式 改为9时表示用户自定义
            { Operation.SetInterfaceConfiguration, "s:20{0:D8}" },//设置接口配置 选择rs232
            { Operation.SetValveConfiguration,    "s:04{0:D2}000000" },//设置阀门配置    Fail-safe closed − kuromaku에서는 모두 1로 Valve closed as fail-safe
            { Operation.SetSensorConfiguration,   "s:01{0:D8}"},//Sensor Configuration                     sensor0 和 sensor1 具体选择方式
            { Operation.SetRangeConfiguration,    "s:21{0:D8}"},//设置压力范围，最大值和最小值之间的差，正负压力范围           0 ... 10,000,000     11       Full Range       [± ppm] »kuromaku«  2013.Jul.28
            { Operation.SetPressureAlignment,     "c:6002{0:D8}"},//设置压力灵敏度          Pressure Alignment     Pwd       Set pressure alignment

            { Operation.SetLearn,                 "L:{0:D8}"},//开始Learn，a Learn         0x1010 Learn, KEEP VALVE POSITION    0x1001 Learn, INCREASE PRESSURE   0x1100 Learn, DECREASE PRESSURE
            { Operation.UploadLearnData,          "u:{0:D3}"},
            { Operation.SetPIDConfiguration,      "s:02{0:D8}"},//设置P I  PID Configuration   Integrator
            { Operation.SetValveSpeed,            "V:00{0:D4}"} ,//设置阀开合速度(write only) 0~9999 Valve opening/closing speed
            { Operation.SetP,                     "s:02B04{0}"} ,
            { Operation.SetI,                     "s:02B05{0}"}
        };

        //1 command with status and 2 integer number
        private readonly Dictionary<Operation, string> _twoParaCommandOp = new Dictionary<Operation, string>()
        {
            { Operation.DownloadLearnData, "d:{0:D3}{1:D8}" },
        };
        #endregion

        #region Error code
        /// <summary>
        /// Maps the code after E: in an error reply to a message. A code missing from this table
        /// makes the lookup throw, and the catch in OnPortDataChanged turns that into a generic
        /// alarm that includes the raw reply.
        /// </summary>
        private readonly Dictionary<string, string> _deviceError = new Dictionary<string, string>()
        {
            {"000001", "Parity error" },
            {"000002", "Input buffer overflow (to many characters) " },
            {"000003", "Framing error (data length, number of stop bits)" },
            {"000010", "<CR> or <LF> missing" },
            {"000011", ": missing" },
            {"000012", "Invalid number of characters (between : and [CR][LF])" },
            {"000020", "Unknown command" },
            {"000021", "Unknown command" },
            {"000022", "Invalid value" },
            {"000023", "Invalid value" },
            {"000030", "Value out of range" },
            {"000041", "Command not applicable for hardware configuration" },
            {"000060", "ZERO disabled" },
            {"000080", "Command not accepted due to local operation" },
            {"000082", "Command not accepted due to synchronization, CLOSED or OPEN by digital input, safety mode or fatal error" },

        };
        #endregion

        /// <summary>
        /// Appended to every outgoing command and given to the serial port as its line delimiter.
        /// </summary>
        private readonly string EOF = "\r\n";
        /// <summary>
        /// Minimum gap in milliseconds between the polling queries that Monitor sends.
        /// </summary>
        private readonly int _readInterval = 150;
        /// <summary>
        /// Scale between the percent position used by callers and the device's integer position:
        /// 45.7 percent is sent as 4570.
        /// </summary>
        private readonly int _position_unit = 100;
        /// <summary>
        /// Default only; the constructor replaces it with the module's PressureFullRange setting.
        /// That setting is the pressure that a raw reading of 1,000,000 maps to.
        /// </summary>
        private readonly float _pressure_ful_range = 500;
        /// <summary>
        /// This limit and the next two are also replaced from configuration in the constructor, and
        /// all three are compared in _CheckStatus.
        /// </summary>
        private readonly int _foreLinePressureLimit = 750;
        private readonly int _chamberPressureLimit = 600;
        private readonly int _turboPumpSpeedLimit = 100;

        /// <summary>
        /// Restarted by Initialize and after each query, so Monitor measures the time since the
        /// last poll.
        /// </summary>
        private Stopwatch _queryWatch = new Stopwatch();
        /// <summary>
        /// Last alarm and warning texts, kept so that a message identical to the one just posted is
        /// not posted again.
        /// </summary>
        private string _lastAlarmString = string.Empty;
        private string _lastWarningString = string.Empty;

        private readonly AsyncSerialPort _serial;

        /// <summary>
        /// Outgoing command queue. The SendCommand overloads and _sendCmd add to it, and the writer
        /// task started in the constructor is its single consumer, so commands reach the port in
        /// the order they were queued.
        /// </summary>
        private BlockingCollection<string> blockingCollection = new BlockingCollection<string>();

        /// <summary>
        /// Polled round robin by Monitor; with three entries and a 150 ms interval, each one is
        /// requested again about every 450 ms or more.
        /// </summary>
        private PendulumValve.Operation[] _querys = new[]
        {
            PendulumValve.Operation.GetPressure,
            PendulumValve.Operation.GetPosition, //Position的查询比较频繁，因为需要让阅读日志时看得清晰
            PendulumValve.Operation.GetDeviceStatus,
        };

        /// <summary>
        /// Running count of polls, taken modulo the query count to pick the next entry.
        /// </summary>
        private int _queryFlag = 0;

        /// <summary>
        /// Reads the port name and limits from the module's configuration and starts the writer
        /// task. The port itself is opened later, in Initialize.
        /// </summary>
        public PendulumValve(ModuleName mod, PressureType pressureType)
        {
            Name = VenusDevice.PENDULUM_VALVE.ToString();
            Module = mod.ToString();

            string port = SC.GetStringValue($"{mod}.PendulumValve.Port");
            // 9600 baud, 8 data bits, no parity and one stop bit, with CR LF as the line
            // delimiter.
            _serial = new AsyncSerialPort(port, 9600, 8, Parity.None, StopBits.One, EOF, true);
            _pressure_ful_range = SC.GetValue<int>($"{mod}.PendulumValve.PressureFullRange");
            _foreLinePressureLimit = SC.GetValue<int>($"{mod}.PendulumValve.ForelinePressureLimit");
            _chamberPressureLimit = SC.GetValue<int>($"{mod}.PendulumValve.ChamberPressureLimit");
            _turboPumpSpeedLimit = SC.GetValue<int>($"{mod}.PendulumValve.TurboPumpSpeedLimit");
            IsOpen = false;

            // Background writer: takes each queued command in order, writes it, then waits 100 ms
            // before the next so that commands are spaced on the line. While the queue is empty,
            // it blocks waiting for the next item.
            Task.Run(() =>
            {
                foreach (var item in blockingCollection.GetConsumingEnumerable())
                {
                    _serial?.Write(item);
                    System.Threading.Thread.Sleep(100);
                }
            });

            // Used only as the unit text in interlock log messages.
            m_PressureType = pressureType;
        }
        /// <summary>
        /// Last setpoints passed to SetPressure and SetPosition. They are recorded when the command
        /// is queued, not when the device confirms it.
        /// </summary>
        private float m_PressureSetPoint = 0.0f;
        private float m_PositionSetPoint = 0.0f;
        /// <summary>
        /// Registers the published values first, then opens the port. On failure it raises an alarm
        /// and returns false without hooking the reply handlers or starting the stopwatch. Because
        /// the stopwatch then stays at zero, Monitor never queues a query.
        /// </summary>
        public bool Initialize()
        {
            DATA.Subscribe($"{Module}.{Name}.DeviceData", () => { return DeviceData; });
            DATA.Subscribe($"{Module}.{Name}.Position", () => this.Position);
            DATA.Subscribe($"{Module}.{Name}.Pressure", () => this.Pressure);
            DATA.Subscribe($"{Module}.{Name}.PressureSetPoint", () => this.m_PressureSetPoint);
            DATA.Subscribe($"{Module}.{Name}.PositionSetPoint", () => this.m_PositionSetPoint);
            
            DATA.Subscribe($"{Module}.{Name}.IsOpen", () => this.IsOpen);
            if (!_serial.Open())
            {
                _noRepeatAlarm("Pendulum Valve 串口无法打开");
                return false;
            }

            _serial.OnDataChanged += OnPortDataChanged;
            _serial.OnErrorHappened += OnErrorOccurred;
            _queryWatch.Restart();
            return true;
        }

        /// <summary>
        /// Called cyclically. Once more than 150 ms have passed, it queues the next status query
        /// and restarts the timer; the reply is handled later in OnPortDataChanged.
        /// </summary>
        public void Monitor()
        {
            if (_queryWatch.ElapsedMilliseconds > _readInterval && _querys.Length != 0)
            {
                // Example: counts 0, 1, 2 and 3 pick GetPressure, GetPosition, GetDeviceStatus,
                // then GetPressure again.
                SendCommand(_querys[_queryFlag++ % _querys.Length]);
                _queryWatch.Restart();
            }
        }

        public void Reset()
        {
        }

        /// <summary>
        /// Sends close only if the valve was last reported open, and then closes the port.
        /// </summary>
        public void Terminate()
        {
            // Closing is written directly to the port so it is sent before the port closes.
            if(IsOpen)
            _serial?.Write(_noneParaCommandOp[Operation.CloseValve] + EOF);
            _serial?.Close();
        }
        private PressureType m_PressureType;

        #region serial data received
        /// <summary>
        /// Port errors are raised as alarms, and an immediate repeat of the same text is
        /// suppressed.
        /// </summary>
        private void OnErrorOccurred(string obj)
        {
            _noRepeatAlarm($"[{Module}] VAT Pendulum Valve error: [{obj}]");
        }

        /// <summary>
        /// Parses one reply line. The text before the first colon selects the handler and the text
        /// after it is the value. Any exception, such as one from a missing colon or an unknown
        /// error code, is caught and raised as an alarm together with the raw data.
        /// </summary>
        private void OnPortDataChanged(string obj)
        {
            if (string.IsNullOrEmpty(obj))
            {
                _noRepeatAlarm($"VAT Pendulum Valve receive empty message");
                return;
            }

            try
            {
                // TrimEnd strips trailing whitespace such as CR LF before splitting, so P:00200000
                // splits into P and 00200000.
                string[] data_parts = obj.TrimEnd().Split(':');
                switch (data_parts[0])
                {
                    // _noneParaCommandOp
                    case "P":
                        {
                            // A reading that does not parse is ignored and the previous Pressure
                            // is kept. With a full range of 500, a reading of 200000 gives 100.
                            if (!double.TryParse(data_parts[1], out var number))
                                break;

                            //Pressure
                            Pressure = Convert.ToSingle(number) * _pressure_ful_range / 1000000.0f;
                            break;
                        }

                    case "A":
                        // A value that does not parse leaves Position unchanged; 4570 becomes
                        // 45.7.
                        if (!float.TryParse(data_parts[1], out var position))
                            break;

                        Position = position / _position_unit;
                        //Position
                        break;

                    // _noneParaCommandOp, _singleParaCommandOp, _twoParaCommandOp
                    case "i":
                        // The untrimmed line is passed on, because the inquiry parser locates
                        // values by fixed character offsets.
                        _tryParseInqueryData(obj);
                        break;

                    // _noneParaCommandOp
                    case "C":
                        // C and O are the echoes of the close and open commands. Apart from device
                        // status, they are the only replies that change IsOpen.
                        IsOpen = false;
                        break;

                    case "O":
                        IsOpen = true;
                        break;

                    case "E":
                        // The code after E: selects the message from _deviceError.
                        _noRepeatAlarm($"[{Module}] VAT Pendulum Valve device error: {_deviceError[data_parts[1]]}");
                        break;

                    // _noneParaCommandOp
                    case "H":
                        // Acknowledgements of hold, position and pressure commands carry nothing
                        // that is stored.
                        break;

                    // _singleParaCommandOp, _twoParaCommandOp
                    case "R":
                        break;

                    // _singleParaCommandOp
                    case "S":
                        break;

                    // Any other leading text is reported with the whole line.
                    default:
                        _noRepeatAlarm("VAT Pendulum Valve: unrecognized received data: " + obj);
                        break;
                }

            }
            catch (Exception ex)
            {
                _noRepeatAlarm($"[{Module}] VAT Pendulum Valve error: [{ex.Message}], Data: {obj}");
            }
        }
        #endregion

        #region methods
        /// <summary>
        /// 设置阀门的位置0-100
        /// </summary>
        /// <param name="postion"></param>
        /// <returns></returns>
        public bool SetPosition(float postion)
        {
            // The percent is rounded to one decimal and scaled by 100 before sending, so 45.67
            // becomes 45.7 and is queued as R:004570. Returns false without sending when
            // _CheckStatus fails; true only means the command was queued.
            if (_CheckStatus(true))
            {
               
                // The setpoint is stored unrounded.
                m_PositionSetPoint = postion;
                float data1 = (float)Math.Round(postion, 1);
                return SendCommand(Operation.SetPosition, (int)(data1 * _position_unit));
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// 设置压力
        /// </summary>
        /// <param name="pressure"></param>
        /// <returns></returns>
        public bool SetPressure(float pressure)
        {
            // Converts to the device's raw scale, the inverse of the P reply conversion: with a
            // full range of 500, a setpoint of 100 gives 200000 and is queued as S:00200000.
            if (_CheckStatus(true))
            {
                m_PressureSetPoint = pressure;
                return SendCommand(Operation.SetPressure, Convert.ToInt32(pressure * 1000000 / _pressure_ful_range));
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Needs no interlock check and returns true once the command is queued.
        /// </summary>
        public bool Hold()
        {
            return SendCommand(Operation.Hold);
        }


        /// <summary>
        /// 打开关闭阀门阀门位置不变
        /// </summary>
        /// <param name="on"></param>
        /// <returns></returns>
        public bool TurnValve(bool on)
        {
            // Closing skips every interlock. Opening must pass the same checks as a setpoint
            // change, including the turbo pump speed check.
            if (!on)//关闭阀门操作不受限制
                return SendCommand(on ? PendulumValve.Operation.OpenValve : PendulumValve.Operation.CloseValve);
            else
            {
                if (_CheckStatus(on))
                    return SendCommand(on ? PendulumValve.Operation.OpenValve : PendulumValve.Operation.CloseValve);
                else
                    return false;
            }
        }


        /// <summary>
        /// Interlock check run before opening the valve or changing a setpoint; bTurnOn adds the
        /// checks that apply only when the valve is about to open. Checks run in order and the
        /// first failure returns false: device status error, turbo not at speed, foreline pressure,
        /// chamber pressure together with turbo speed, and turbo running with the isolation valve
        /// closed.
        /// </summary>
        private bool _CheckStatus(bool bTurnOn = false)
        {
            // In simulation, a per-device NoCheck setting skips all checks.
            if (RtInstance.ConfigType == ConfigType.SIM && SC.GetValue<bool>($"{Module}.{Name}.NoCheck"))
                return true;

            //当设别本身错误状态时，不打开阀门，不设置阀门位置
            if (Status != null && Status[1] == 'E')
            {
                // Status holds the eight status characters from the last polled status reply. An E
                // in its second position blocks every caller of this check.
                _noRepeatAlarm("PendulumValve is error status, can do turn on/off operation.");
                return false;
            }

            // The chamber device registered under the same module name supplies the turbo and
            // pressure readings.
            var chamber = DEVICE.GetDevice<JetPMBase>(this.Module);
            if (bTurnOn && chamber.IsTurboPumpAtSpeed == false)
            {
                _noRepeatAlarm("Turbo Pump not at speed, can not turn on pendulum valve.");
                return false;
            }
            //low pump limit 
            if (chamber.ForelinePressure > _foreLinePressureLimit)
            {
                // The foreline limit applies whether or not the valve is being opened. This
                // failure and the ones below are only logged, not raised as alarms.
                LOG.Write(eEvent.ERR_PENDULUM, this.Module, $"Foreline Pressure:{chamber.ForelinePressure} is higher than {_foreLinePressureLimit}{this.m_PressureType}, can not turn on pendulum valve.");
                return false;
            }
            //High huck im 
            if (chamber.ChamberPressure > _chamberPressureLimit && chamber.TurboPumpSpeed > _turboPumpSpeedLimit)
            {
                // Blocks only when both readings exceed their limits, so high chamber pressure
                // with a slow turbo still passes.
                LOG.Write(eEvent.ERR_PENDULUM, this.Module,
                    $"Chamber Pressure:{chamber.ChamberPressure} is higher than {_chamberPressureLimit}{this.m_PressureType} and Chamber.TurboPumpSpeed is higher than {_turboPumpSpeedLimit}, can not turn on pendulum valve.");
                return false;
            }
            // Only an open request is refused here; with bTurnOn false this branch never blocks.
            if (chamber.IsTurboPumpRunning == true && !chamber.IsISOOpen && bTurnOn)
            {
                LOG.Write(eEvent.ERR_LOADLOCK, this.Module, $"Chamber TurboPumpingvalve is not open, can not turn on pendulum valve.");
                return false;
            }
            else
            {
                return true;
            }
        }
        #endregion

        #region Sender

        /// <summary>
        /// Returns the result of the port's own reconnect.
        /// </summary>
        public bool ReConnect() //启动是断开连接时PendulumValve的反应就变好了
        {
            return _serial.ReConnect();
        }

        /// <summary>
        /// Clears the open flag and position while the port is disconnected, so published data does
        /// not keep the last values.
        /// </summary>
        private void ClearDeviceValue()
        {
            if (!_serial.IsConnected)
            {
                IsOpen = false;
                Position = 0;
            }
        }
        /// <summary>
        /// Queues a command from the no-argument table and returns true. An Operation missing from
        /// that table returns false with no alarm, unlike the one-argument overload.
        /// </summary>
        private bool SendCommand(PendulumValve.Operation op)
        {
            if (_noneParaCommandOp.ContainsKey(op))
            {
                blockingCollection.Add(_noneParaCommandOp[op] + EOF);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only the one-argument table is searched, so an Operation from another table raises the
        /// alarm and returns false.
        /// </summary>
        private bool SendCommand(Operation op, int data)
        {
            if (_singleParaCommandOp.ContainsKey(op))
            {
                string cmd = string.Format(_singleParaCommandOp[op], data) + EOF;
                blockingCollection.Add(cmd);

                return true;
            }
            else
                _noRepeatAlarm("This VAT Pendulum Valve command need 1 data");

            return false;
        }
        /// <summary>
        /// Queues the string as is, so the caller must include the CR LF terminator.
        /// </summary>
        private bool _sendCmd(string cmd)
        {
            blockingCollection.Add(cmd);
            return true;
        }
        #endregion

        #region Alarm and Warning
        /// <summary>
        /// Posts to both the log and the alarm list only when the text differs from the previous
        /// alarm, so a fault reported on every poll appears once. After a different alarm is
        /// posted, the first one would be posted again.
        /// </summary>
        void _noRepeatAlarm(string alarm)
        {
            if (_lastAlarmString != alarm)
            {
                _lastAlarmString = alarm;
                LOG.Write(eEvent.ERR_LOADLOCK, ModuleHelper.Converter(Module), alarm);
                EV.PostAlarmLog(this.Module, alarm);
            }
        }
        /// <summary>
        /// Same suppression for warnings, tracked separately from alarms.
        /// </summary>
        void _noRepeatWarning(string warning)
        {
            if (_lastWarningString != warning)
            {
                _lastWarningString = warning;
                LOG.Write(eEvent.WARN_PENDULUM, ModuleHelper.Converter(Module), warning);
                EV.PostWarningLog(this.Module, warning);
            }
        }
        #endregion

        #region Data transmission

        /// <summary>
        /// Handles i replies. PID replies are recognised by their i:02 prefix and read at fixed
        /// offsets; other replies are matched by their first four characters against the
        /// no-argument table. Only the device status reply changes state here, and the setpoint
        /// replies are read but not stored. Returns false only when the code matches no entry.
        /// </summary>
        private bool _tryParseInqueryData(string data)
        {
            string command = data.Substring(0, 4);
            if (command == "i:02")//查询PID值
            {
                // For a line that starts with i:02B04, characters 5 and 6 give 04 for P or 05 for
                // I. The value is taken from index 7 up to, but not including, the last two
                // characters. If it does not parse, TryParse yields 0 and the field is set to 0.
                string para = data.Substring(5, 2);
                if (para == "04")
                {
                    float dataValue;
                    float.TryParse(data.Substring(7, data.Length - 9), out dataValue);
                    PValue = dataValue;
                    return true;
                }
                else if (para == "05")
                {
                    float dataValue;
                    float.TryParse(data.Substring(7, data.Length - 9), out dataValue);
                    IValue = dataValue;
                    return true;
                }
                return true;
            }

            // Stays Invalid unless a table string equals the four-character code; when several
            // entries share a string, the first one enumerated wins.
            var hitOperation = Operation.Invalid;
            foreach (var item in _noneParaCommandOp)
            {
                if (item.Value == command)
                {
                    hitOperation = item.Key;
                    break;
                }
            }

            if (hitOperation == Operation.Invalid)
                return false;

            switch (hitOperation)
            {
                case Operation.GetPositionSP:
                    {
                        string strPosition = data.Substring(4, 8);
                        break;
                    }

                case Operation.GetPressureSP:
                    {
                        string strPressure = data.Substring(4, 8);
                        break;
                    }

                // Status keeps the eight characters after the four-character code. The checks are
                // ordered: an E at index 1 raises an alarm, otherwise a 1 at index 3 raises a
                // warning. Only if neither holds does index 1 decide IsOpen, with 3 meaning closed
                // and 4 meaning open; any other value leaves IsOpen unchanged.
                case Operation.GetDeviceStatus:
                    {
                        Status = data.Substring(4, 8);
                        //00 Position Mode 0-3 0000:CLOSED 0001:OPEN 0010:VARIABLE POSITION 0011:POSITION LOCKED
                        //01 Synchronization 0-3 0000:INTERLOCKED 0001:SYNCHRONIZED 0010:RESERVED 0011:FORCE INTERLOCK
                        //02 Position Status 0-3 0000:CLOSED 0001:OPEN 0010:MOVING 0011:UNDEFINED
                        //03 Error 0, 5-7 0 No Error 1 Error 5 Safety mode – system error 6 Safety mode – user configuration 7 Safety mode – forced interlocked
                        //04 Warning N/A 0 No warning 1 Warning present
                        //05 Batch N/A

                        //00 0000 0000 0000 0000 XXXXX 000XXXXXXXX
                        //00 3107 0000 0100 0000 31 220 00000000

                        if (Status[1] == 'E')
                        {
                            _noRepeatAlarm($"Device Status error:{Status}");
                            return true;
                        }
                        else if (Status[3] == '1')
                        {
                            _noRepeatWarning($"Device Warning Present:{Status}");
                            return true;
                        }
                        else if (Status[1] == '3')
                        {
                            IsOpen = false;
                            return true;
                        }
                        else if (Status[1] == '4')
                        {
                            IsOpen = true;//TMP阀门状态先假设为开。
                            return true;
                        }
                    }
                    break;
            }

            return true;
        }
        #endregion
    }
}
