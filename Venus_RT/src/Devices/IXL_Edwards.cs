/*
 * Drives a dry pump over a serial line using a text command protocol. Initialize opens the port
 * and takes control of the pump; after that, Monitor polls status and alarm information on timers
 * and tracks pump-on time in shared statistics. Replies arrive through the port's data event into
 * OnPortDataChanged. It reads each reply according to the last command sent, then updates
 * StatusDry, checks whether a requested start or stop took effect, and turns alarm records into
 * log text using the static lookup tables. SendCmd is the single write path, so every outgoing
 * command is recorded for the reply handler.
 */
using System;
using Venus_Core;
using MECF.Framework.Common.Device.Bases;
using MECF.Framework.Common.Utilities;
using MECF.Framework.Common.Communications;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using System.Collections.Generic;
using Torrozo.Core.RT.Event;
using System.Diagnostics;
using Torrozo.Core.RT.DataCenter;
using MECF.Framework.Common.DataCenter;
using MECF.Framework.Common.Equipment;
using Torrozo.Core.Common.DeviceData;

namespace Venus_RT.Devices
{
    /// <summary>
    /// Lookup tables that turn the numeric fields of an alarm reply into text; the parser falls
    /// back to a placeholder string for any code not listed.
    /// </summary>
    internal static class EdwardsPumpErrorInformation
    {
        /// <summary>
        /// Keyed by the parameter number in the first comma field of each alarm record.
        /// </summary>
        public static Dictionary<int, string> EdwardsPumpParameters = new Dictionary<int, string>()
        {
            { 1, "System Node status" },
            { 3, "Pump Current" },
            { 4, "Pump Power" },
            { 7, "Booster Current" },
            { 8, "Booster Power" },
            { 11, "Dry Pump Control" },
            { 12, "Booster Control" },
            { 14, "Pump Run hours" },
            { 16, "Pcocess hours" },
            { 21, "Time to Stop" },
            { 34, "N2 flow state" },
            { 35, "N2 flow rate" },
            { 39, "Exhaust pressure" },
            { 46, "Gas ballast" },
            { 47, "Inlet/cleaning purge (valve 2)" },
            { 48, "Zero Sensors Countdown" },
            { 50, "System Run Hours" },
            { 52, "Analogue water flow rate" },
            { 53, "Active gauge voltage input" },
            { 54, "MB Stator temperature" },
            { 55, "TCS Reference Temperature" },
            { 56, "Exhaust temperature" },
            { 57, "DP end cover temperature" },
            { 60, "Discrete water flow OK switch" },
            { 62, "MB end cover temperature" },
            { 68, "On/Off Process" },
            { 70, "DP stator temperature 2" },
            { 72, "Pump speed demand" },
            { 84, "Exhaust pipe temperature" },
            { 85, "Accessories Module Cold Junction Temperature" },
            { 89, "Purge Gas Heater control" },
            { 116, "Pump Power (iXL120 only)" },
            { 152, "Gate Valve ls Closed" },
            { 153, "Gate Valve ls Open" },
            { 161, "Gate Valve Control" },
            { 170, "Booster inverter powered elapsed days" },
            { 173, "Booster inverter heatsink temperature" },
            { 174, "Booster Actual Speed" },
            { 175, "Booster Actual Speed Percent" },
            { 177, "Booster Speed Reference" },
            { 178, "Booster Off Process Speed Reference" },
            { 180, "Pump Inverter powered elapsed days" },
            { 183, "Pump inverter heatsink temperature" },
            { 184, "Pump Actual Speed Hz" },
            { 185, "Pump Actual Speed Percent" },
            { 187, "Pump Speed Reference" },
            { 188, "Pump Off Process Speed Reference" },
            { 211, "Gas -Inlet 1" },
            { 212, "Gas - 3rd 8 4th" },
            { 213, "Gas -4th or 5th" },
            { 214, "Gas -LV" },
            { 215, "Gas -Bypass" },
            { 216, "Gas -Exhaust 1" },
            { 217, "Gas - Exhaust 2" },
            { 219, "Gas - Seals" },
            { 222, "Both Pumps Start" },
            { 224, "Dry Pump Start" },
            { 226, "Run Til Crash" },
            { 227, "Auto/Fast Shutdown" },
            { 228, "Open Gate Valve" },
            { 230, "Process ON/AUC" },
            { 231, "Remote/Local Control (Relay)" },
            { 233, "Booster Running (Relay)" },
            { 234, "Pump Running (Relay)" },
            { 235, "Final Valve Signal (Relay)'Qualification inhibit'" },
            { 236, "General Warning (Relay)" },
            { 237, "Gas Flow Warning (Relay)" },
            { 239, "Exhaust Pressure Warning (Relay)" },
            { 240, "Water Flow Warning (Relay)" },
            { 241, "Alarm (Relay)" },
            { 242, "MicroTim in control LED" },
            { 245, "Pump inverter Controller Temperature" },
            { 246, "Booster inverter Controller Temperature" }
        };

        /// <summary>
        /// Keyed by the second field of each alarm record; the parser logs priorities 0 and 1 as
        /// information and every other value, including unlisted ones, as alarms.
        /// </summary>
        public static Dictionary<int, string> EdwardsPumpPriorityLevel = new Dictionary<int, string>()
        {
            { 0, "Indication only; no warning or alarm." },
            { 1, "Warning condition exists." },
            { 2, "Alarm condition exists: shut down the pump unless run til crash is set." },
            { 3, "Alarm condition exists: shut down the pump." }
        };

        /// <summary>
        /// Keyed by the third field of each alarm record.
        /// </summary>
        public static Dictionary<int, string> EdwardsPumpAlarmType = new Dictionary<int, string>()
        {
            { 0, "No alarm" },
            { 1, "Digital alarm" },
            { 9, "Low warning" },
            { 10, "Low alarm" },
            { 11, "High warning" },
            { 12, "High alarm" },
            { 13, "Device error" },
            { 14, "Device not present" }
        };

        /// <summary>
        /// Keyed by bit position, not by value: bit j set in the fourth field selects entry j, and
        /// only bits 0 to 15 are examined.
        /// </summary>
        public static Dictionary<int, string> EdwardsPumpBitFieldStatus = new Dictionary<int, string>()
        {
            { 0, "Module missing" },
            { 1, "Sensor present at switch-on, but now disconnected" },
            { 2, "Wrong gas module fitted" },
            { 3, "Voltage above valid maximum voltage" },
            { 4, "Voltage below valid minimum voltage" },
            { 5, "ADC(analogue to digital convertor) not operating" },
            { 6, "Electrical supply has been interrupted" },
            { 7, "Watchdog reset has occurred" },
            { 8, "Sensor missing at switch on" },
            { 9, "Module switching on" },
            { 10, "No current consumption at pump switch-on" },
            { 11, "Wrong phase input to pump" },
            { 12, "EMS (emergency stop) has been activated" },
            { 13, "Flow sensor zero out of range" },
            { 14, "cannot zero sensors" },
            { 15, "Configuration set read error" }
        };
    }

    /// <summary>
    /// StatusDry is set here from the constructors, from Initialize, from ?P replies, and from the
    /// receive timeout in Monitor.
    /// </summary>
    internal class EdwardsPump : PumpBase
    {
        #region Members

        /// <summary>
        /// Milliseconds between status queries; the two queries alternate, so each one goes out
        /// every 10 s.
        /// </summary>
        private const ushort CHK_ST_INTERVAL = 5000;
        private const ushort CHK_CONTROL_INTERVAL = 3000;
        /// <summary>
        /// If no message of any kind arrives within this many milliseconds, Monitor marks the pump
        /// Disconnected; every received message restarts the window.
        /// </summary>
        private const ushort CHK_REC_INTERVAL = 20000;
        /// <summary>
        /// After !P1 or !P2, a ?P reply may still show the old state for this many milliseconds
        /// before the start or stop is logged as failed.
        /// </summary>
        private const ushort CHK_PUMP_REC_INTERVAL = 10000;
        /// <summary>
        /// Both constructors overwrite this with the configured port name, so the initializer only
        /// stands until construction completes.
        /// </summary>
        private readonly string _PortNum = "COM91";
        private readonly DeviceTimer _timerQueryStatus = new DeviceTimer();
        private readonly DeviceTimer _timerControlStatus = new DeviceTimer();
        private readonly DeviceTimer _timerReceiveStatus = new DeviceTimer();
        private readonly DeviceTimer _timerPumpOn = new DeviceTimer();
        private readonly DeviceTimer _timerPumpOff = new DeviceTimer();
        private readonly DeviceTimer _timerTotal = new DeviceTimer();
        private readonly DeviceTimer _timerFromLast = new DeviceTimer();
        /// <summary>
        /// Opened in Initialize; incoming data is delivered through OnDataChanged, and all writes
        /// go through SendCmd.
        /// </summary>
        private readonly MECF.Framework.Common.Communications.AsyncSerialPort _serial;
        /// <summary>
        /// Written before every send, so when several commands go out back to back, any replies
        /// that arrive later are all read against the newest one.
        /// </summary>
        private string SendData;
        private double _total = 0;
        private double _fromLast = 0;
        /// <summary>
        /// Set through CLK by SendCmd when a start is requested, and cleared through RST once a ?P
        /// reply shows ON or the confirmation window has expired.
        /// </summary>
        private readonly R_TRIG _trigPumpOn = new R_TRIG();
        /// <summary>
        /// Stop-request counterpart of _trigPumpOn, set by !P2 and cleared by a ?P reply of OFF or
        /// by an expired window.
        /// </summary>
        private readonly R_TRIG _trigPumpOff = new R_TRIG();
        /// <summary>
        /// Fed the receive-timeout state on each Monitor pass; together with the Disconnected
        /// check, it keeps the timeout from being logged again while the state stays Disconnected.
        /// </summary>
        private readonly R_TRIG _trigReceiveStatus = new R_TRIG();
        /// <summary>
        /// Fed IsRunning; R starts the on-time measurement when the pump turns on, and M gates the
        /// per-second accumulation while it runs.
        /// </summary>
        private readonly RD_TRIG _trigOnOff = new RD_TRIG();
        /// <summary>
        /// Fed IsPMNeeded so that the maintenance alarm is tied to the trigger output rather than
        /// posted on every pass.
        /// </summary>
        private readonly R_TRIG _trigPMNeeded = new R_TRIG();

        /// <summary>
        /// Measures the time between pump-on increments; it is restarted after each one.
        /// </summary>
        private Stopwatch _pumpOnTimeWatch = new Stopwatch();
        /// <summary>
        /// The queries Monitor cycles through, in this order; the field i selects the next one.
        /// </summary>
        private List<string> searchList = new List<string>() { "?P", "?I" };

        /// <summary>
        /// Last alarm reply text; an identical reply is skipped so that the same alarms are not
        /// logged on every poll.
        /// </summary>
        private string _pmpAlarm;

        public EdwardsPumpState StatusDry { get; set; }
        /// <summary>
        /// Initialize sets this to Long; in Long mode a ?P reply with a single field is ignored.
        /// </summary>
        private EdwardsReplyMode ReplyMode { get; set; }

        private const string EOF = "\r";
        private const char MSG_DELIMITER = ' ';
        private const int _counterMax = 30;
        /// <summary>
        /// Pump-on statistics item, loaded in Initialize and ResetPumpStats; until then the
        /// properties below return 0, empty text, or alarms enabled.
        /// </summary>
        private StatsDataItemRFAndPump _statPumpOnTime;

        #endregion

        #region Properties

        /// <summary>
        /// Empty text until the statistics item is loaded.
        /// </summary>
        public string LastPMTime { get { return _statPumpOnTime == null ? "" : _statPumpOnTime.LastPMTime.ToString(); } }

        public float DaysFromLastPM
        {
            // Reads 0 before the statistics item is loaded.
            get { return _statPumpOnTime == null ? 0 : _statPumpOnTime.fromLastPM; }
            // Writes are dropped while no statistics item is loaded.
            set { if (_statPumpOnTime != null) _statPumpOnTime.fromLastPM = value; }
        }

        /// <summary>
        /// hours 
        /// </summary>
        public float TotalDays
        {
            // Reads 0 and ignores writes until the statistics item is loaded.
            get { return _statPumpOnTime == null ? 0 : _statPumpOnTime.Total; }
            set { if (_statPumpOnTime != null) _statPumpOnTime.Total = value; }
        }

        /// <summary>
        /// Stays 0 when no statistics item is loaded, which makes Monitor skip the maintenance
        /// check.
        /// </summary>
        public double PMIntervalDays { get { return _statPumpOnTime == null ? 0 : _statPumpOnTime.PMInterval; } }

        /// <summary>
        /// Strictly greater: with an interval of 30 and exactly 30 elapsed, maintenance is not yet
        /// reported as needed.
        /// </summary>
        public bool IsPMNeeded { get { return DaysFromLastPM > PMIntervalDays; } }
        /// <summary>
        /// Alarms count as enabled when no statistics item is loaded.
        /// </summary>
        public bool EnableAlarm { get { return _statPumpOnTime == null || _statPumpOnTime.AlarmEnable; } }

        [Subscription("IsRunning")]
        public override bool IsRunning
        {
            // Only the ON state, set from a ?P reply of 4, counts as running; Unknown, Connected,
            // OFF and Disconnected all read as stopped.
            get { return StatusDry == EdwardsPumpState.ON; }
        }


        [Subscription("IsError")]
        public override bool IsError
        {
            // Loss of communication counts as an error, just like the ERROR state.
            get { return StatusDry == EdwardsPumpState.ERROR || StatusDry == EdwardsPumpState.Disconnected; }
        }

        public override AITPumpData DeviceData
        {
            get
            {
                // A new object is built on each read; only IsOn reflects live state, while the
                // error and warning flags are fixed here.
                return new AITPumpData()
                {
                    DeviceName = Name,
                    DeviceModule = Module,
                    DeviceSchematicId = DeviceID,
                    DisplayName = Display,
                    IsError = false,
                    IsWarning = false,
                    IsOn = IsRunning,
                    IsDryPumpEnable = true,
                    IsN2PressureEnable = false,
                    IsWaterFlowEnable = false,
                };
            }
        }
        #endregion

        /// <summary>
        /// The port name comes from the key "&lt;module&gt;.DryPump.Port"; the port object is
        /// created here but not opened until Initialize.
        /// </summary>
        public EdwardsPump(ModuleName mod) : base(mod.ToString(), VenusDevice.PUMP.ToString(), "Edwards Pump", "")
        {
            _PortNum = SC.GetStringValue(string.Format("{0}.DryPump.Port", mod));
            StatusDry = EdwardsPumpState.Unknown;
            _serial = new MECF.Framework.Common.Communications.AsyncSerialPort(_PortNum, 9600, 8, System.IO.Ports.Parity.None,  System.IO.Ports.StopBits.One, "\r\n");
        }

        /// <summary>
        /// Same as the other constructor, except that the key uses the given name in place of
        /// DryPump; for example, the name "Pump2" gives "&lt;module&gt;.Pump2.Port".
        /// </summary>
        public EdwardsPump(ModuleName mod, string name) : base(mod.ToString(), VenusDevice.PUMP.ToString(), "Edwards Pump", "")
        {
            _PortNum = SC.GetStringValue(mod.ToString() + "." + name + ".Port");
            StatusDry = EdwardsPumpState.Unknown;
            _serial = new MECF.Framework.Common.Communications.AsyncSerialPort(_PortNum, 9600, 8, System.IO.Ports.Parity.None, System.IO.Ports.StopBits.One, "\r\n");
        }

        #region Override

        /// <summary>
        /// Order matters: the port must open before the handlers are attached and commands are
        /// sent. On failure it returns false with StatusDry set to Disconnected, and no timers or
        /// statistics are started.
        /// </summary>
        public override bool Initialize()
        {
            base.Initialize();
            if (!_serial.Open())
            {
                StatusDry = EdwardsPumpState.Disconnected;
                LOG.Write(eEvent.ALARM_DRY_PUMP, Module, "Edwards Pump串口无法打开");
                return false;
            }

            // Loaded only after the port opens, so a failed open leaves the maintenance properties
            // at their defaults.
            _statPumpOnTime = Singleton<StatsDataManager>.Instance.GetItemRFAndPump(Module + ".PumpOnTime");

            StatusDry = EdwardsPumpState.Connected;

            // Clears the start, stop and receive latches so that no edge from before
            // initialization is evaluated.
            _trigPumpOn.RST = true;
            _trigPumpOff.RST = true;
            _trigReceiveStatus.RST = true;

            // Handlers are attached before the first command so that its reply is not missed.
            _serial.OnDataChanged += OnPortDataChanged;
            _serial.OnErrorHappened += OnErrorOccurred;
            // The reply to "/" is dropped by the parser. Because the following sends go out
            // immediately, SendData ends as "!C1", and late replies to the earlier commands are
            // read as the reply to !C1.
            SendCmd("/");
            // ReplyMode is fixed to Long just before the check, so only the !F1 branch runs.
            ReplyMode = EdwardsReplyMode.Long;
            if (ReplyMode == EdwardsReplyMode.Long)
            {
                SendCmd("!F1");
            }
            else if (ReplyMode == EdwardsReplyMode.Short)
            {
                SendCmd("!F0");
            }
            SendCmd("!C1");

            // The receive window starts here, so a pump that never answers is flagged Disconnected
            // 20 s after initialization.
            _timerQueryStatus.Start(CHK_ST_INTERVAL);
            _timerControlStatus.Start(CHK_CONTROL_INTERVAL);
            _timerReceiveStatus.Start(CHK_REC_INTERVAL);

            // Publishes the accumulated pump-on time, fetched from the statistics manager on each
            // read.
            DATA.Subscribe(Module + ".PumpOnTime", () => Singleton<StatsDataManager>.Instance.GetRFPumpTotalTime(Module + ".PumpOnTime"));

            return true;
        }

        /// <summary>
        /// Port errors are only logged and do not change StatusDry; the receive timeout in Monitor
        /// is what marks loss of communication.
        /// </summary>
        private void OnErrorOccurred(string obj)
        {
            LOG.Write(eEvent.ERR_DRY_PUMP, Module, "[" + Module + "] edwards pump error: [" + obj + "]");
        }

        private void OnPortDataChanged(string obj)
        {
            // An empty message is logged and then processed as an empty reply; a null one makes
            // the ToString call below throw, which the catch logs.
            if (string.IsNullOrEmpty(obj))
            {
                LOG.Write(eEvent.ERR_DRY_PUMP, Module, "edwards pump message IsNullOrEmpty");
            }
            try
            {
                // Any message, valid or not, restarts the receive window, so the timeout fires
                // only on silence.
                _timerReceiveStatus.Stop();
                _timerReceiveStatus.Start(CHK_REC_INTERVAL);

                // Keeps the text before the first LF and then before the first CR; for example,
                // "0,0\r\n" becomes "0,0".
                string str = obj.ToString().Split('\x0A')[0].Split('\x0D')[0];
                // The reply is matched to the last command sent, not to anything in the reply
                // itself; SendData belongs to this instance, so only this pump's sends change how
                // its next reply is read.
                switch (SendData)
                {
                    case "!C1":
                        LOG.Write(eEvent.DRY_PUMP_DYNAMIC, Module, "Take Control Edwards Pump " + QueryCmdReply(str));
                        break;
                    case "!C0":
                        LOG.Write(eEvent.DRY_PUMP_DYNAMIC, Module, "Release Control Edwards Pump " + QueryCmdReply(str));
                        break;
                    case "!P1":
                        LOG.Write(eEvent.DRY_PUMP_DYNAMIC, Module, "Switch on Edwards Pump " + QueryCmdReply(str));
                        break;
                    case "!P2":
                        LOG.Write(eEvent.DRY_PUMP_DYNAMIC, Module, "Switch off Edwards Pump " + QueryCmdReply(str));
                        break;
                    case "?P":
                        // The first comma field is the pump state: 0 gives OFF and 4 gives ON, and
                        // any other value leaves StatusDry unchanged.
                        string[] valuesP = str.Split(',');
                        // In Short mode a single-field reply is still read as the state.
                        if (valuesP.Length == 1 && ReplyMode == EdwardsReplyMode.Long)
                        {
                            // single value reply, no action
                        }
                        else
                        {
                            if (valuesP[0] == "0")
                            {
                                StatusDry = EdwardsPumpState.OFF;
                                // A start still pending after its 10 s window, with the pump
                                // reading off, is logged as a failed start and the latch is
                                // cleared; before expiry the latch stays set so that a later reply
                                // can still confirm it.
                                if (_trigPumpOn.Q && _timerPumpOn.IsTimeout())
                                {
                                    _trigPumpOn.RST = true;
                                    LOG.Write(eEvent.ERR_DRY_PUMP, Module, "Edwards Pump 无法打开");
                                }
                                // Reaching OFF while a stop is pending confirms that stop.
                                if (_trigPumpOff.Q)
                                {
                                    LOG.Write(eEvent.DRY_PUMP_DYNAMIC, Module, "Edwards Pump关闭");
                                }
                                // Every OFF reply ends any pending stop check.
                                _trigPumpOff.RST = true;
                            }
                            else if (valuesP[0] == "4")
                            {
                                StatusDry = EdwardsPumpState.ON;

                                // Mirror of the OFF branch: a stop still pending after its window,
                                // with the pump reading on, is logged as a failed stop.
                                if (_trigPumpOff.Q && _timerPumpOff.IsTimeout())
                                {
                                    _trigPumpOff.RST = true;
                                    LOG.Write(eEvent.ERR_DRY_PUMP, Module, "Edwards Pump 无法关闭");
                                }
                                if (_trigPumpOn.Q)
                                {
                                    LOG.Write(eEvent.DRY_PUMP_DYNAMIC, Module, "Edwards Pump打开");
                                }
                                // Every ON reply ends any pending start check.
                                _trigPumpOn.RST = true;
                            }
                        }

                        break;
                    case "?I":
                        // Only a changed alarm string is decoded; _pmpAlarm is updated before
                        // parsing, so a reply that fails to decode is not retried.
                        if (this._pmpAlarm != str)
                        {
                            this._pmpAlarm = str;
                            // A leading number is followed by ';'-separated records of four comma
                            // fields. For example, "1;3,2,12,0" decodes to parameter 3 (Pump
                            // Current), priority 2 (so it is logged as an alarm), type 12 (High
                            // alarm), and no status bits.
                            string[] values = str.Split(';');
                            if (values.Length >= 2)
                            {
                                // A leading number of zero or one that cannot be parsed means none
                                // of the records are decoded.
                                if (int.TryParse(values[0], out int sta) && sta > 0)
                                {

                                    if (values.Length > 1)
                                    {
                                        for (int i = 1; i < values.Length; i++)
                                        {
                                            string s = values[i];
                                            string[] statusArray = s.Split(',');
                                            // Records that do not have exactly four fields are
                                            // skipped, and the loop moves on to the next record.
                                            if (statusArray.Length == 4)
                                            {
                                                //parameter information
                                                if (!int.TryParse(statusArray[0], out int parameter))
                                                {
                                                    // A non-numeric field ends decoding of this record
                                                    // and of every later record in the reply, because
                                                    // break leaves the record loop.
                                                    break;
                                                }
                                                //priority information
                                                if (!int.TryParse(statusArray[1], out int priority))
                                                {
                                                    break;
                                                }
                                                //Alarm type information
                                                if (!int.TryParse(statusArray[2], out int alarmType))
                                                {
                                                    break;
                                                }
                                                //Alarm bit field
                                                if (!int.TryParse(statusArray[3], out int bitField))
                                                {
                                                    break;
                                                }
                                                //parameter information
                                                string parameterInformation = EdwardsPumpErrorInformation.EdwardsPumpParameters.ContainsKey(parameter) ? EdwardsPumpErrorInformation.EdwardsPumpParameters[parameter] : "UnKnowParameter";
                                                //priority information
                                                string priorityInformation = EdwardsPumpErrorInformation.EdwardsPumpPriorityLevel.ContainsKey(priority) ? EdwardsPumpErrorInformation.EdwardsPumpPriorityLevel[priority] : "UnknowPriority";
                                                //Alarm type information
                                                string alarmTypeInformation = EdwardsPumpErrorInformation.EdwardsPumpAlarmType.ContainsKey(alarmType) ? EdwardsPumpErrorInformation.EdwardsPumpAlarmType[alarmType] : "UnknowAlarmType";
                                                //Convert int 32 data to binary data
                                                var bit32Value = ConvertIntToBitArray(bitField);
                                                //Alarm bit field
                                                string bitInformation = "";
                                                // Only the low 16 bits are examined; for example,
                                                // bitField 0x1001 sets bits 0 and 12 and yields
                                                // "Module missing EMS (emergency stop) has been
                                                // activated ".
                                                for (int j = 0; j < 16; j++)
                                                {
                                                    if (bit32Value[j])
                                                    {
                                                        bitInformation += EdwardsPumpErrorInformation.EdwardsPumpBitFieldStatus.ContainsKey(j) ? EdwardsPumpErrorInformation.EdwardsPumpBitFieldStatus[j] : "UnKnowStatus";
                                                        bitInformation += " ";
                                                    }
                                                }

                                                // Priorities 0 and 1 go to the information log; any
                                                // other value, including one missing from the table,
                                                // is logged as a dry pump alarm.
                                                if (priority == 0x00 || priority == 0x01)
                                                {
                                                    LOG.Write(eEvent.INFO_DRY_PUMP, Module, "Code:" + s + ",Parameter:" + parameterInformation + ",Priority:" + priorityInformation + ",Alarm Type:" + alarmTypeInformation + ",Status:" + bitInformation + "]");
                                                }
                                                else
                                                {
                                                    LOG.Write(eEvent.ALARM_DRY_PUMP, Module, "Code:" + s + ",Parameter:" + parameterInformation + ",Priority:" + priorityInformation + ",Alarm Type:" + alarmTypeInformation + ",Status:" + bitInformation + "]");
                                                }

                                            }

                                        }

                                    }
                                }
                            }
                        }


                        break;
                    case "/":
                        //echo state, drop it
                        break;
                    // Replies to other commands, such as the !F1 mode setting, are logged together
                    // with the command and any translated error text.
                    default:
                        LOG.Write(eEvent.DRY_PUMP_DYNAMIC, Module, "Edwards Pump " + SendData + " " + QueryCmdReply(str));
                        break;
                }
            }
            catch (Exception ex)
            {
                // A parse exception is logged and swallowed, so one bad reply does not stop later
                // ones from being handled.
                LOG.Write(eEvent.ERR_DRY_PUMP, Module, "parse data error,data " + obj + "," + ex.ToString());
            }
        }


        /// <summary>
        /// Exact matches on the six ERR codes return text; any other reply, including a plain value
        /// or an ERR code with extra spaces, is returned unchanged.
        /// </summary>
        public string QueryCmdReply(string cmd)
        {
            if (cmd == "ERR 0")
            {
                return "No error";
            }
            else if (cmd == "ERR 1")
            {
                return "Invalid message";
            }
            else if (cmd == "ERR 2")
            {
                return "Number not found";
            }
            else if (cmd == "ERR 3")
            {
                return "Number Invalid";
            }
            else if (cmd == "ERR 4")
            {
                return "Parameter’s value not received";
            }
            else if (cmd == "ERR 5")
            {
                return "Command not possible";
            }

            return cmd;
        }

        /// <summary>
        /// Index of the next query in searchList, advanced after each query is sent.
        /// </summary>
        private int i = 0;
        public override void Monitor()
        {
            try
            {
                //query status
                if (_timerQueryStatus.IsTimeout())
                {
                    string command = searchList[i];
                    SendCmd(command);

                    _timerQueryStatus.Start(CHK_ST_INTERVAL);
                    // The index wraps around; with two entries, 1 becomes (1 + 1) % 2 = 0, so the
                    // queries alternate ?P, ?I, ?P.
                    i = (i + 1) % searchList.Count;
                }

                // After a timeout, a later reply restarts the timer, but StatusDry leaves
                // Disconnected only when a ?P reply of 0 or 4 arrives.
                _trigReceiveStatus.CLK = _timerReceiveStatus.IsTimeout();
                if (_trigReceiveStatus.Q && StatusDry != EdwardsPumpState.Disconnected)
                {
                    StatusDry = EdwardsPumpState.Disconnected;
                    LOG.Write(eEvent.ERR_DRY_PUMP, Module, "Edwards Pump communication timeout");
                }

                _trigOnOff.CLK = IsRunning;
                // When the pump turns on, the current counters are recorded and a stopwatch is
                // started for the per-second updates.
                if (_trigOnOff.R)
                {
                    _total = TotalDays;
                    _fromLast = DaysFromLastPM;
                    _timerTotal.Start(0);
                    _timerFromLast.Start(0);
                    _pumpOnTimeWatch.Start();
                }

                // While the pump runs, about once a second both values are set to 1/3600 (about
                // 0.000278), which is one second in hours per the TotalDays comment, and those
                // values are passed to Increase below.
                if (_trigOnOff.M && _pumpOnTimeWatch.ElapsedMilliseconds > 1000)
                {
                    TotalDays = 1.0f / 3600;
                    DaysFromLastPM = 1.0f / 3600;

                    _pumpOnTimeWatch.Restart();

                    // Only process modules write the pump-on time into the shared statistics.
                    if (ModuleHelper.IsPm(Module))
                    {
                        Singleton<StatsDataManager>.Instance.Increase(Module + ".PumpOnTime", Module + " PumpOnTime", DaysFromLastPM, TotalDays);
                    }
                }

                // An interval of zero, including the value when no statistics item is loaded,
                // disables the maintenance check.
                if (PMIntervalDays > 0)
                {
                    _trigPMNeeded.CLK = IsPMNeeded;
                    // The maintenance alarm depends on the trigger output from IsPMNeeded, and it
                    // is suppressed when alarms are disabled in the statistics item.
                    if (_trigPMNeeded.Q && EnableAlarm)
                    {
                        EV.PostAlarmLog(Module, "pump on time value larger than setting interval days");
                    }

                }
            }
            catch (Exception e)
            {
                    throw e;
            }
        }

        /// <summary>
        /// Every write goes through here so that SendData names the command whose reply is expected
        /// next. Start and stop requests also arm their latch and 10 s confirmation timer before
        /// the write.
        /// </summary>
        private bool SendCmd(string str)
        {
            SendData = str;
            if (SendData == "!P1")
            {
                this._trigPumpOn.CLK = true;
                this._timerPumpOn.Start(CHK_PUMP_REC_INTERVAL);
                LOG.Write(eEvent.DRY_PUMP_DYNAMIC, Module, "[" + Module + "] Switch on Edwards Pump");
            }
            else if (SendData == "!P2")
            {
                this._trigPumpOff.CLK = true;
                this._timerPumpOff.Start(CHK_PUMP_REC_INTERVAL);
                LOG.Write(eEvent.DRY_PUMP_DYNAMIC, Module, "[" + Module + "] Switch off Edwards Pump");
            }
            // Each command is sent with a single CR terminator.
            return _serial.Write(str + "\r");
        }

        /// <summary>
        /// Clears every latch so that pending start and stop checks, the timeout edge and the
        /// maintenance edge all start fresh, then sends "/", whose reply is dropped.
        /// </summary>
        public override void Reset()
        {
            _trigPumpOn.RST = true;
            _trigPumpOff.RST = true;
            _trigReceiveStatus.RST = true;
            _trigPMNeeded.RST = true;
            SendCmd("/");
        }

        public override void Terminate()
        {
            this._serial?.Close();
        }

        /// <summary>
        /// Reloads the statistics item, so the maintenance properties reflect what the manager
        /// holds now.
        /// </summary>
        public override void ResetPumpStats()
        {
            _statPumpOnTime = Singleton<StatsDataManager>.Instance.GetItemRFAndPump(Module + ".PumpOnTime");
        }

        /// <summary>
        /// The outcome is checked later, when a ?P reply shows whether the state changed within the
        /// 10 s window.
        /// </summary>
        public override void SetPumpOnOff(bool on)
        {
            SendCmd(on ? "!P1" : "!P2");
        }

        /// <summary>
        /// StatusDry is left as it is; only a later ?P reply of 0 or 4 moves it out of
        /// Disconnected.
        /// </summary>
        public override bool ReConnect()
        {
            return _serial.ReConnect();
        }
        /// <summary>
        /// Bit i of the result equals bit i of the input; for example, 5 sets bits 0 and 2, and any
        /// negative input sets bit 31.
        /// </summary>
        private bool[] ConvertIntToBitArray(int number)
        {
            // Integer has 32 bits
            bool[] bits = new bool[32];
            for (int i = 0; i < bits.Length; i++)
            {
                // & operator returns 1 if both bits are 1 else returns 0.
                // i left shift bit times. So 1 << 2 means 0001 is left shifted by two bits hence gives 0100
                bits[i] = (number & (1 << i)) != 0;
            }
            return bits;
        }
        #endregion


    }
}
