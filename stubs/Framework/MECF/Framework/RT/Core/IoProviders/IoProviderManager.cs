// Stand-in for the maker's framework: MECF.Framework.RT.Core.IoProviders.IoProviderManager, loads the I/O provider configuration.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;
using MECF.Framework.Common.IOCore;
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.RT.Log;
using Torrozo.Core.Util;
using Venus_Core;

namespace MECF.Framework.RT.Core.IoProviders
{
    /// <summary>
    /// Reads the provider configuration file:
    /// <code>
    /// &lt;IoProviders&gt;
    ///   &lt;IoProvider module="PMA" name="TwincatIO" class="Venus_RT.Devices.TwincatIO" assembly="Venus_RT"
    ///               map="IoMap_PMA.xml" ioModule="PMA"&gt;
    ///     &lt;Parameter ip="127.0.0.1" port="851" /&gt;          (handed to the provider as is)
    ///     &lt;Block type="DI" offset="0" size="64" /&gt;          (optional)
    ///   &lt;/IoProvider&gt;
    /// &lt;/IoProviders&gt;
    /// </code>
    /// Each provider is created by reflection from class/assembly, initialized with its I/O map
    /// (a path relative to the configuration file's folder) and the IoManager buffers, then started.
    /// </summary>
    public class IoProviderManager
    {
        private readonly Dictionary<string, IoProvider> _providers = new Dictionary<string, IoProvider>();

        public ConfigType ConfigType { get; private set; }

        public void Initialize(string xmlConfigFile, ConfigType configType)
        {
            ConfigType = configType;
            var doc = new XmlDocument();
            doc.Load(xmlConfigFile);
            string folder = Path.GetDirectoryName(Path.GetFullPath(xmlConfigFile));

            foreach (XmlNode node in doc.SelectNodes("IoProviders/IoProvider"))
            {
                if (!(node is XmlElement element))
                    continue;

                string module = element.GetAttribute("module");
                string name = element.GetAttribute("name");
                string source = module + "." + name;
                try
                {
                    IoProvider provider = CreateProvider(element.GetAttribute("class"), element.GetAttribute("assembly"));

                    var blocks = new List<IoBlockItem>();
                    foreach (XmlNode b in element.SelectNodes("Block"))
                    {
                        if (b is XmlElement be)
                        {
                            blocks.Add(new IoBlockItem
                            {
                                Type = be.GetAttribute("type"),
                                Offset = int.Parse(be.GetAttribute("offset")),
                                Size = int.Parse(be.GetAttribute("size")),
                            });
                        }
                    }

                    var parameter = element.SelectSingleNode("Parameter") as XmlElement ?? doc.CreateElement("Parameter");
                    string map = Path.Combine(folder, element.GetAttribute("map").Replace('\\', Path.DirectorySeparatorChar));
                    string ioModule = element.HasAttribute("ioModule") ? element.GetAttribute("ioModule") : module;

                    provider.Initialize(module, name, blocks, Singleton<IoManager>.Instance, parameter, map, ioModule);
                    lock (_providers)
                    {
                        _providers[source] = provider;
                    }
                    provider.Start();
                    LOG.Write(eEvent.EV_DEVICE_INFO, module, $"I/O provider {source} started with map {element.GetAttribute("map")}");
                }
                catch (Exception ex)
                {
                    LOG.Write(eEvent.ERR_DEVICE_INFO, module, $"I/O provider {source} failed to initialize: {ex.Message}");
                }
            }
        }

        private static IoProvider CreateProvider(string className, string assemblyName)
        {
            Type type = null;
            if (!string.IsNullOrEmpty(assemblyName))
            {
                try
                {
                    type = Assembly.Load(assemblyName).GetType(className);
                }
                catch (Exception)
                {
                    // not loadable by name: look in the loaded assemblies
                }
            }
            if (type == null)
            {
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    type = asm.GetType(className);
                    if (type != null)
                        break;
                }
            }
            if (type == null)
                throw new Exception($"provider class {className} not found");
            return (IoProvider)Activator.CreateInstance(type);
        }

        /// <summary>The provider of that source name ("PMA.TwincatIO"), or null.</summary>
        public IoProvider GetProvider(string source)
        {
            lock (_providers)
            {
                return _providers.TryGetValue(source, out var p) ? p : null;
            }
        }

        public void Terminate()
        {
            List<IoProvider> providers;
            lock (_providers)
            {
                providers = new List<IoProvider>(_providers.Values);
            }
            foreach (var p in providers)
            {
                try
                {
                    p.Stop();
                }
                catch (Exception ex)
                {
                    LOG.Write(eEvent.ERR_DEVICE_INFO, p.Module, $"I/O provider {p.Source} failed to stop: {ex.Message}");
                }
            }
        }
    }
}
