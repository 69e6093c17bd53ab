// Stand-in for the maker's framework: Torrozo.Core.RT.Device.Unit.IoValve, a valve on one digital output.
using System;
using System.Xml;
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.Util;

namespace Torrozo.Core.RT.Device.Unit
{
    /// <summary>
    /// Valve opened by the output doOpen; diOpenFeedback (optional) reports it open.
    /// Model attributes: id, display, schematicId, doOpen, diOpenFeedback, feedbackTimeout (ms, default 5000).
    /// Operations: &lt;Module&gt;.&lt;Name&gt;.Open / .Close; device function &lt;Module&gt;.&lt;Name&gt; with "true"/"false".
    /// </summary>
    public class IoValve : BaseDevice, IDevice
    {
        private readonly DOAccessor _doOpen;
        private readonly DIAccessor _diOpen;
        private readonly OutputFeedbackWatch _watch;

        public IoValve(string module, XmlElement node, string ioModule = "")
            : base(module, node)
        {
            _doOpen = ParseDoNode("doOpen", node, ioModule);
            _diOpen = ParseDiNode("diOpenFeedback", node, ioModule);
            _watch = new OutputFeedbackWatch(node);
        }

        /// <summary>Commanded state: the open output.</summary>
        public bool SetPoint => _doOpen != null && _doOpen.Value;

        /// <summary>Open state: the open feedback, or the open output when there is no feedback.</summary>
        public bool Status => _diOpen != null ? _diOpen.Value : SetPoint;

        /// <summary>Feedback has disagreed with the command for longer than the feedback timeout.</summary>
        public bool IsAlarm => _watch.Alarm;

        private AITValveData DeviceData => new AITValveData
        {
            Module = Module,
            DeviceName = Name,
            DeviceSchematicId = DeviceID,
            DisplayName = Display,
            SetPoint = SetPoint,
            Feedback = Status,
            IsAlarm = IsAlarm,
        };

        public bool Initialize()
        {
            DATA.Subscribe($"{Module}.{Name}.DeviceData", () => DeviceData, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe($"{Module}.{Name}.Status", () => Status, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            OP.Subscribe($"{Module}.{Name}.Open", (cmd, args) => TurnValve(true, out _));
            OP.Subscribe($"{Module}.{Name}.Close", (cmd, args) => TurnValve(false, out _));
            DEVICE.Register($"{Module}.{Name}", InvokeTurnValve);
            return true;
        }

        private bool? InvokeTurnValve(out string reason, int time, object[] param)
        {
            if (param == null || param.Length < 1 || !bool.TryParse(param[0]?.ToString(), out bool open))
            {
                reason = $"{Module}.{Name}: argument must be true or false";
                return false;
            }
            return TurnValve(open, out reason);
        }

        /// <summary>Opens (true) or closes the valve; false with reason when the output can not be set.</summary>
        public bool TurnValve(bool isOn, out string reason)
        {
            if (_doOpen == null)
            {
                reason = $"{Module}.{Name} has no open output";
                return false;
            }
            if (!_doOpen.SetValue(isOn, out reason))
            {
                LOG.Write(eEvent.WARN_IO_VALVE, Module, $"Can not {(isOn ? "open" : "close")} {Module}.{Name}: {reason}");
                return false;
            }
            _watch.OutputSet();
            reason = $"{(isOn ? "Open" : "Close")} valve {Name}";
            LOG.Write(eEvent.INFO_IO_VALVE, Module, $"{Module}.{Name} {(isOn ? "open" : "close")}");
            return true;
        }

        /// <summary>Raises the alarm (logged once) when the feedback disagrees with the command for longer than the timeout.</summary>
        public void Monitor()
        {
            if (_diOpen == null || _doOpen == null)
                return;
            if (_watch.Check(_doOpen.Value, _diOpen.Value))
                LOG.Write(eEvent.ERR_IO_VALVE, Module, $"{Module}.{Name} feedback is {(_diOpen.Value ? "open" : "closed")} but it was set {(_doOpen.Value ? "open" : "closed")} {_watch.Timeout} ms ago");
        }

        public void Reset()
        {
            _watch.Reset();
        }

        /// <summary>Closes the valve.</summary>
        public void Terminate()
        {
            TurnValve(false, out _);
        }
    }
}
