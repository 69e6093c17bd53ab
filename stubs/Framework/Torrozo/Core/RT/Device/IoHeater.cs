// Stand-in for the maker's framework: Torrozo.Core.RT.Device.IoHeater, a temperature controller on analog I/O.
using System;
using System.Globalization;
using System.Xml;
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.Util;

namespace Torrozo.Core.RT.Device
{
    /// <summary>
    /// Heater whose controller takes its temperature setpoint on aoSetPoint and reports the
    /// temperature on aiFeedback (floats). Model attributes: id, display, schematicId, aoSetPoint,
    /// aiFeedback, maxTemperature (setpoints above it are refused and a reading above it raises
    /// the alarm), unit.
    /// Operation: &lt;Module&gt;.&lt;Name&gt;.SetPoint (temperature).
    /// </summary>
    public class IoHeater : BaseDevice, IDevice
    {
        private readonly AOAccessor _aoSetPoint;
        private readonly AIAccessor _aiFeedback;
        private readonly double _maxTemperature = double.MaxValue;
        private bool _overTemperature;

        public string Unit { get; }

        public IoHeater(string module, XmlElement node, string ioModule = "")
            : base(module, node)
        {
            Unit = node.GetAttribute("unit");

            _aoSetPoint = ParseAoNode("aoSetPoint", node, ioModule);
            _aiFeedback = ParseAiNode("aiFeedback", node, ioModule);
            if (double.TryParse(node.GetAttribute("maxTemperature"), NumberStyles.Float, CultureInfo.InvariantCulture, out double max))
                _maxTemperature = max;
        }

        public double SetPoint => _GetRealFloat(_aoSetPoint);

        public double FeedBack => _GetRealFloat(_aiFeedback);

        private AITHeaterData DeviceData => new AITHeaterData
        {
            Module = Module,
            DeviceName = Name,
            DeviceSchematicId = DeviceID,
            DisplayName = Display,
            SetPoint = SetPoint,
            FeedBack = FeedBack,
            Scale = _maxTemperature == double.MaxValue ? 0 : _maxTemperature,
            Unit = Unit,
            IsAlarm = _overTemperature,
        };

        public bool Initialize()
        {
            DATA.Subscribe($"{Module}.{Name}.DeviceData", () => DeviceData, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe($"{Module}.{Name}.Temperature", () => FeedBack, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            OP.Subscribe($"{Module}.{Name}.SetPoint", (cmd, args) => RampTemp(Convert.ToSingle(args[0], CultureInfo.InvariantCulture)));
            return true;
        }

        /// <summary>Sends a new temperature setpoint; refused (false) below 0 or above maxTemperature.</summary>
        public bool RampTemp(float temperature)
        {
            if (_aoSetPoint == null)
            {
                LOG.Write(eEvent.WARN_DEVICE_IO_HEATER, Module, $"{Module}.{Name} has no setpoint output");
                return false;
            }
            if (temperature < 0 || temperature > _maxTemperature)
            {
                LOG.Write(eEvent.WARN_DEVICE_IO_HEATER, Module, $"{Module}.{Name} setpoint {temperature} is out of range [0, {_maxTemperature}]");
                return false;
            }
            _SetRealFloat(_aoSetPoint, temperature);
            LOG.Write(eEvent.INFO_DEVICE_IO_HEATER, Module, $"{Module}.{Name} set to {temperature}{Unit}");
            return true;
        }

        /// <summary>Raises the over-temperature alarm (logged once) while the reading exceeds maxTemperature.</summary>
        public void Monitor()
        {
            bool over = _aiFeedback != null && FeedBack > _maxTemperature;
            if (over && !_overTemperature)
                LOG.Write(eEvent.ERR_DEVICE_IO_HEATER, Module, $"{Module}.{Name} temperature {FeedBack} exceeds {_maxTemperature}");
            _overTemperature = over;
        }

        public void Reset()
        {
            _overTemperature = false;
        }

        /// <summary>Nothing stays commanded: the setpoint goes to 0.</summary>
        public void Terminate()
        {
            _SetRealFloat(_aoSetPoint, 0);
        }
    }
}
