// Stand-in for the maker's framework: Torrozo.Core.RT.Device.BaseDevice, the base of the I/O devices with the device-model parsers.
using System;
using System.Xml;
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.RT.Log;

namespace Torrozo.Core.RT.Device
{
    /// <summary>
    /// Module, name and display of a device, plus the helpers that bind it to I/O points and to
    /// other devices from its element in the device model file. An attribute names an I/O point
    /// without module, e.g. doOpen="DO_PV11_Valve"; the parsers prefix the I/O module
    /// ("PMA.DO_PV11_Valve") and look it up in the provider maps.
    /// </summary>
    public class BaseDevice
    {
        public string Module { get; set; }
        public string Name { get; set; }
        public string Display { get; set; }
        public string DeviceID { get; set; }

        /// <summary>"&lt;Module&gt;.&lt;Name&gt;".</summary>
        public string UniqueName => Module + "." + Name;

        public BaseDevice()
        {
        }

        public BaseDevice(string module, string name, string display, string deviceId)
        {
            Module = module;
            Name = name;
            Display = display;
            DeviceID = deviceId;
        }

        /// <summary>Module as given; name, display and device id from the element's id, display and schematicId.</summary>
        protected BaseDevice(string module, XmlElement node)
            : this(module, node.GetAttribute("id"), node.GetAttribute("display"), node.GetAttribute("schematicId"))
        {
        }

        protected DIAccessor ParseDiNode(string name, XmlElement node, string ioModule = "")
        {
            string point = PointName(name, node, ioModule);
            return point == null ? null : Found(IO.DI[point], "DI", point);
        }

        protected DOAccessor ParseDoNode(string name, XmlElement node, string ioModule = "")
        {
            string point = PointName(name, node, ioModule);
            return point == null ? null : Found(IO.DO[point], "DO", point);
        }

        protected AIAccessor ParseAiNode(string name, XmlElement node, string ioModule = "")
        {
            string point = PointName(name, node, ioModule);
            return point == null ? null : Found(IO.AI[point], "AI", point);
        }

        protected AOAccessor ParseAoNode(string name, XmlElement node, string ioModule = "")
        {
            string point = PointName(name, node, ioModule);
            return point == null ? null : Found(IO.AO[point], "AO", point);
        }

        /// <summary>
        /// The device whose id the attribute holds, in module ("&lt;module&gt;.&lt;id&gt;"); null when
        /// the attribute is absent. The device must have been created before this one.
        /// </summary>
        protected T ParseDeviceNode<T>(string module, string name, XmlElement node) where T : class
        {
            string id = node.GetAttribute(name).Trim();
            if (string.IsNullOrEmpty(id))
                return null;
            var device = DEVICE.GetDevice<T>(module + "." + id);
            if (device == null)
                LOG.Write(eEvent.ERR_DEVICE_INFO, Module, $"{Module}.{Name}: {name} device {module}.{id} is not defined (or not a {typeof(T).Name})");
            return device;
        }

        private static string PointName(string name, XmlElement node, string ioModule)
        {
            string point = node.GetAttribute(name).Trim();
            if (string.IsNullOrEmpty(point))
                return null;
            return string.IsNullOrEmpty(ioModule) ? point : ioModule + "." + point;
        }

        private T Found<T>(T accessor, string kind, string point) where T : class
        {
            if (accessor == null)
                LOG.Write(eEvent.ERR_DEVICE_INFO, Module, $"{Module}.{Name}: {kind} {point} is not in the I/O map");
            return accessor;
        }

        /// <summary>The float held by an analog input (words Index, low, and Index + 1); 0 when the input is not mapped.</summary>
        protected float _GetRealFloat(AIAccessor ai)
        {
            return ai == null ? 0f : ToFloat(ai.Buffer, ai.Index);
        }

        /// <summary>The float last written to an analog output; 0 when the output is not mapped.</summary>
        protected float _GetRealFloat(AOAccessor ao)
        {
            return ao == null ? 0f : ToFloat(ao.Buffer, ao.Index);
        }

        /// <summary>Writes a float into an analog output's two words; nothing when the output is not mapped.</summary>
        protected void _SetRealFloat(AOAccessor ao, float value)
        {
            if (ao == null)
                return;
            var bytes = BitConverter.GetBytes(value);
            ao.Buffer[ao.Index] = BitConverter.ToInt16(bytes, 0);
            ao.Buffer[ao.Index + 1] = BitConverter.ToInt16(bytes, 2);
        }

        /// <summary>The float of the analog input of that full name ("PMA.AI_X"); 0 when no provider maps it.</summary>
        protected float GetAiValue(string name)
        {
            return _GetRealFloat(IO.AI[name]);
        }

        private static float ToFloat(short[] buffer, int index)
        {
            var low = BitConverter.GetBytes(buffer[index]);
            var high = BitConverter.GetBytes(buffer[index + 1]);
            return BitConverter.ToSingle(new[] { low[0], low[1], high[0], high[1] }, 0);
        }
    }
}
