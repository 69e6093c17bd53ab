/*
 * Wraps an endpoint-detection unit reached over a socket for one process module. The constructor
 * reads the host:port and channel from system config and routes the socket client's events to
 * private handlers. Initialize connects and configures the unit, and the recipe and step methods
 * start and stop measurement on the configured channel. Replies arrive through OnEPDReply, which
 * fills the status strings, the config list and the Captured flag that callers poll after a start.
 * Monitor runs HeartBeat, which pings the unit only while Status is Idle, so starting a recipe or
 * step pauses the heartbeat and RecipeStop or Terminate resumes it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Fsm;
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using EPD.Data;
using MECF.Framework.Common.Equipment;
using Venus_Core;

namespace Venus_RT.Devices.EPD
{
    public class EPDClient : JetEPDBase
    {
        private EPDSocketClient _socketClient;
        private string _ip;
        private int _port;
        private int _channel;
        private Stopwatch _heartBeatTimer;
        private bool _isHeartBeatReceived;
        /// <summary>
        /// Edge trigger over "Status is Idle"; HeartBeat uses its Q output to send a heartbeat on
        /// the first call after the client returns to Idle.
        /// </summary>
        private readonly R_TRIG _epdIdle = new R_TRIG();
        /// <summary>
        /// Set by an Event reply with code 7 or by an AsciiEvent reply of "ENDPOINT". RecipeStart
        /// and StepStart clear it, so a capture from an earlier run is not reported again.
        /// </summary>
        private bool _captured = false;
        /// <summary>
        /// Set only when a Connect reply arrives through OnEPDReply.
        /// </summary>
        private bool _connected = false;
        /// <summary>
        /// Idle or Running; decides whether HeartBeat pings the unit.
        /// </summary>
        private EDPStatus _status = EDPStatus.Idle;
        /// <summary>
        /// Filled from QueryCfgList or GetRecipesList replies; null until one of them arrives.
        /// </summary>
        List<string> _cfgFileList;

        public override bool Captured
        {
            get
            {
                return _captured;
            }
        }

        public override bool IsEPDConnected
        {
            get
            {
                return _connected;
            }
        }

        public override EDPStatus Status
        {
            get
            {
                return _status;
            }
        }

        public override List<string> CFGFileList
        {
            get
            {
                return _cfgFileList;
            }
        }

        public string EPDVersion { get; private set; }
        public string EPDState { get; private set; }
        public string SensorStatus { get; private set; }
        public string EPDRunStatus { get; private set; }

        public string EPDMode { get; private set; }

        public EPDClient(ModuleName mod)
        {
            _heartBeatTimer = new Stopwatch();
            _isHeartBeatReceived = true;

            Name = VenusDevice.EPD.ToString();
            Module = mod.ToString();

            // The config value is expected as a host and a port separated by a single colon. Any
            // other shape leaves _ip null and _port 0, and Convert.ToInt32 throws if the port part
            // is not a number.
            var items = SC.GetStringValue($"{mod.ToString()}.EPD.IPAddress").Split(':');
            if (items.Length == 2)
            {
                _ip = items[0];
                _port = Convert.ToInt32(items[1]);
            }
            _channel = SC.GetValue<int>($"{Module}.EPD.ChannelNumber");
            _socketClient = new EPDSocketClient();
            // Each socket event is routed to a handler of this instance; no traffic flows until
            // Initialize calls Connect.
            _socketClient.OnConnect += OnConnect;
            _socketClient.OnDisconnect += OnDisConnect;
            _socketClient.OnSocketSend += OnEPDSocketSend;
            _socketClient.OnSocketReceive += OnEPDSocketReceive;
            _socketClient.OnEPDReply += OnEPDReply;
            _socketClient.OnError += OnError;
        }

        public override bool Initialize()
        {
            // Steps run in order: open the socket, open the EPD session, set the mode, set the
            // trigger-and-measurement run status, then request the config list, whose reply fills
            // CFGFileList. Returns true without waiting for any reply; a successful connection
            // shows later through IsEPDConnected.
            _socketClient.Connect(_ip, _port);
            _socketClient.ConnectEPD();
            // jet edp in bottom mode 
            _socketClient.SetMode((ushort)OperateMode.Bottom);
            _socketClient.SetRunStatus((ushort)EPDRunMode.TriggerAndMeasurement);
            _socketClient.QueryConfigList();
            return true;
        }

        public override void Monitor()
        {
            HeartBeat();
        }

        public override void Reset()
        {
        }

        public override void Terminate()
        {
            _status = EDPStatus.Idle;
            _socketClient.DisconnectEPD();
            _socketClient.Disconnect();
        }

        public override void RecipeStart(string recipe)
        {
            // Cleared before the start command so that Captured reflects only an endpoint from
            // this recipe run. Setting Running stops HeartBeat pinging until RecipeStop.
            _captured = false;
            _socketClient.RecipeStart(_channel, recipe);
            _status = EDPStatus.Running;
        }

        public override void RecipeStop()
        {
            _socketClient.RecipeStop(_channel);
            _status = EDPStatus.Idle;
        }

        public override void StepStart(string cfgName, int Index)
        {
            // Same pattern as RecipeStart, but for one step with a named config; the channel is
            // narrowed to a byte for this call.
            _captured = false;
            _socketClient.Start((byte)_channel, cfgName);
            _status = EDPStatus.Running;
        }

        public override void StepStop()
        {
            // Status stays Running here, so heartbeats remain paused until RecipeStop or Terminate
            // sets Idle.
            _socketClient.Stop((byte)_channel);
        }

        private void HeartBeat()
        {
            _epdIdle.CLK = Status == EDPStatus.Idle;

            // This is the rising edge: a heartbeat is sent at once and the 30000 ms window starts.
            if (_epdIdle.Q)
            {
                _socketClient.SendHeartBeat();
                _heartBeatTimer.Restart();
                _isHeartBeatReceived = false;
            }
            else if (_epdIdle.M)
            {
                // While Idle continues, another heartbeat goes out every 30000 ms. If the previous
                // heartbeat got no HeartBeat reply by then, an error is logged, except in
                // simulator mode.
                if (_heartBeatTimer.ElapsedMilliseconds > 30000)
                {
                    if (!_isHeartBeatReceived && !SC.GetValue<bool>("System.IsSimulatorMode"))
                    {
                        LOG.Write(eEvent.ERR_EPD, Module, $"HeartBeat Error, EndPoint Device did not response in 5 seconds");
                    }

                    _socketClient.SendHeartBeat();
                    _heartBeatTimer.Restart();
                    _isHeartBeatReceived = false;
                }
            }
            else
            {
                // Leaving Idle stops the timer; the next rising edge restarts it.
                _heartBeatTimer.Stop();
            }
        }

        private void OnConnect()
        {
            LOG.Write(eEvent.INFO_EPD, Module, $"Endpoint connected");
        }

        private void OnDisConnect()
        {
            LOG.Write(eEvent.INFO_EPD, Module, $"Endpoint disconnected");
        }

        private void OnEPDSocketReceive(string type, byte[] data, int length)
        {
            StringJoin(" ", data, length);
        }

        private void OnEPDSocketSend(string type, byte[] data)
        {
            string content = StringJoin(" ", data, data.Length);
            // Every send is hex-formatted, but heartbeat sends are not logged, which keeps the
            // periodic ping out of the log.
            if (type != "HeartBeat")
                LOG.Write(eEvent.INFO_EPD, Module, $"Endpoint Send=> Type:{type}, Data:{content}");
        }

        private void OnError(int command, int errorCode)
        {
            // Falls back to the raw numeric code when ErrorMap has no text for it. The command
            // number is shown as its EPDCommand enum name.
            string errorInfo = errorCode.ToString();
            if (EPDDefine.ErrorMap.ContainsKey(errorCode))
            {
                errorInfo = EPDDefine.ErrorMap[errorCode];
            }

            string info = $"EndPoint Command {((EPDCommand)command).ToString()} Failed: {errorInfo}";
            LOG.Write(eEvent.ERR_EPD, Module, $"{info}");
        }

        /// <summary>
        /// Dispatches each parsed reply by command, and obj's type differs per command. Most cases
        /// check the type or the map key first and leave their target unchanged when either does
        /// not match.
        /// </summary>
        private void OnEPDReply(EPDCommand cmd, object obj)
        {
            switch (cmd)
            {
                case EPDCommand.QueryCfgList:
                    {
                        if (obj is List<string>) _cfgFileList = (List<string>)obj;
                        break;
                    }
                case EPDCommand.QueryState:
                    {
                        if (obj is ushort)
                        {
                            ushort state = (ushort)obj;
                            if (EPDDefine.StateMap.ContainsKey(state))
                            {
                                EPDState = EPDDefine.StateMap[state];
                            }
                        }
                        break;
                    }
                case EPDCommand.QueryVer:
                    {
                        EPDVersion = obj.ToString();
                        break;
                    }

                case EPDCommand.Connect:
                    {
                        _connected = true;
                        break;
                    }
                case EPDCommand.HeartBeat:
                    {
                        // Acknowledges the last heartbeat, so HeartBeat's next 30000 ms check does
                        // not log an error.
                        _isHeartBeatReceived = true;
                        break;
                    }
                case EPDCommand.QueryRunStatus:
                    {
                        if (obj is ushort)
                        {
                            ushort status = (ushort)obj;
                            if (EPDDefine.RunStatusMap.ContainsKey(status))
                                EPDRunStatus = EPDDefine.RunStatusMap[status];


                        }
                        break;

                    }
                case EPDCommand.Event:
                    {
                        // The first element of the reply list holds the event code. Only an int
                        // equal to 7 sets _captured; any other value changes nothing.
                        object data = ((obj as List<object>))[0];
                        if (!(data is int)) break;
                        int ev = (int)data;
                        if (ev == 7)
                        {
                            _captured = true;
                        }
                        break;
                    }
                case EPDCommand.QueryOperateMode:
                    {
                        if (!(obj is ushort)) break;
                        ushort value = (ushort)obj;
                        if (!EPDDefine.ModeMap.ContainsKey(value)) break;
                        EPDMode = EPDDefine.ModeMap[value];
                        break;
                    }
                case EPDCommand.GetSensorStatus:
                    {
                        List<string> value = obj as List<string>;
                        // Requires at least two entries, but only the first is kept.
                        if (value == null || value.Count < 2) break;
                        SensorStatus = value[0];
                        break;
                    }
                case EPDCommand.GetRecipesList:
                    {
                        List<string> fileNames = obj as List<string>;
                        if (fileNames == null) break;
                        //the first three response lines are headers 
                        _cfgFileList = fileNames.GetRange(3, fileNames.Count - 3);
                        SensorStatus = fileNames[0];
                        break;
                    }
                case EPDCommand.AsciiEvent:
                    {
                        string sReply = obj.ToString();
                        // An exact, case-sensitive match on "ENDPOINT" sets _captured.
                        if (sReply == "ENDPOINT")
                        {
                            _captured = true;
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// Formats the first length bytes as two-digit uppercase hex joined by separator; for
        /// example, {0x0A, 0xFF} with " " gives "0A FF". A null or empty array gives an empty
        /// string. Otherwise the first byte is written even when length is 0.
        /// </summary>
        private string StringJoin(string separator, byte[] values, int length)
        {
            if (values == null || values.Length == 0)
            {
                return string.Empty;
            }

            if (separator == null) separator = string.Empty;

            var sb = new StringBuilder(String.Format("{0:X2}", values[0]));
            for (int i = 1; i < length; i++)
                sb.Append(String.Format("{0}{1:X2}", separator, values[i]));

            return sb.ToString();
        }

        public override void QueryConfigList()
        {
            // The reply arrives later through OnEPDReply and replaces CFGFileList.
            _socketClient.QueryConfigList();
        }
    }
}
