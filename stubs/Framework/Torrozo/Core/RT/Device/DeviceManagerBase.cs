// Stand-in for the maker's framework: Torrozo.Core.RT.Device.DeviceManagerBase, creates the devices of a device model file.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;
using MECF.Framework.Common.Equipment;
using Torrozo.Core.RT.Log;

namespace Torrozo.Core.RT.Device
{
    /// <summary>
    /// Creates, registers (in DEVICE), monitors and terminates the devices. A device model file is
    /// <code>
    /// &lt;DeviceModelDefine type="JetPM2"&gt;
    ///   &lt;IoValves classType="Torrozo.Core.RT.Device.Unit.IoValve" assembly="MECF.Framework"&gt;
    ///     &lt;IoValve id="PV11Valve" display="PV11" schematicId="" doOpen="DO_PV11_Valve" /&gt;
    ///   &lt;/IoValves&gt;
    ///   ...
    /// &lt;/DeviceModelDefine&gt;
    /// </code>
    /// Each group names a class with a constructor (string module, XmlElement node, string
    /// ioModule); each of its elements is one device, created in file order (so a device that
    /// refers to others comes after them), registered as "&lt;module&gt;.&lt;id&gt;" and initialized.
    /// </summary>
    public abstract class DeviceManagerBase
    {
        private readonly List<IDevice> _devices = new List<IDevice>();
        private readonly HashSet<IDevice> _failing = new HashSet<IDevice>();

        public abstract bool Initialize();

        /// <summary>
        /// Loads the devices of a model file for module; their I/O points are looked up under
        /// ioModule. type must match the file's type attribute.
        /// </summary>
        public bool Initialize(string modelFile, string type, ModuleName module, string ioModule)
        {
            var doc = new XmlDocument();
            try
            {
                doc.Load(modelFile);
            }
            catch (Exception ex)
            {
                LOG.Write(eEvent.ERR_DEVICE_INFO, module.ToString(), $"Device model {modelFile} can not be loaded: {ex.Message}");
                return false;
            }

            var root = doc.DocumentElement;
            string fileType = root.GetAttribute("type");
            if (!string.IsNullOrEmpty(fileType) && fileType != type)
            {
                LOG.Write(eEvent.ERR_DEVICE_INFO, module.ToString(), $"Device model {modelFile} is of type {fileType}, not {type}");
                return false;
            }

            bool ok = true;
            foreach (XmlNode groupNode in root.ChildNodes)
            {
                if (!(groupNode is XmlElement group))
                    continue;

                Type deviceType = FindType(group.GetAttribute("classType"), group.GetAttribute("assembly"));
                if (deviceType == null)
                {
                    LOG.Write(eEvent.ERR_DEVICE_INFO, module.ToString(), $"Device class {group.GetAttribute("classType")} not found");
                    ok = false;
                    continue;
                }

                foreach (XmlNode deviceNode in group.ChildNodes)
                {
                    if (!(deviceNode is XmlElement element))
                        continue;
                    try
                    {
                        var device = (IDevice)Activator.CreateInstance(deviceType, module.ToString(), element, ioModule);
                        Add(module + "." + device.Name, device);
                    }
                    catch (Exception ex)
                    {
                        var inner = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                        LOG.Write(eEvent.ERR_DEVICE_INFO, module.ToString(), $"Device {module}.{element.GetAttribute("id")} ({deviceType.Name}) can not be created: {inner.Message}");
                        ok = false;
                    }
                }
            }
            return ok;
        }

        /// <summary>Adds a device under its own name (a PM device named "PMA").</summary>
        public void AddCustomDevice(IDevice device)
        {
            Add(device.Name, device);
        }

        /// <summary>Adds a device under "&lt;module&gt;.&lt;name&gt;" ("PMA.TurboPump").</summary>
        public void AddCustomModuleDevice(IDevice device)
        {
            Add(device.Module + "." + device.Name, device);
        }

        private void Add(string name, IDevice device)
        {
            lock (_devices)
            {
                _devices.Add(device);
            }
            DEVICE.AddDevice(name, device);
            if (!device.Initialize())
                LOG.Write(eEvent.ERR_DEVICE_INFO, device.Module, $"Device {name} failed to initialize");
        }

        private static Type FindType(string className, string assemblyName)
        {
            if (string.IsNullOrEmpty(className))
                return null;
            if (!string.IsNullOrEmpty(assemblyName))
            {
                try
                {
                    var t = Assembly.Load(assemblyName).GetType(className);
                    if (t != null)
                        return t;
                }
                catch (Exception)
                {
                    // fall back to the loaded assemblies
                }
            }
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                var t = asm.GetType(className);
                if (t != null)
                    return t;
            }
            return null;
        }

        /// <summary>Calls every device's Monitor; a failure is logged once until the device monitors cleanly again.</summary>
        public virtual void Monitor()
        {
            foreach (var device in Snapshot())
            {
                try
                {
                    device.Monitor();
                    _failing.Remove(device);
                }
                catch (Exception ex)
                {
                    if (_failing.Add(device))
                        LOG.Write(eEvent.ERR_DEVICE_INFO, device.Module, $"{device.Module}.{device.Name} monitor failed: {ex.Message}");
                }
            }
        }

        public virtual void Reset()
        {
            foreach (var device in Snapshot())
            {
                try
                {
                    device.Reset();
                }
                catch (Exception ex)
                {
                    LOG.Write(eEvent.ERR_DEVICE_INFO, device.Module, $"{device.Module}.{device.Name} reset failed: {ex.Message}");
                }
            }
        }

        public virtual void Terminate()
        {
            foreach (var device in Snapshot())
            {
                try
                {
                    device.Terminate();
                }
                catch (Exception ex)
                {
                    LOG.Write(eEvent.ERR_DEVICE_INFO, device.Module, $"{device.Module}.{device.Name} terminate failed: {ex.Message}");
                }
            }
        }

        private List<IDevice> Snapshot()
        {
            lock (_devices)
            {
                return new List<IDevice>(_devices);
            }
        }
    }
}
