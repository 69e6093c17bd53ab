/*
 * Drives one SMC chiller over a Modbus ASCII serial link. Initialize opens the port and hooks the
 * receive and error handlers. After that, each Monitor call queues a read of eleven holding
 * registers every 500 ms and turns the latest decoded flags into an ON, OFF or ERROR state, alarm
 * log entries and a tolerance check. Outgoing frames go into a blocking queue that a background
 * task drains one frame at a time with a 500 ms pause, so set-point and on/off writes share that
 * pacing with the polls. OnPortDataChanged parses replies into the feedback temperature and the
 * status and alarm bit arrays that Monitor reads.
 */
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using MECF.Framework.Common;
using MECF.Framework.Common.Communications;
using MECF.Framework.Common.Device.Bases;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.Utilities;
using System;
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Threading.Tasks;
using Torrozo.Core.RT.Tolerance;
using Venus_Core;

namespace Venus_RT.Devices
{
    internal class SMCChiller : ChillerBase
    {
        /// <summary>
        /// Monitor rewrites this on every cycle from the status and alarm bits, so values set by
        /// Initialize or ReConnect last only until the next Monitor call.
        /// </summary>
        public SMCChillerState StatusSMC { get; set; }
        /// <summary>
        /// Fills the text and the severity flag for each alarm bit index. Index k matches bit k of
        /// register 5, index 16+k bit k of register 6, and index 32+k bit k of register 7.
        /// Initialize must call this before Monitor logs any alarm.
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
            AlarmMsg[15] = "Refrigerant circuit pressure (low pressure side) rise";
            AlarmMsg[16] = "Refrigerant circuit pressure (low pressure side) drop";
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
            AlarmMsg[27] = "Maintenance of pump";
            AlarmMsg[28] = "Maintenance of fan motor";
            AlarmMsg[29] = "Maintenance of compressor";
            AlarmMsg[30] = "Contact input 1 signal detection alarm";
            AlarmMsg[31] = "Contact input 2 signal detection alarm";
            AlarmMsg[32] = "Water leakage";
            AlarmMsg[33] = "Electric resistivity/conductivity level rise";
            AlarmMsg[34] = "Electric resistivity/conductivity level drop";
            AlarmMsg[35] = "Electric resistivity/conductivity sensor error";

            // Bits marked here are logged as errors when they rise. Every bit not listed is logged
            // as a warning.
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

        private readonly AsyncSerialPort _serial;
        private readonly DeviceTimer _timerQueryStatus = new DeviceTimer();
        /// <summary>
        /// Status bits 0-15 come from register 4 and bits 16-31 from register 9. Monitor reads bit
        /// 0 as the run state.
        /// </summary>
        private bool[] Statusflag = new bool[32];
        private bool[] LastStatusflag = new bool[32];
        /// <summary>
        /// Alarm bits 0-47, filled from registers 5, 6 and 7 in sixteen-bit blocks. LastAlarmflag
        /// keeps the previous cycle's values so that only rising edges are logged.
        /// </summary>
        private bool[] Alarmflag = new bool[48];
        private bool[] LastAlarmflag = new bool[48];
        private string[] AlarmMsg = new string[48];
        private bool[] NeedToStop = new bool[48];
        /// <summary>
        /// The constructor replaces this initializer value with the port read from configuration.
        /// </summary>
        private readonly string _PortNum = "COM92";
        /// <summary>
        /// Holds complete frames (colon, payload, LRC, CRLF) that the writer task started in the
        /// constructor consumes.
        /// </summary>
        private BlockingCollection<string> blockingCollection = new BlockingCollection<string>();
        private ToleranceChecker _toleranceChecker = new ToleranceChecker();
        public double SetPointLimitMax
        {
            get { return _scSetPointLimitMax; }
        }
        public double SetPointLimitMin
        {
            get { return _scSetPointLimitMin; }
        }

        /// <summary>
        /// Reads the port, limits and chamber type once, so later configuration changes to them
        /// take effect only on a new instance. The three tolerance items are kept as config item
        /// objects, and Monitor reads their values on every call.
        /// </summary>
        public SMCChiller(ModuleName mod, string name)
                : base(mod.ToString(), name, name, "")
        {
            _PortNum = SC.GetStringValue($"{mod}.{Name}.Port");
            _scSetPointLimitMax = SC.GetValue<double>(Module + "." + Name + ".SetPointLimitMax");
            _scSetPointLimitMin = SC.GetValue<double>(Module + "." + Name + ".SetPointLimitMin");
            StatusSMC = SMCChillerState.Unknown;
            _scEnableAlarm = SC.GetConfigItem(Module + "." + Name + ".EnableToleranceAlarm");
            _scAlarmRange = SC.GetConfigItem(Module + "." + Name + ".ToleranceAlarmRange");
            _scAlarmTime = SC.GetConfigItem(Module + "." + Name + ".ToleranceAlarmTime");
            // 9600 baud, 7 data bits, even parity, one stop bit and CRLF-terminated lines: the
            // Modbus ASCII framing that OnPortDataChanged parses.
            _serial = new AsyncSerialPort(_PortNum, 9600, 7, Parity.Even, StopBits.One, "\r\n", true);
            jetChamber = (JetChamber)SC.GetValue<int>(Module + ".ChamberType");
            // The writer task blocks on the queue and keeps running for the object's lifetime. The
            // sleep after each write keeps consecutive frames at least CHK_ST_INTERVAL apart.
            Task.Run(() =>
            {
                foreach (var item in blockingCollection.GetConsumingEnumerable())
                {
                    _serial?.Write(item);
                    System.Threading.Thread.Sleep(SMCChiller.CHK_ST_INTERVAL);
                }
            });
        }

        /// <summary>
        /// Alarm texts are set even when the port fails to open. The handlers are hooked and the
        /// poll timer started only after a successful open.
        /// </summary>
        public override bool Initialize()
        {
            base.Initialize();
            SetAlarmMsg();
            if (!_serial.Open())
            {
                StatusSMC = SMCChillerState.Disconnected;
                LOG.Write(eEvent.ERR_CHAMBER, Module, "SMC Chiller串口无法打开");
                return false;
            }
            else
            {
                StatusSMC = SMCChillerState.Connected;
                _serial.OnDataChanged += OnPortDataChanged;
                _serial.OnErrorHappened += OnErrorOccurred;
                _timerQueryStatus.Start(CHK_ST_INTERVAL);
                return true;
            }
        }

        /// <summary>
        /// Parses one reply line. A reply is used only if its LRC matches, its function code is 03
        /// and its byte count is hex 16 (22 bytes, eleven registers); any other line is dropped.
        /// Exceptions from short or malformed lines are caught and logged.
        /// </summary>
        private void OnPortDataChanged(string obj)
        {
            try
            {
                // In simulator mode the reply content is ignored. The unit reads as running, and
                // the feedback copies the set point when the set point lies between the minimum
                // and half the maximum limit.
                if (SC.GetValue<bool>("System.IsSimulatorMode"))
                {
                    Statusflag[0] = true;
                    if ((_controlTcSetPoint <= SetPointLimitMax / 2) && (_controlTcSetPoint >= SetPointLimitMin))
                    {
                        _controlTcFeedback = _controlTcSetPoint;
                    }
                    return;
                }
                if (string.IsNullOrEmpty(obj))
                {
                    LOG.Write(eEvent.ERR_CHAMBER, Module, $"[{Module}] smc chiller message IsNullOrEmpty");
                    return;
                }
                // Only the text before the first CR or LF is parsed.
                string[] strData = obj.Split(new char[] { '\r', '\n' });
                string strInstruction = strData[0];
                //check LRC
                byte lrc = ModbusUtility.CalculateLrc(ModbusUtility.HexToBytes(strInstruction.Substring(1, strInstruction.Length - 3)));
                if (lrc.ToString("X2") != strInstruction.Substring(strInstruction.Length - 2))
                {
                    LOG.Write(eEvent.ERR_CHAMBER, Module, $"[{Module}] smc chiller message LRC check error");
                    return;
                }
                // Characters 1-2 are the address, which is not checked here; 3-4 are the function
                // code and 5-6 the byte count. Register data starts at index 7.
                string strRSB = strInstruction.Substring(3, 2);
                if (strRSB != "03" || strInstruction.Substring(5, 2) != "16")
                {
                    return;
                }
                //有效指令 共11个数据 每个数据4字节
                for (int i = 0; i < 11; i++)
                {
                    // Register i occupies four hex characters starting at 7+4i. The inner loop
                    // sums the digits by place value, e.g. '00C8' gives 12*16 + 8 = 200.
                    string strData1 = strInstruction.Substring(4 * i + 7, 4);
                    int iData1 = 0;
                    for (int j = 3; j > -1; j--)
                    {
                        iData1 += Convert.ToInt32(strData1.Substring(j, 1), 16) * (int)Math.Pow(16, 3 - j);
                    }
                    switch (i)
                    {
                        case 0:
                            // Register 0 is a signed value in tenths of a degree. For example,
                            // 'FF9C' is 65436, which is above 32767, so it becomes -100 and the
                            // feedback -10.0.
                            if (iData1 > 32767)
                            {
                                iData1 = iData1 - 65536;
                            }
                            _controlTcFeedback = iData1 / 10.0f;
                            break;
                        case 4:
                            // Bit k of register 4 becomes status bit k.
                            for (int k = 0; k < 16; k++)
                            {
                                Statusflag[k] = Convert.ToBoolean((int)Math.Pow(2, k) & iData1);
                            }
                            break;
                        case 5:
                            for (int k = 0; k < 16; k++)
                            {
                                Alarmflag[k] = Convert.ToBoolean((int)Math.Pow(2, k) & iData1);
                            }
                            break;
                        case 6:
                            for (int k = 16; k < 32; k++)
                            {
                                Alarmflag[k] = Convert.ToBoolean((int)Math.Pow(2, k - 16) & iData1);
                            }
                            break;
                        case 7:
                            for (int k = 32; k < 48; k++)
                            {
                                Alarmflag[k] = Convert.ToBoolean((int)Math.Pow(2, k - 32) & iData1);
                            }
                            break;
                        case 9:
                            for (int k = 16; k < 32; k++)
                            {
                                Statusflag[k] = Convert.ToBoolean((int)Math.Pow(2, k - 16) & iData1);
                            }
                            break;
                        // Registers 1-3, 8 and 10 are read but not decoded.
                        default:
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                LOG.Write(eEvent.ERR_CHAMBER, Module, $"[{Module}] smc chiller error: [" + e.Message + "]");
            }
        }

        /// <summary>
        /// ERROR set here lasts until Monitor maps the state again on its next cycle; polling
        /// continues while in ERROR so alarm bits and feedback keep refreshing.
        /// </summary>
        private void OnErrorOccurred(string obj)
        {
            StatusSMC = SMCChillerState.ERROR;
            LOG.Write(eEvent.ERR_CHAMBER, Module, $"[{Module}] smc chiller error: [" + obj + "]");
        }

        /// <summary>
        /// Queues a poll when the timer expires, then derives the state from whatever the last
        /// parsed reply left in the flag arrays. This poll's answer is used only on a later cycle.
        /// </summary>
        public override void Monitor()
        {
            try
            {
                if (_timerQueryStatus.IsTimeout())
                {
                    // Address 01, function 03, start register 0000, count 000B: reads the eleven
                    // registers that OnPortDataChanged decodes.
                    SendCmd("01030000000B");
                    _timerQueryStatus.Start(CHK_ST_INTERVAL);
                }
                // The run state is set first so that any active alarm in the loop below can
                // override it with ERROR.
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
                //报警处理
                for (int i = 0; i < 48; i++)
                {
                    // Any alarm bit that is set, whether new or held, puts the state at ERROR for
                    // this cycle.
                    if (Alarmflag[i] == true)
                    {
                        StatusSMC = SMCChillerState.ERROR;
                    }
                    // Only a false-to-true change is logged, so a held alarm is reported once
                    // until it clears and rises again. NeedToStop chooses error or warning.
                    if (Alarmflag[i] == true && LastAlarmflag[i] == false)
                    {
                        if (NeedToStop[i] == true)
                        {
                            LOG.Write(eEvent.ERR_CHAMBER, Module, AlarmMsg[i]);
                        }
                        else
                        {
                            LOG.Write(eEvent.WARN_CHAMBER, Module, AlarmMsg[i]);
                        }
                    }
                    LastAlarmflag[i] = Alarmflag[i];
                }
                // The tolerance check runs only while the unit reports running and the enable item
                // is set. Otherwise the checker is reset through RST.
                if (this.IsRunning && _scEnableAlarm != null && _scEnableAlarm.BoolValue)
                {
                    double range = _scAlarmRange.DoubleValue;
                    int seconds = _scAlarmTime.IntValue;
                    // The band is the set point plus or minus the absolute range. For example, set
                    // point 20 with range -2 gives 18 to 22.
                    _toleranceChecker.Monitor(_controlTcFeedback, _controlTcSetPoint - Math.Abs(range), _controlTcSetPoint + Math.Abs(range), seconds);
                    if (_toleranceChecker.Trig)
                    {
                        LOG.Write(eEvent.ERR_CHAMBER, Module, $"{Display} temperature out of tolerance in {seconds:0} seconds");
                    }
                }
                else
                {
                    _toleranceChecker.RST = true;
                }
            }
            catch (Exception e)
            {
                LOG.Write(eEvent.ERR_CHAMBER, Module, e.ToString());
            }
        }
        
        /// <summary>
        /// Frames a hex payload as Modbus ASCII (colon, payload, two-digit LRC over the payload
        /// bytes, CRLF) and queues it for the writer task. Nothing is written on the calling
        /// thread.
        /// </summary>
        private void SendCmd(string str)
        {
            blockingCollection.Add(":" + str + ModbusUtility.CalculateLrc(ModbusUtility.HexToBytes(str)).ToString("X2") + "\r\n");
        }

        public override void Reset()
        {
        }

        public override void Terminate()
        {
            _serial?.Close();
        }

        /// <summary>
        /// Writes register 000B with function 06, holding the set point minus offset in tenths of a
        /// degree. For example, value 20 with offset 0.5 gives 195, sent as '00C3'. Convert.ToInt16
        /// rounds to the nearest integer and throws outside the Int16 range.
        /// </summary>
        public override void SetChillerTemp(float value, float offset)
        {
            int temp1 = Convert.ToInt16((value - offset) * 10f);
            if (temp1 >= 0)
            {
                SendCmd("0106000B" + temp1.ToString("X4"));
            }
            else
            {
                // A negative int formats as eight hex digits, so the last four are its 16-bit
                // two's complement: -100 gives 'FFFFFF9C', and 'FF9C' is sent.
                SendCmd("0106000B" + temp1.ToString("X4").Substring(4, 4));
            }
            // Stores the requested value without the offset. The tolerance band and the simulator
            // feedback use this stored value.
            _controlTcSetPoint = value;
        }

        public override void SetChillerOnOff(bool on)
        {
            // Function 06 on register 000C, with 1 for on and 0 for off.
            SendCmd(on ? "0106000C0001" : "0106000C0000");
        }

        /// <summary>
        /// Unhooking before hooking leaves each handler subscribed exactly once, even if Initialize
        /// already attached them.
        /// </summary>
        public override bool ReConnect()
        {
            bool result = _serial.ReConnect(null);
            if (result)
            {
                StatusSMC = SMCChillerState.Connected;
                _serial.OnDataChanged -= OnPortDataChanged;
                _serial.OnDataChanged += OnPortDataChanged;
                _serial.OnErrorHappened -= OnErrorOccurred;
                _serial.OnErrorHappened += OnErrorOccurred;
                _timerQueryStatus.Start(CHK_ST_INTERVAL);
            }
            return result;
        }

        [Subscription("IsRunning")]
        public override bool IsRunning
        {
            // Follows status bit 0 as of the last Monitor cycle.
            get { return chillerIsOn; }
        }

        [Subscription("IsError")]
        public override bool IsError
        {
            // Because Monitor sets ON or OFF on every cycle, Disconnected and handler-set ERROR
            // show here only until the next cycle, unless an alarm bit is set.
            get { return StatusSMC == SMCChillerState.ERROR || StatusSMC == SMCChillerState.Disconnected; }
        }
        [Subscription("ControlTcSetPoint")]
        public float ControlTcSetPoint
        {
            get { return _controlTcSetPoint; }
        }

        [Subscription("CoolantInletTempFeedback")]
        public override float CoolantInletTcFeedback
        {
            // The coolant inlet and outlet analog inputs are read only for an SPS chamber; other
            // types report 0.
            get { return jetChamber == JetChamber.SPS ? GetAiValue(Module + ".AI_Coolant_Inlet_Temp") : 0; }
        }
        [Subscription("CoolantOutletTempFeedback")]
        public override float CoolantOutletTcFeedback
        {
            get { return jetChamber == JetChamber.SPS ? GetAiValue(Module + ".AI_Coolant_Outlet_Temp") : 0; }
        }
        public override AITChillerData DeviceData
        {
            get
            {
                // Builds a new snapshot from the current fields on each read.
                var data = new AITChillerData
                {
                    Module = Module,
                    DeviceName = Name,
                    DeviceModule = Module,
                    DeviceSchematicId = DeviceID,
                    DisplayName = Display,

                    IsError = false,
                    IsWarning = false,
                    IsPowerOn = this.IsRunning,

                    ScaleMax = SetPointLimitMax,
                    ScaleMin = SetPointLimitMin,
                    SetPoint = this.ControlTcSetPoint,
                    FeedBack = _controlTcFeedback,
                    CoolantInletFeedBack = this.CoolantInletTcFeedback,
                    CoolantOutletFeedBack = this.CoolantOutletTcFeedback,
                    Unit = "℃"
                };

                return data;
            }
        }

        private bool chillerIsOn;
        /// <summary>
        /// The last requested set point without offset. It is not read back from the chiller.
        /// </summary>
        private float _controlTcSetPoint;
        /// <summary>
        /// Temperature in degrees, taken from register 0 or, in simulator mode, copied from the set
        /// point.
        /// </summary>
        private float _controlTcFeedback;
        private readonly double _scSetPointLimitMax;
        private readonly double _scSetPointLimitMin;
        Venus_Core.JetChamber jetChamber;

        private SCConfigItem _scAlarmRange;
        private SCConfigItem _scEnableAlarm;
        private SCConfigItem _scAlarmTime;

        /// <summary>
        /// Milliseconds. Used both as the poll period and as the pause between written frames.
        /// </summary>
        private const ushort CHK_ST_INTERVAL = 500;

    }
}
