// Stand-in for the maker's framework: Torrozo.Core.RT.Device.Unit.IoSensor, a sensor on one digital input.
using System;
using System.Xml;
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.RT.Log;
using Torrozo.Core.Util;

namespace Torrozo.Core.RT.Device.Unit
{
    /// <summary>
    /// Digital sensor. Model attributes: id, display, schematicId, diSensor, normalValue (the
    /// value of the healthy state, default true). When the input leaves its normal value,
    /// Monitor logs a warning and calls WarningAction, once per departure.
    /// </summary>
    public class IoSensor : BaseDevice, IDevice
    {
        private readonly DIAccessor _diSensor;
        private readonly bool _normalValue = true;
        private bool _warned;

        /// <summary>Called when the sensor leaves its normal value.</summary>
        public Action WarningAction { get; set; }

        public IoSensor(string module, XmlElement node, string ioModule = "")
            : base(module, node)
        {
            _diSensor = ParseDiNode("diSensor", node, ioModule);
            if (bool.TryParse(node.GetAttribute("normalValue"), out bool normal))
                _normalValue = normal;
        }

        /// <summary>The input; false when it is not mapped.</summary>
        public bool Value => _diSensor != null && _diSensor.Value;

        /// <summary>The input differs from its normal value.</summary>
        public bool IsAbnormal => _diSensor != null && _diSensor.Value != _normalValue;

        private AITSensorData DeviceData => new AITSensorData
        {
            Module = Module,
            DeviceName = Name,
            DeviceSchematicId = DeviceID,
            DisplayName = Display,
            Value = Value,
            IsAlarm = IsAbnormal,
        };

        public bool Initialize()
        {
            DATA.Subscribe($"{Module}.{Name}.Value", () => Value, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe($"{Module}.{Name}.DeviceData", () => DeviceData, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            return true;
        }

        public void Monitor()
        {
            bool abnormal = IsAbnormal;
            if (abnormal && !_warned)
            {
                LOG.Write(eEvent.WARN_Sensor, Module, $"{Module}.{Name} is {Value}, normal is {_normalValue}");
                WarningAction?.Invoke();
            }
            _warned = abnormal;
        }

        /// <summary>A sensor still abnormal warns again on the next Monitor.</summary>
        public void Reset()
        {
            _warned = false;
        }

        /// <summary>No more warning actions are called.</summary>
        public void Terminate()
        {
            WarningAction = null;
        }
    }
}
