// Stand-in for the maker's framework: Torrozo.Core.RT.Device.Unit.IoSwitch, an on/off switch on one digital output.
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
    /// Switch on the output doSwitch; diFeedback (optional) reports it on.
    /// Model attributes: id, display, schematicId, doSwitch, diFeedback, feedbackTimeout (ms, default 5000).
    /// Operations: &lt;Module&gt;.&lt;Name&gt;.TurnOn / .TurnOff.
    /// </summary>
    public class IoSwitch : BaseDevice, IDevice
    {
        private readonly DOAccessor _doSwitch;
        private readonly DIAccessor _diFeedback;
        private readonly OutputFeedbackWatch _watch;

        public IoSwitch(string module, XmlElement node, string ioModule = "")
            : base(module, node)
        {
            _doSwitch = ParseDoNode("doSwitch", node, ioModule);
            _diFeedback = ParseDiNode("diFeedback", node, ioModule);
            _watch = new OutputFeedbackWatch(node);
        }

        public bool SetPoint => _doSwitch != null && _doSwitch.Value;

        /// <summary>On state: the feedback, or the output when there is no feedback.</summary>
        public bool Value => _diFeedback != null ? _diFeedback.Value : SetPoint;

        private AITSwitchData DeviceData => new AITSwitchData
        {
            Module = Module,
            DeviceName = Name,
            DeviceSchematicId = DeviceID,
            DisplayName = Display,
            SetPoint = SetPoint,
            Feedback = Value,
        };

        public bool Initialize()
        {
            DATA.Subscribe($"{Module}.{Name}.Value", () => Value, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe($"{Module}.{Name}.DeviceData", () => DeviceData, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            OP.Subscribe($"{Module}.{Name}.TurnOn", (cmd, args) => TurnOn());
            OP.Subscribe($"{Module}.{Name}.TurnOff", (cmd, args) => TurnOff());
            return true;
        }

        public bool TurnOn() => Set(true);

        public bool TurnOff() => Set(false);

        private bool Set(bool on)
        {
            if (_doSwitch == null)
            {
                LOG.Write(eEvent.WARN_DEVICE_INFO, Module, $"{Module}.{Name} has no output");
                return false;
            }
            if (!_doSwitch.SetValue(on, out string reason))
            {
                LOG.Write(eEvent.WARN_DEVICE_INFO, Module, $"Can not turn {(on ? "on" : "off")} {Module}.{Name}: {reason}");
                return false;
            }
            _watch.OutputSet();
            LOG.Write(eEvent.EV_DEVICE_INFO, Module, $"{Module}.{Name} turned {(on ? "on" : "off")}");
            return true;
        }

        /// <summary>Logs once when the feedback disagrees with the output for longer than the timeout.</summary>
        public void Monitor()
        {
            if (_diFeedback == null || _doSwitch == null)
                return;
            if (_watch.Check(_doSwitch.Value, _diFeedback.Value))
                LOG.Write(eEvent.WARN_DEVICE_INFO, Module, $"{Module}.{Name} feedback does not follow its output ({_doSwitch.Value})");
        }

        public void Reset()
        {
            _watch.Reset();
        }

        /// <summary>Turns the switch off.</summary>
        public void Terminate()
        {
            TurnOff();
        }
    }
}
