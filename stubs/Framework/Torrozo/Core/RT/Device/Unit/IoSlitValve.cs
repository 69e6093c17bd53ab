// Stand-in for the maker's framework: Torrozo.Core.RT.Device.Unit.IoSlitValve, a slit valve with open/close outputs and feedbacks.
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
    /// Slit valve driven by doOpen/doClose with feedbacks diOpen/diClose.
    /// Operations: &lt;Module&gt;.&lt;Name&gt;.Open / .Close.
    /// </summary>
    public class IoSlitValve : BaseDevice, IDevice
    {
        private readonly DOAccessor _doOpen;
        private readonly DOAccessor _doClose;
        private readonly DIAccessor _diOpen;
        private readonly DIAccessor _diClose;
        private CylinderState _lastState = CylinderState.Unknown;

        public IoSlitValve(string module, XmlElement node, string ioModule = "")
            : base(module, node)
        {
            _doOpen = ParseDoNode("doOpen", node, ioModule);
            _doClose = ParseDoNode("doClose", node, ioModule);
            _diOpen = ParseDiNode("diOpen", node, ioModule);
            _diClose = ParseDiNode("diClose", node, ioModule);
        }

        public CylinderState State
        {
            get
            {
                bool open = _diOpen != null && _diOpen.Value;
                bool close = _diClose != null && _diClose.Value;
                if (open && close)
                    return CylinderState.Error;
                if (open)
                    return CylinderState.Open;
                if (close)
                    return CylinderState.Close;
                return CylinderState.Unknown;
            }
        }

        // CylinderState has aliases (Extend, Advance, Retract), so its ToString is not used for display.
        private static string StateText(CylinderState state) => new[] { "Open", "Close", "Unknown", "Error" }[(int)state];

        public bool IsOpen => State == CylinderState.Open;
        public bool IsClose => State == CylinderState.Close;

        public bool Initialize()
        {
            DATA.Subscribe($"{Module}.{Name}.State", () => StateText(State), SubscriptionAttribute.FLAG.IgnoreSaveDB);
            OP.Subscribe($"{Module}.{Name}.Open", (cmd, args) => SetSlitValve(true, out _));
            OP.Subscribe($"{Module}.{Name}.Close", (cmd, args) => SetSlitValve(false, out _));
            return true;
        }

        public bool SetSlitValve(bool open, out string reason)
        {
            if (_doOpen == null || _doClose == null)
            {
                reason = $"{Module}.{Name} has no open/close outputs";
                return false;
            }
            if (!_doOpen.SetValue(open, out reason) || !_doClose.SetValue(!open, out reason))
                return false;
            LOG.Write(eEvent.EV_DEVICE_INFO, Module, $"{(open ? "Open" : "Close")} {Module}.{Name}");
            return true;
        }

        /// <summary>Logs each change of the feedback state.</summary>
        public void Monitor()
        {
            var state = State;
            if (state != _lastState)
                LOG.Write(state == CylinderState.Error ? eEvent.WARN_DEVICE_INFO : eEvent.EV_DEVICE_INFO, Module, $"{Module}.{Name} is {StateText(state)}");
            _lastState = state;
        }

        public void Reset()
        {
            _lastState = CylinderState.Unknown;
        }

        /// <summary>Releases both outputs.</summary>
        public void Terminate()
        {
            if (_doOpen != null)
                _doOpen.SetValue(false, out _);
            if (_doClose != null)
                _doClose.SetValue(false, out _);
        }
    }
}
