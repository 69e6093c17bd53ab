// Stand-in for the maker's framework: Torrozo.Core.RT.Device.Unit.IoTMPressureCtrl, TM and load-lock gauges and pressure setpoints.
using System.Xml;
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.RT.Log;

namespace Torrozo.Core.RT.Device.Unit
{
    /// <summary>
    /// Gauges of the TM and the two load locks and the pressure setpoints the PLC controls them
    /// to. Model attributes: id, display, schematicId, unit, the gauge inputs aiTMPressureGauge,
    /// aiLLAPressureGauge, aiLLBPressureGauge, aiMFForelineGauge, aiLLAForelineGauge,
    /// aiLLBForelineGauge, and the setpoint outputs aoTMPressureSetPoint, aoLLAPressureSetPoint,
    /// aoLLBPressureSetPoint (floats). The gauges publish "&lt;Module&gt;.&lt;gauge&gt;.Value".
    /// </summary>
    public class IoTMPressureCtrl : IoPressureGaugeGroup
    {
        private readonly AOAccessor _aoTMPressure;
        private readonly AOAccessor _aoLLAPressure;
        private readonly AOAccessor _aoLLBPressure;

        public IoPressureGauge TMPressureGauge { get; }
        public IoPressureGauge LLAPressureGauge { get; }
        public IoPressureGauge LLBPressureGauge { get; }
        public IoPressureGauge MFForelineGauge { get; }
        public IoPressureGauge LLAForelineGauge { get; }
        public IoPressureGauge LLBForelineGauge { get; }

        public IoTMPressureCtrl(string module, XmlElement node, string ioModule = "")
            : base(module, node)
        {
            TMPressureGauge = AddGauge("TMPressureGauge", node, ioModule, false);
            LLAPressureGauge = AddGauge("LLAPressureGauge", node, ioModule, false);
            LLBPressureGauge = AddGauge("LLBPressureGauge", node, ioModule, false);
            MFForelineGauge = AddGauge("MFForelineGauge", node, ioModule, false);
            LLAForelineGauge = AddGauge("LLAForelineGauge", node, ioModule, false);
            LLBForelineGauge = AddGauge("LLBForelineGauge", node, ioModule, false);

            _aoTMPressure = ParseAoNode("aoTMPressureSetPoint", node, ioModule);
            _aoLLAPressure = ParseAoNode("aoLLAPressureSetPoint", node, ioModule);
            _aoLLBPressure = ParseAoNode("aoLLBPressureSetPoint", node, ioModule);
        }

        public bool SetTMPressure(int pressure) => SetPressure(_aoTMPressure, "TM", pressure);
        public bool SetLLAPressure(int pressure) => SetPressure(_aoLLAPressure, "LLA", pressure);
        public bool SetLLBPressure(int pressure) => SetPressure(_aoLLBPressure, "LLB", pressure);

        private bool SetPressure(AOAccessor ao, string chamber, int pressure)
        {
            if (ao == null)
            {
                LOG.Write(eEvent.WARN_DEVICE_INFO, Module, $"{Module}.{Name} has no {chamber} pressure setpoint output");
                return false;
            }
            _SetRealFloat(ao, pressure);
            LOG.Write(eEvent.EV_DEVICE_INFO, Module, $"{chamber} pressure setpoint {pressure}");
            return true;
        }
    }
}
