// Stand-in for the maker's framework: Torrozo.Core.RT.Device.IoPressureControl, a chamber's pressure gauges.
using System.Collections.Generic;
using System.Xml;
using Torrozo.Core.RT.Device.Unit;

namespace Torrozo.Core.RT.Device
{
    /// <summary>
    /// The chamber, foreline and Penning gauges of a process chamber. Model attributes: id,
    /// display, schematicId, aiPressureGauge, aiForelineGauge, aiPenningGauge (floats),
    /// diPressureGaugeFail, diForelineGaugeFail, diPenningGaugeFail (optional), unit.
    /// The gauges publish "&lt;Module&gt;.PressureGauge.Value", ".ForelineGauge.Value" and
    /// ".PenningGauge.Value".
    /// </summary>
    public class IoPressureControl : BaseDevice, IDevice
    {
        private readonly List<IoPressureGauge> _gauges = new List<IoPressureGauge>();

        public IoPressureGauge PressureGauge { get; }
        public IoPressureGauge ForelineGauge { get; }
        public IoPressureGauge PenningGauge { get; }

        public IoPressureControl(string module, XmlElement node, string ioModule = "")
        {
            Module = module;
            Name = node.GetAttribute("id");
            Display = node.GetAttribute("display");
            DeviceID = node.GetAttribute("schematicId");
            string unit = node.GetAttribute("unit");

            PressureGauge = Gauge("PressureGauge", node, ioModule, unit);
            ForelineGauge = Gauge("ForelineGauge", node, ioModule, unit);
            PenningGauge = Gauge("PenningGauge", node, ioModule, unit);
        }

        private IoPressureGauge Gauge(string name, XmlElement node, string ioModule, string unit)
        {
            var gauge = new IoPressureGauge(Module, name, ParseAiNode("ai" + name, node, ioModule), ParseDiNode("di" + name + "Fail", node, ioModule), unit);
            _gauges.Add(gauge);
            return gauge;
        }

        public bool Initialize()
        {
            bool ok = true;
            foreach (var g in _gauges)
                ok &= g.Initialize();
            return ok;
        }

        public void Monitor()
        {
            foreach (var g in _gauges)
                g.Monitor();
        }

        public void Reset()
        {
            foreach (var g in _gauges)
                g.Reset();
        }

        public void Terminate()
        {
            foreach (var g in _gauges)
                g.Terminate();
        }
    }
}
