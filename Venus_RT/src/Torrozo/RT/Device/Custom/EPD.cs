/*
 * Drives an endpoint-detection unit for one process module. Initialize reads the channel number,
 * publishes connection and channel status, registers a SetConfig operation, starts a periodic
 * monitor job and subscribes to callback events. The monitor sends a rolling heartbeat counter and
 * counts an echo of the same value as connected. On the connect edge it registers the duplex
 * callback client, and on the disconnect edge it unregisters it. Recipe and step calls reach the
 * service only while connected, and StepStart turns a "key=value;" string into an EPDConfig. A
 * trigger callback for this channel sets the flag that Captured reports, and StepStart clears it.
 */
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using EPInterface;
using MECF.Framework.Common.Equipment;
using System;
using System.Collections.Generic;
using System.Threading;
using Venus_Core;
using Venus_RT.Devices;

namespace Torrozo.RT.Device.Custom
{
    public class EPDDevice : JetEPDBase
    {
        private PeriodicJob _monitorThead;
        /// <summary>
        /// Used as edge detectors. M holds the last clocked input, and Q is read as the edge that
        /// fires connect or disconnect handling.
        /// </summary>
        private R_TRIG _triggerConnected = new R_TRIG();
        private R_TRIG _triggerNotConnected = new R_TRIG();
        /// <summary>
        /// Read once in Initialize; callbacks carrying any other channel number are ignored.
        /// </summary>
        private int _channel;
        private string _channelStatus;
        /// <summary>
        /// Guards the triggers and the heartbeat counter shared by the monitor job and Reset.
        /// </summary>
        private object _lockerTrigger = new object();
        /// <summary>
        /// Rolling heartbeat value, kept within 1 to 10000 by OnTimer.
        /// </summary>
        private int _connectionCounter = 0;
        /// <summary>
        /// Set by a trigger on this channel and cleared when a step starts; Captured
        /// reports it.
        /// </summary>
        private bool _isEnd = false;

        public override bool Captured
        {
            get
            {
                return _isEnd;
            }
        }
        public override bool IsEPDConnected
        {
            get
            {
                // Reflects the last heartbeat result held by the trigger, not a live check of the
                // link.
                return _triggerConnected.M;
            }
        }

        /// <summary>
        /// Neither property has a setter or initializer, and this class never assigns them.
        /// </summary>
        public override EDPStatus Status { get; }
        public override List<string> CFGFileList { get; }

        public EPDDevice(ModuleName mod)
        {
            Name = VenusDevice.EPD.ToString();
            Module = mod.ToString();
        }

        public override bool Initialize()
        {
            // The key is built from the module name, so each module reads its own channel number.
            _channel = SC.GetValue<int>($"{Module}.EPD.ChannelNumber");

            DATA.Subscribe($"{Module}.{Name}.IsConnected", () => IsEPDConnected);
            DATA.Subscribe($"{Module}.{Name}.CurrentChannel", () => _channel);
            DATA.Subscribe($"{Module}.{Name}.ChannelStatus", () => _channelStatus);
            // SetConfig is routed to Debug, which starts a step from the operation arguments.
            OP.Subscribe($"{Module}.{Name}.SetConfig", Debug);

            // Runs OnTimer periodically under the name EPDMonitor.
            _monitorThead = new PeriodicJob(100, OnTimer, "EPDMonitor", true, true);
            // Handlers attach to the shared callback singleton, so every EPDDevice sees every
            // channel's events and filters them by channel.
            EPDCallbackClient.Instance.Notify += Instance_Notify;
            EPDCallbackClient.Instance.Trigger += Instance_Trigger;
            return true;
        }

        public override void RecipeStart(string recipeName)
        {
            // Skips the call instead of throwing; the caller is told only through the log.
            if (!IsEPDConnected)
            {
                LOG.Write(eEvent.WARN_HARDWARE_ERROR, Module, "EPD not connected, call recipe start ignored");
                return;
            }
            EV.PostInfoLog(Module, $"{Module} {Name}, Notify EPD recipe {recipeName} start");
            Singleton<EPDClient>.Instance.Service.RecipeStart(_channel, recipeName);
        }
        public override void RecipeStop()
        {
            if (!IsEPDConnected)
            {
                LOG.Write(eEvent.WARN_HARDWARE_ERROR, Module, "EPD not connected, call recipe start ignored");
                return;
            }
            EV.PostInfoLog(Module, $"{Module} {Name}, Notify EPD recipe stopped");
            Singleton<EPDClient>.Instance.Service.RecipeStop(_channel);
        }
        public override void StepStart(string config, int index)
        {
            // Cleared before the connection check, so Captured reads false for the new step even
            // when the EPD is offline and the call is skipped.
            _isEnd = false;
            if (!IsEPDConnected)
            {
                LOG.Write(eEvent.WARN_HARDWARE_ERROR, Module, "EPD not connected, call step start ignored");
                return;
            }
            EV.PostInfoLog(Module, $"{Module} {Name}, Notify EPD recipe step {index + 1} start");
            EV.PostInfoLog(Module, $"{Module} {Name}, EPD config " + config);
            try
            {
                EPInterface.Datas.EPDConfig epdConfig = new EPInterface.Datas.EPDConfig();
                // Only column 0 is filled from the string; columns 1 and 2 keep their constructed
                // defaults.
                epdConfig.nParameterCount = 1;
                // Example: "ExposureTime=20;WaveLengthA=309;Fd=A" sets the exposure to 20, the
                // first wavelength slot to 309 and cFunc to "A".
                string[] values = config.Split(';');
                foreach (var item in values)
                {
                    // Skips empty pieces, such as the one after a trailing ';', and pieces without
                    // exactly one '=', such as "a=b=c".
                    if (string.IsNullOrEmpty(item)) continue;
                    string[] kv = item.Split('=');
                    if (kv.Length != 2) continue;
                    // Keys match exactly and case-sensitively, and keys not listed are ignored.
                    switch (kv[0])
                    {
                        case "ExposureTime":
                            epdConfig.Columns[0].nCCDExposureTime = int.Parse(kv[1]);
                            break;
                        case "WaveLengthA":
                            // ushort.Parse throws on negative values or values above 65535, which
                            // aborts the whole step start.
                            epdConfig.Columns[0].nWaveLength[0] = ushort.Parse(kv[1]);
                            break;
                        case "BinningA":
                            epdConfig.Columns[0].nBinning[0] = ushort.Parse(kv[1]);
                            break;
                        case "WaveLengthB":
                            epdConfig.Columns[0].nWaveLength[1] = ushort.Parse(kv[1]);
                            break;
                        case "BinningB":
                            epdConfig.Columns[0].nBinning[1] = ushort.Parse(kv[1]);
                            break;
                        case "WaveLengthC":
                            epdConfig.Columns[0].nWaveLength[2] = ushort.Parse(kv[1]);
                            break;
                        case "BinningC":
                            epdConfig.Columns[0].nBinning[2] = ushort.Parse(kv[1]);
                            break;
                        case "WaveLengthD":
                            epdConfig.Columns[0].nWaveLength[3] = ushort.Parse(kv[1]);
                            break;
                        case "BinningD":
                            epdConfig.Columns[0].nBinning[3] = ushort.Parse(kv[1]);
                            break;
                        case "Fd":
                            epdConfig.Columns[0].cFunc = kv[1];
                            break;
                        case "PrefilterTime":
                            epdConfig.Columns[0].nPreFilterTime = int.Parse(kv[1]);
                            break;
                        case "PostfilterTime":
                            epdConfig.Columns[0].nPostFilterTime = int.Parse(kv[1]);
                            break;
                        case "AlgorithmType":
                            // Unrecognised algorithm names become ALG_NONE rather than failing.
                            epdConfig.Columns[0].algorithmType = MapType(kv[1]);
                            break;
                        case "Criteria":
                            // Parsed as float and then widened into the double field, so "0.1" is
                            // stored as about 0.100000001490116.
                            epdConfig.Columns[0].nCriteria = float.Parse(kv[1]);
                            break;
                        case "DelayTime":
                            epdConfig.Columns[0].nDelayTime = int.Parse(kv[1]);
                            break;
                        case "ValidationTime":
                            epdConfig.Columns[0].nValidationTime = int.Parse(kv[1]);
                            break;
                        case "ValidationValue":
                            epdConfig.Columns[0].nValidationValue = int.Parse(kv[1]);
                            break;
                        case "TimeWindow":
                            epdConfig.Columns[0].nTimeWindow = int.Parse(kv[1]);
                            break;
                        case "MinimalTime":
                            epdConfig.Columns[0].nMinimalTime = int.Parse(kv[1]);
                            break;
                        case "PostponeTime":
                            epdConfig.Columns[0].nPostponeTime = int.Parse(kv[1]);
                            break;
                        case "Control":
                            // Convert.ToBoolean accepts only "true" or "false", ignoring case, so
                            // "1" throws FormatException and the step is not started.
                            epdConfig.Columns[0].bControl = Convert.ToBoolean(kv[1]);
                            break;
                        case "Normalization":
                            epdConfig.Columns[0].bNormalization = Convert.ToBoolean(kv[1]);
                            break;
                        case "EnablePostponePercent":
                            epdConfig.Columns[0].bPostponePercent = Convert.ToBoolean(kv[1]);
                            break;
                        case "EnableCriterialPercent":
                            epdConfig.Columns[0].bCriteriaPercent = Convert.ToBoolean(kv[1]);
                            break;
                        case "EnableEventTrigger":
                            epdConfig.Columns[0].bEvtTrigger = Convert.ToBoolean(kv[1]);
                            break;
                    }
                }
                // Reached only if every parse succeeded. The step name uses the zero-based index,
                // so index 0 becomes "step0" while the log above shows step 1.
                Singleton<EPDClient>.Instance.Service.StartByConfig(_channel, index, $"step{index}", epdConfig);
            }
            catch (Exception ex)
            {
                // Any parse or service failure is logged and swallowed here, and Captured stays
                // false.
                LOG.WriteExeption(ex);
            }
        }

        /// <summary>
        /// Translates recipe algorithm names into service enum values with an exact, case-sensitive
        /// match. Both "Unknown" and any unlisted text yield ALG_NONE.
        /// </summary>
        private EPInterface.Datas.AlgorithmType MapType(string type)
        {
            switch (type)
            {
                case "Unknown":
                    return EPInterface.Datas.AlgorithmType.ALG_NONE;
                case "Above_ABS_Value":
                    return EPInterface.Datas.AlgorithmType.ALG_RISE_VALUE;
                case "Below_ABS_Value":
                    return EPInterface.Datas.AlgorithmType.ALG_FALL_VALUE;
                case "Drop_Percent":
                    return EPInterface.Datas.AlgorithmType.ALG_FALL_PERCENT;
                case "Up_Percent":
                    return EPInterface.Datas.AlgorithmType.ALG_RISE_PERCENT;
                case "Range_In":
                    return EPInterface.Datas.AlgorithmType.ALG_RANGE_IN;
                case "Gradient":
                    return EPInterface.Datas.AlgorithmType.ALG_GRADIENT;
                case "Peek":
                    return EPInterface.Datas.AlgorithmType.ALG_PEAK;
                case "Valley":
                    return EPInterface.Datas.AlgorithmType.ALG_VALLEY;
                case "Min_Drop_Percent":
                    return EPInterface.Datas.AlgorithmType.ALG_MIN_FALL_PERCENT;
                case "Min_Up_Percent":
                    return EPInterface.Datas.AlgorithmType.ALG_MIN_RISE_PERCENT;
                case "Max_Drop_Percent":
                    return EPInterface.Datas.AlgorithmType.ALG_MAX_FALL_PERCENT;
                case "Max_Up_Percent":
                    return EPInterface.Datas.AlgorithmType.ALG_MAX_RISE_PERCENT;
                case "Rise_Fall":
                    return EPInterface.Datas.AlgorithmType.ALG_RISE_FALL;
                case "Fall_Rise":
                    return EPInterface.Datas.AlgorithmType.ALG_FALL_RISE;
                default:
                    return EPInterface.Datas.AlgorithmType.ALG_NONE;
            }
        }

        public override void StepStop()
        {
            if (!IsEPDConnected)
            {
                LOG.Write(eEvent.WARN_HARDWARE_ERROR, Module, "EPD not connected, call step stop ignored");
                return;
            }
            EV.PostInfoLog(Module, $"{Module} {Name}, Notify EPD recipe step stopped");
            // Stops the whole channel; no step index is sent.
            Singleton<EPDClient>.Instance.Service.Stop(_channel);
        }

        private bool OnTimer()
        {
            try
            {
                // Both branches below leave isConnected true, so the heartbeat is sent on every
                // tick whether or not the link is currently up.
                bool isConnected = false;
                lock (_lockerTrigger)
                {
                    isConnected = _triggerConnected.M;
                    if (!_triggerConnected.M)
                        isConnected = true;
                    if (isConnected)
                    {
                        _connectionCounter++;
                        // Wraps from 10000 back to 1, so 0 is never sent. A heartbeat reply of 0,
                        // the proxy's fallback, therefore can never count as an echo.
                        if (_connectionCounter > 10000)
                            _connectionCounter = 1;

                        // Connected only when the service echoes exactly the counter sent. For
                        // example, sending 42 and receiving 42 gives true, while receiving 0 gives
                        // false.
                        _triggerConnected.CLK = _connectionCounter == Singleton<EPDClient>.Instance.Service.Heartbeat(_connectionCounter);
                        // Clocked with the inverse of the state just updated, so its edge marks
                        // the tick on which the echo stopped matching.
                        _triggerNotConnected.CLK = !_triggerConnected.M;
                        if (_triggerConnected.Q)
                        {
                            // On the connect edge, registers the duplex callback channel so that
                            // Notify and Trigger events start arriving.
                            Singleton<EPDCallbackClient>.Instance.Init();
                            EV.PostInfoLog(Module, $"{Module} {Name}, EPD Connected");
                        }

                        if (_triggerConnected.M)
                        {
                            // Refreshed only while connected; after a disconnect the last status
                            // text remains.
                            _channelStatus = Singleton<EPDClient>.Instance.Service.QueryState(_channel).ToString();
                        }

                        if (_triggerNotConnected.Q)
                        {
                            // On the disconnect edge, withdraws the callback registration.
                            Singleton<EPDCallbackClient>.Instance.Stop();
                            EV.PostWarningLog(Module, $"{Module} {Name}, EPD disconnected");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // If Heartbeat or QueryState throws inside the lock, the triggers keep their
                // previous states until the next tick.
                LOG.WriteExeption(ex);
            }
            return true;
        }

        public override void QueryConfigList()
        {
            
        }

        /// <summary>
        /// Drops notifications for other channels and only logs this channel's feedback.
        /// </summary>
        private void Instance_Notify(int channel, string e)
        {
            if (_channel != channel)
                return;
            EV.PostInfoLog(Module, $"{Module} {Name}, EPD Feedback:{e}");
        }
        private void Instance_Trigger(int channel, TriggerEventArgs e)
        {
            if (_channel != channel)
                return;
            // Stays set for the rest of the step; only StepStart or Debug clears it.
            _isEnd = true;
            EV.PostInfoLog(Module, $"{Module} {Name}, EPD: {e.Channel}.{e.Name} Triggered");
        }

        public override void Monitor()
        {
        }

        public override void Terminate()
        {
        }

        /// <summary>
        /// Acts only while disconnected, setting the reset flag on both triggers; a connected link
        /// is left alone.
        /// </summary>
        public override void Reset()
        {
            lock (_lockerTrigger)
            {
                if (!_triggerConnected.M)
                {
                    _triggerConnected.RST = true;
                    _triggerNotConnected.RST = true;
                }
            }
        }

        /// <summary>
        /// Operation handler where args[0] is the step index and args[1] is the config string in
        /// StepStart's key=value format. Fewer than two arguments throws here, outside StepStart's
        /// try block.
        /// </summary>
        private bool Debug(out string reason, int time, object[] args)
        {
            if (!IsEPDConnected)
            {
                LOG.Write(eEvent.WARN_EQUIPMENT_NOT_EXEC, Module, $"{Module} {Name} not connected, can not set config");
                reason = $"{Module} {Name} not connected, can not set config";
                return false;
            }
            _isEnd = false;
            StepStart(args[1].ToString(), Convert.ToInt32(args[0]));
            reason = "";
            return true;
        }
    }

    /// <summary>
    /// Receives duplex callbacks from the service and re-raises them as events. Init and Stop
    /// register and unregister the callback channel, and EPDDevice's connection edges drive both.
    /// </summary>
    public class EPDCallbackClient : Singleton<EPDCallbackClient>, IEPDCallback
    {
        private EPDCallbackServiceClient _service;

        public event Action<int, string> Notify;
        public event Action<int, TriggerEventArgs> Trigger;

        public EPDCallbackClient()
        {
            _service = new EPDCallbackServiceClient(this);
        }

        public void Init()
        {
            _service.Register();
        }
        public void Stop()
        {
            _service.UnRegister();
        }

        public void OnNotify(int channel, EPInterface.Data.EPDEventType EventType, string message)
        {
            // Joins the event type and message into one "Type:message" string; nothing is raised
            // when no handler is attached.
            Notify?.Invoke(channel, $"{EventType}:{message}");
        }

        public void OnTrigger(int channel, string name, long ticket)
        {
            // Wraps the arguments in TriggerEventArgs, whose Channel repeats the first event
            // argument.
            Trigger?.Invoke(channel, new TriggerEventArgs()
            {
                Channel = channel,
                Name = name,
                Ticket = ticket
            });
        }
    }

    public class TriggerEventArgs
    {
        public int Channel { get; set; }
        public string Name { get; set; }
        public long Ticket { get; set; }
    }

	/// <summary>
	/// Duplex client whose InstanceContext wraps the given callback object, so that service
	/// callbacks land in EPDCallbackClient.
	/// </summary>
	public class EPDCallbackServiceClient : Torrozo.Core.WCF.DuplexChannelServiceClientWrapper<IEPDCallbackService>
	{
		/// <summary>
		/// Guid.Empty means no registration has been made yet; Register replaces it with a new id
		/// each time.
		/// </summary>
		System.Guid _clientId = System.Guid.Empty;
		public EPDCallbackServiceClient(IEPDCallback callback)
			: base(new System.ServiceModel.InstanceContext(callback), "Client_IEPDCallbackService", "IEPDCallbackService")
		{ }

		public void Register()
		{
			// Any earlier id is unregistered first, then a fresh id is sent, so each connect edge
			// uses a new id.
			if (_clientId != Guid.Empty) UnRegister();

			_clientId = System.Guid.NewGuid();
			Invoke(x => x.Register(_clientId));
		}

		public void UnRegister()
		{
			// Does not reset _clientId, so a later Register unregisters this same id again before
			// creating a new one.
			Invoke(x => x.UnRegister(_clientId));
		}
	}
}
