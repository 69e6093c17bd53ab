// Stand-in for the maker's framework: Torrozo.Core.RT.Device.IoPressureControl, a chamber's pressure gauges.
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
    public class IoPressureControl : IoPressureGaugeGroup
    {
        public IoPressureGauge PressureGauge { get; }
        public IoPressureGauge ForelineGauge { get; }
        public IoPressureGauge PenningGauge { get; }

        public IoPressureControl(string module, XmlElement node, string ioModule = "")
            : base(module, node)
        {
            PressureGauge = AddGauge("PressureGauge", node, ioModule, true);
            ForelineGauge = AddGauge("ForelineGauge", node, ioModule, true);
            PenningGauge = AddGauge("PenningGauge", node, ioModule, true);
        }
    }
}
