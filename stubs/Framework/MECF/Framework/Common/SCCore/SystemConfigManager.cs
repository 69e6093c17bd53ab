// Stand-in for the maker's framework: MECF.Framework.Common.SCCore.SystemConfigManager, loads and saves the settings file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using MECF.Framework.Common.Equipment;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.SCCore;
using Venus_Core;

namespace MECF.Framework.Common.SCCore
{
    /// <summary>
    /// The settings file is &lt;root&gt;&lt;config name="..." type="Integer|Double|Bool|String" value="..." /&gt;...&lt;/root&gt;.
    /// A change made through SetItemValue* is written back to the file at once.
    /// </summary>
    public class SystemConfigManager
    {
        private readonly object _lock = new object();
        private readonly Dictionary<string, SCConfigItem> _items = new Dictionary<string, SCConfigItem>(ModuleHelper.KeyComparer);
        private readonly List<string> _order = new List<string>();
        private string _path;

        public ConfigType ConfigType { get; private set; }

        public void Initialize(string path, ConfigType configType)
        {
            ConfigType = configType;
            _path = path;
            var doc = new XmlDocument();
            doc.Load(path);
            lock (_lock)
            {
                _items.Clear();
                _order.Clear();
                foreach (XmlElement e in doc.DocumentElement.SelectNodes("config"))
                {
                    string name = e.GetAttribute("name");
                    double min = e.HasAttribute("min") ? double.Parse(e.GetAttribute("min"), CultureInfo.InvariantCulture) : double.MinValue;
                    double max = e.HasAttribute("max") ? double.Parse(e.GetAttribute("max"), CultureInfo.InvariantCulture) : double.MaxValue;
                    var item = new SCConfigItem(name, e.GetAttribute("type"), e.GetAttribute("value"), min, max);
                    if (!_items.ContainsKey(name))
                        _order.Add(name);
                    _items[name] = item;
                }
            }
        }

        public bool ContainsItem(string name)
        {
            lock (_lock)
                return _items.ContainsKey(name);
        }

        /// <summary>The item of that name; a missing name throws, naming the key.</summary>
        public SCConfigItem GetConfigItem(string name)
        {
            lock (_lock)
            {
                if (_items.TryGetValue(name, out var item))
                    return item;
            }
            throw new KeyNotFoundException($"System config item '{name}' is not defined in {_path}");
        }

        public T GetValue<T>(string name)
        {
            object value = GetConfigItem(name).Value;
            if (value is T t)
                return t;
            return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }

        public void SetItemValue(string name, object value)
        {
            var item = GetConfigItem(name);
            lock (_lock)
                item.SetValue(value);
            LOG.Write(eEvent.EV_SYSTEM_CONFIG, "System", $"SC {name} set to {item.ValueText}");
            Save();
        }

        public void SetItemValueFromString(string name, string value)
        {
            var item = GetConfigItem(name);
            lock (_lock)
                item.SetValueFromString(value);
            LOG.Write(eEvent.EV_SYSTEM_CONFIG, "System", $"SC {name} set to {item.ValueText}");
            Save();
        }

        /// <summary>Writes every item back to the file it was loaded from.</summary>
        public void Save()
        {
            if (_path == null)
                return;
            lock (_lock)
            {
                var doc = new XmlDocument();
                doc.AppendChild(doc.CreateXmlDeclaration("1.0", "utf-8", null));
                var root = doc.CreateElement("root");
                doc.AppendChild(root);
                foreach (var name in _order)
                {
                    var item = _items[name];
                    var e = doc.CreateElement("config");
                    e.SetAttribute("name", item.Name);
                    e.SetAttribute("type", item.Type);
                    e.SetAttribute("value", item.ValueText);
                    if (item.Min != double.MinValue)
                        e.SetAttribute("min", item.Min.ToString("R", CultureInfo.InvariantCulture));
                    if (item.Max != double.MaxValue)
                        e.SetAttribute("max", item.Max.ToString("R", CultureInfo.InvariantCulture));
                    root.AppendChild(e);
                }
                doc.Save(_path);
            }
        }

        public void Terminate()
        {
            Save();
        }
    }
}
