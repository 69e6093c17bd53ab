// Stand-in for the maker's framework: Torrozo.Core.RT.Device.Unit.IoPressureGauge, a pressure gauge read on one analog input.
using System.Xml;
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.RT.Log;
using Torrozo.Core.Util;

namespace Torrozo.Core.RT.Device.Unit
{
    /// <summary>
    /// Gauge whose reading is a float on aiValue; diGaugeFail (optional) reports a gauge fault.
    /// Model attributes: id, display, schematicId, aiValue, diGaugeFail, unit. Pressure
    /// controllers also build their gauges with the second constructor.
    /// </summary>
    public class IoPressureGauge : BaseDevice, IDevice
    {
        private readonly AIAccessor _aiValue;
        private readonly DIAccessor _diGaugeFail;
        private bool _alarmLogged;

        public string Unit { get; }

        public IoPressureGauge(string module, XmlElement node, string ioModule = "")
            : base(module, node)
        {
            Unit = node.GetAttribute("unit");
            _aiValue = ParseAiNode("aiValue", node, ioModule);
            _diGaugeFail = ParseDiNode("diGaugeFail", node, ioModule);
        }

        public IoPressureGauge(string module, string name, AIAccessor aiValue, DIAccessor diGaugeFail, string unit)
            : base(module, name, name, "")
        {
            Unit = unit;
            _aiValue = aiValue;
            _diGaugeFail = diGaugeFail;
        }

        /// <summary>The pressure read; 0 when the input is not mapped.</summary>
        public double Value => _GetRealFloat(_aiValue);

        public bool GaugeAlarm => _diGaugeFail != null && _diGaugeFail.Value;

        public bool Initialize()
        {
            DATA.Subscribe($"{Module}.{Name}.Value", () => Value, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe($"{Module}.{Name}.DeviceData", () => new AITPressureMeterData
            {
                Module = Module,
                DeviceName = Name,
                DeviceSchematicId = DeviceID,
                DisplayName = Display,
                FeedBack = Value,
                Unit = Unit,
                GaugeAlarm = GaugeAlarm,
                FormatString = "F1",
            }, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            return true;
        }

        /// <summary>Logs a gauge fault once each time it appears.</summary>
        public void Monitor()
        {
            bool alarm = GaugeAlarm;
            if (alarm && !_alarmLogged)
                LOG.Write(eEvent.ERR_DEVICE_INFO, Module, $"{Module}.{Name} gauge fault");
            _alarmLogged = alarm;
        }

        public void Reset()
        {
            _alarmLogged = false;
        }

        /// <summary>A fault still present is logged again after a restart.</summary>
        public void Terminate()
        {
            _alarmLogged = false;
        }
    }
}
