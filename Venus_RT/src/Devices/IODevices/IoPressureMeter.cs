/*
 * Exposes one pressure gauge wired to the I/O image. The constructor binds an analog input and an
 * optional gauge-fail digital input from the device's XML node. Value reads a 32-bit float packed
 * across two consecutive 16-bit input words. Initialize publishes the reading and a gauge data
 * record to the data center; Monitor, Reset and Terminate do nothing.
 */
using System;
using System.Xml;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using MECF.Framework.Common.Equipment;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.DataCenter;

namespace Venus_RT.Devices.IODevices
{
    public class IoPressureMeter : BaseDevice, IDevice
    {
        public bool GaugeAlarm
        {
            // When no gauge-fail input is configured, no alarm is reported.
            get { return _diGaugeFail == null ? false : _diGaugeFail.Value; }
        }

        public double Value
        {
            get
            {
                // Takes the two low-order bytes of the word at Index, then those of the word at
                // Index+1, and reads the four bytes as one float; the word at Index supplies bytes
                // 0 and 1.
                byte[] buffer = BitConverter.GetBytes(_ai.Buffer[_ai.Index]);
                byte[] buffer1 = BitConverter.GetBytes(_ai.Buffer[_ai.Index + 1]);
                var buf = new byte[] { buffer[0], buffer[1], buffer1[0], buffer1[1] };
                return BitConverter.ToSingle(buf, 0);
            }
        }

        public string Unit { get; set; }

        readonly AIAccessor _ai;
        readonly DIAccessor _diGaugeFail;

        double min = -3276.8;
        double max = 29490.3;
        public IoPressureMeter(string module, XmlElement node, string ioModule = "")
        {
            Module = module;
            Name = node.GetAttribute("id");
            Display = node.GetAttribute("display");
            DeviceID = node.GetAttribute("schematicId");
            Unit = node.GetAttribute("unit");


            _ai = ParseAiNode("aiValue", node, ioModule);
            _diGaugeFail = ParseDiNode("diGaugeFail", node, ioModule);

            min = 32767 * min / 10d;
            max = 32767 * max / 10d;
        }


        public bool Initialize()
        {
            // Both entries are read through lambdas, so each publish re-reads Value from the input
            // buffer. Neither entry is saved to the database.
            DATA.Subscribe(Module + "." + Name + ".Value", () => Value, Torrozo.Core.Util.SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe(Module + "." + Name, () => new AITPressureMeterData()
            {
                DeviceName = Name,
                DeviceSchematicId = this.DeviceID,
                DisplayName = this.Display,
                FeedBack = this.Value,
                Unit = this.Unit,
                GaugeAlarm = GaugeAlarm,
                FormatString = "F1"
            }, Torrozo.Core.Util.SubscriptionAttribute.FLAG.IgnoreSaveDB);
            return true;
        }

        public void Terminate() { }

        public void Monitor() { }

        public void Reset() { }
    }
}
