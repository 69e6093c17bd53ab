// Stand-in for the maker's framework: the gauge handling its pressure controllers (IoPressureControl, IoTMPressureCtrl) share, not a class of its own there.
using System.Collections.Generic;
using System.Xml;

namespace Torrozo.Core.RT.Device.Unit
{
    /// <summary>
    /// A device that owns pressure gauges: each one reads the float input "ai&lt;gauge&gt;" (and, where
    /// the device has fault inputs, "di&lt;gauge&gt;Fail") of the device's element, in the element's unit,
    /// and publishes "&lt;Module&gt;.&lt;gauge&gt;.Value". Initialize, Monitor, Reset and Terminate go to
    /// every gauge.
    /// </summary>
    public abstract class IoPressureGaugeGroup : BaseDevice, IDevice
    {
        private readonly List<IoPressureGauge> _gauges = new List<IoPressureGauge>();

        protected IoPressureGaugeGroup(string module, XmlElement node)
            : base(module, node)
        {
        }

        protected IoPressureGauge AddGauge(string name, XmlElement node, string ioModule, bool hasFailInput)
        {
            var value = ParseAiNode("ai" + name, node, ioModule);
            var fail = hasFailInput ? ParseDiNode("di" + name + "Fail", node, ioModule) : null;
            var gauge = new IoPressureGauge(Module, name, value, fail, node.GetAttribute("unit"));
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
