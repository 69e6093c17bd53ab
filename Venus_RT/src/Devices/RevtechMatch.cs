/*
 * Talks to an RF match over either RS232 or Ethernet, chosen once in the constructor, and
 * publishes its readings and setpoint operations to the data and operation centers. Outgoing text
 * sits in two base-class lists: SerachCommandList holds the polling query and SetPointCommandQueue
 * receives mode and position commands. RevtechMatch_sendDataChangedEvent writes whatever string it
 * is handed to the active transport. Replies arrive in OnDataChanged, which splits a
 * comma-separated status line into work mode, both capacitor positions, Vpp and DC bias. For the
 * device named RFBox, C1 is converted between user scale and device scale in both directions with
 * the configured parameters A and K.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.Device.Unit;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using MECF.Framework.Common.Communications;
using MECF.Framework.Common.Device.Bases;
using MECF.Framework.Common.Equipment;
using Venus_Core;
using Torrozo.Core.RT.DataCenter;

namespace Venus_RT.Devices
{
    public class RevtechMatch : RfMatchBase
    {
        AsyncSocketDevice _socket;
        AsyncSerialPort _serial;
        MatchCommunicationType _matchCommunicationType;
        string _address;
        string _port;

        float c1SetPoint;
        float c2SetPoint;
        VenusDevice _device;
        /// <summary>
        /// aValue and kValue keep their defaults of 0 and 1 until a setpoint call reads them from
        /// configuration, so RFBox readings parsed before that show the raw device value.
        /// </summary>
        int aValue;
        public float Vpp { get; set; }
        /// <summary>
        /// Builds a new snapshot on every read, holding the values current at that moment.
        /// </summary>
        public AITMatchData DeviceData => new AITMatchData
        {
            Module = Module,
            DeviceName = Name,
            WorkMode = WorkMode,
            C1 = TunePosition1,
            C2 = TunePosition2,
            VPP = Vpp.ToString(),
            DCBias = DCBias.ToString(),
            C1SetPoint = c1SetPoint,
            C2SetPoint = c2SetPoint
        };
        public string WorkMode { get; set; } = "";
        double kValue = 1d;

        public RevtechMatch(ModuleName mod, VenusDevice venusDevice, MatchCommunicationType matchCommunicationType) : base(mod.ToString(), venusDevice.ToString())
        {
            _device = venusDevice;
            _matchCommunicationType = matchCommunicationType;
            // Only RS232 and Ethernet create a transport; any other type leaves both _serial and
            // _socket null.
            if (matchCommunicationType == MatchCommunicationType.RS232)
            {
                var port = SC.GetStringValue($"{mod}.{venusDevice}.Port");
                _port = port;
                // Simulator mode opens the port at 9600 baud instead of 115200; both settings use
                // a newline terminator.
                if (SC.GetValue<bool>("System.IsSimulatorMode"))
                {
                    _serial = new AsyncSerialPort(port, 9600, 8, Parity.None, StopBits.One, "\n", true);
                }
                else
                {
                    _serial = new AsyncSerialPort(port, 115200, 8, Parity.None, StopBits.One, "\n", true);
                }

            }
            else if (matchCommunicationType == MatchCommunicationType.Ethernet)
            {
                _address = SC.GetStringValue($"{mod}.{venusDevice}.IPAddress");
                _socket = new AsyncSocketDevice(_address, "\r");
                // The Ethernet handlers are attached here, while the serial receive handler is
                // attached in Initialize only after the port opens.
                _socket.OnDataChanged += OnDataChanged;
                _socket.OnErrorHappened += _socket_OnErrorHappened;
            }

            // The single polling query; OnDataChanged parses the replies. intervalTime is the base
            // class's polling interval.
            SerachCommandList = new List<string>() { "MATCH:FETCH?\n" };
            intervalTime = 300;
            sendDataChangedEvent += RevtechMatch_sendDataChangedEvent;
            baseStopwatch.Start();
            baseTimer.Enabled = true;
        }

        private void _socket_OnErrorHappened(ErrorEventArgsDevice args)
        {
            string Desc = Module + " " + Name + " Error " + args.Reason;
            LOG.Write(eEvent.ERR_MATCH, Module, Desc);

        }

        public override bool Initialize()
        {
            base.Initialize();
            if (_matchCommunicationType == MatchCommunicationType.RS232)
            {
                if (_serial != null && _serial.Open())
                {
                    _serial.OnBinaryDataChanged += OnDataChanged;
                    string Desc = Name + " 串口成功打开";
                    LOG.Write(eEvent.EVENT_MATCH, Module, Desc);
                }
                else
                {
                    string Desc = Name + " 串口无法打开";
                    LOG.Write(eEvent.ERR_MATCH, Module, Desc);
                }
            }
            else if (_matchCommunicationType == MatchCommunicationType.Ethernet)
            {
                // The Ethernet connection is only requested here; Initialize returns true whatever
                // its outcome, just as it does after a failed serial open.
                _socket?.Connect(_address);
            }

            DATA.Subscribe($"{Module}.{Name}.C1", () => TunePosition1);
            DATA.Subscribe($"{Module}.{Name}.C2", () => TunePosition2);
            DATA.Subscribe($"{Module}.{Name}.WorkMode", () => WorkMode);
            DATA.Subscribe($"{Module}.{Name}.Vpp", () => Vpp);
            DATA.Subscribe($"{Module}.{Name}.DCBias", () => DCBias);
            // The two setpoints are published with IgnoreSaveDB, unlike the measured values.
            DATA.Subscribe($"{Module}.{Name}.C1SetPoint", () => c1SetPoint, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe($"{Module}.{Name}.C2SetPoint", () => c2SetPoint, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe($"{Module}.{Name}.DeviceData", () => DeviceData);


            OP.Subscribe($"{Module}.{Name}.SetC1", (string func, object[] args) =>
            {
                return true;
            });

            OP.Subscribe($"{Module}.{Name}.SetC2", (string func, object[] args) =>
            {
                return true;
            });

            OP.Subscribe($"{Module}.{Name}.{AITRfOperation.SetMatchPositionC1}", SetMatchPositionC1OP);
            OP.Subscribe($"{Module}.{Name}.{AITRfOperation.SetMatchPositionC2}", SetMatchPositionC2OP);
            OP.Subscribe($"{Module}.{Name}.{AITRfOperation.SetMatchPosition}", SetMatchPositionOP);
            OP.Subscribe($"{Module}.{Name}.{AITRfOperation.SetMatchMode}", SetMatchModeOP);

            return true;
        }

        private void OnDataChanged(byte[] obj)
        {
            // If a field fails to convert, the exception lands in the empty catch: values assigned
            // before that field keep their new readings and the rest keep their old ones.
            try
            {
                string msg = System.Text.Encoding.ASCII.GetString(obj);
                if (msg.Length < 10 && msg.Length > 20)
                {
                    return;
                }
                // A usable line needs at least 14 fields because index 13 is read, and field 0
                // must contain MANUAL or AUTO; otherwise nothing changes.
                string[] data = msg.Split(',');
                if (data.Length > 13)
                {
                    if (data[0].Contains("MANUAL") || data[0].Contains("AUTO"))
                    {
                        WorkMode = data[0];
                        if (Name == "RFBox")
                        {
                            // This reverses the conversion in SetMatchPositionC1, rounds to one
                            // decimal and clamps to 0..100. With A = 10 and K = 2, a device
                            // reading of 20 gives 20*2-10 = 30, the value originally requested.
                            double ret = Math.Round((Convert.ToSingle(data[8]) * kValue - aValue), 1);
                            if (ret < 0)
                            {
                                ret = 0;
                            }
                            if (ret > 100)
                            {
                                ret = 100;
                            }
                            TunePosition1 = (float)ret;
                        }
                        else
                        {
                            TunePosition1 = Convert.ToSingle(data[8]);
                        }
                        // Field 7 carries C2, field 8 C1, field 12 Vpp and field 13 DC bias.
                        TunePosition2 = Convert.ToSingle(data[7]);
                        Vpp = Convert.ToSingle(data[12]);
                        DCBias = Convert.ToSingle(data[13]);
                    }
                }
            }
            catch { }
        }

        private void RevtechMatch_sendDataChangedEvent(string obj)
        {
            // Ethernet writes only while the socket reports connected and serial only while the
            // port is open; otherwise this handler writes nothing.
            if (_matchCommunicationType == MatchCommunicationType.Ethernet)
            {
                if (_socket.IsConnected)
                {
                    byte[] sendCmd = System.Text.Encoding.ASCII.GetBytes(obj);
                    _socket?.Write(sendCmd);
                }
            }
            else if (_matchCommunicationType == MatchCommunicationType.RS232)
            {
                if (_serial?.IsOpen() == true)
                {
                    _serial?.Write(obj);
                }
            }
        }

        public override void SetMatchPositionC1(float c1, out string reason)
        {
            base.SetMatchPositionC1(c1, out reason);
            SetWorkMode(EnumRfMatchTuneMode.Manual);
            // c1SetPoint records the value the caller asked for, not the converted position that
            // is sent.
            c1SetPoint = c1;
            double pos;
            if (Name == "RFBox")
            {
                aValue = SC.GetValue<int>($"{Module}.RFBox.CalculationParameterA");
                kValue = SC.GetValue<double>($"{Module}.RFBox.CalculationParameterK");
                // A and K are re-read from configuration on each call, which also updates the
                // values OnDataChanged uses. With A = 10 and K = 2, a request of 30 sends
                // (30+10)/2 = 20; results outside 0..100 are clamped.
                pos = Math.Round((c1 + aValue) / kValue, 1);
                if (pos < 0)
                {
                    pos = 0;
                }
                if (pos > 100)
                {
                    pos = 100;
                }
            }
            else
            {
                pos = c1;
            }

            var str = $"MATCH:POS:C1 {pos}\n";
            SetPointCommandQueue.Add(str);
        }

        public override void SetMatchPosition(float c1, float c2, out string reason)
        {
            base.SetMatchPosition(c1, c2, out reason);
            // C1 gets the same RFBox conversion as SetMatchPositionC1; C2 is sent as given.
            float c1Pos = c1;
            if (Name == "RFBox")
            {
                aValue = SC.GetValue<int>($"{Module}.RFBox.CalculationParameterA");
                kValue = SC.GetValue<double>($"{Module}.RFBox.CalculationParameterK");
                // Same formula and clamp as SetMatchPositionC1: A = 10, K = 2 and c1 = 250 give
                // 130, clamped to 100.
                c1Pos = (float)Math.Min(100, Math.Max(0, Math.Round((c1 + aValue) / kValue, 1)));
            }
            executeMatchPostion(c1Pos, c2);
            c1SetPoint = c1;
            c2SetPoint = c2;
        }

        /// <summary>
        /// Queues three commands in this order: manual mode, C1 position, C2 position.
        /// </summary>
        void executeMatchPostion(float c1, float c2)
        {
            SetWorkMode(EnumRfMatchTuneMode.Manual);
            SetPosition(c1, c2);
        }

        void SetPosition(float c1val, float c2val)
        {
            SetPointCommandQueue.Add($"MATCH:POS:C1 {c1val}\n");
            SetPointCommandQueue.Add($"MATCH:POS:C2 {c2val}\n");
        }

        public override bool SetMatchMode(EnumRfMatchTuneMode enumRfMatchTuneMode, out string reason)
        {
            reason = string.Empty;
            // Only Automatic and Manual queue a command; any other mode does nothing, and the
            // method reports success either way.
            SetWorkMode(enumRfMatchTuneMode);
            return true;
        }

        void SetWorkMode(EnumRfMatchTuneMode mode)
        {
            if (mode == EnumRfMatchTuneMode.Automatic)
            {
                SetPointCommandQueue.Add("MATCH:MODE HAUTO\n");
            }
            else if (mode == EnumRfMatchTuneMode.Manual)
            {
                SetPointCommandQueue.Add("MATCH:MODE MANUAL\n");
            }
        }

        public override void Monitor()
        {
        }

        /// <summary>
        /// Reconnects whichever transport the constructor created; an unknown communication type
        /// returns false.
        /// </summary>
        public override bool ReConnect()
        {
            if (_matchCommunicationType == MatchCommunicationType.RS232)
            {
                return _serial.ReConnect();
            }
            else if (_matchCommunicationType == MatchCommunicationType.Ethernet)
            {
                return _socket.ReConnect(_address);
            }
            return false;
        }
        private bool SetMatchPositionC1OP(out string reason, int time, object[] param)
        {
            SetMatchPositionC1((float)Convert.ToDouble(param[0]), out reason);
            return true;
        }
        private bool SetMatchPositionC2OP(out string reason, int time, object[] param)
        {
            SetMatchPositionC2((float)Convert.ToDouble(param[0]), out reason);
            return true;
        }

        private bool SetMatchPositionOP(out string reason, int time, object[] param)
        {
            SetMatchPosition((float)Convert.ToDouble(param[0]), (float)Convert.ToDouble(param[1]), out reason);
            return true;
        }

        private bool SetMatchModeOP(out string reason, int time, object[] param)
        {
            // Only the exact string Auto selects automatic tuning; any other string selects
            // manual.
            SetMatchMode((string)param[0] == "Auto" ? EnumRfMatchTuneMode.Automatic : EnumRfMatchTuneMode.Manual, out reason);
            return true;
        }
    }
}
