// Stand-in for the maker's framework: Torrozo.Core.RT.DataCenter.DataManager, holds the subscribed data getters by name.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using MECF.Framework.Common.Equipment;
using Torrozo.Core.RT.Log;
using Torrozo.Core.Util;

namespace Torrozo.Core.RT.DataCenter
{
    public class DataManager
    {
        private class Entry
        {
            public Func<object> Getter;
            public SubscriptionAttribute.FLAG Flag;
        }

        private readonly ConcurrentDictionary<string, Entry> _items = new ConcurrentDictionary<string, Entry>(ModuleHelper.KeyComparer);

        public bool IsInitialized { get; private set; }

        public void Initialize()
        {
            IsInitialized = true;
        }

        /// <summary>Registers (or replaces) the getter published under the name.</summary>
        public void Subscribe(string name, Func<object> getter, SubscriptionAttribute.FLAG flag = SubscriptionAttribute.FLAG.SaveDB)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentException("data name is empty");
            if (getter == null)
                throw new ArgumentNullException(nameof(getter), $"data {name} has no getter");
            _items[name] = new Entry { Getter = getter, Flag = flag };
        }

        public bool IsSubscribed(string name) => _items.ContainsKey(name);

        /// <summary>Calls the getter of the name and returns its value; an unknown name or a failing getter gives null.</summary>
        public object Poll(string name)
        {
            if (name == null || !_items.TryGetValue(name, out var entry))
                return null;
            try
            {
                return entry.Getter();
            }
            catch (Exception ex)
            {
                LOG.WriteExeption($"Poll {name} failed: ", ex);
                return null;
            }
        }

        /// <summary>The type of the value the name's getter currently returns (null if unknown or null).</summary>
        public Type GetDataType(string name)
        {
            return Poll(name)?.GetType();
        }

        /// <summary>The current values of all the names subscribed with the flag SaveDB.</summary>
        public Dictionary<string, object> PollSaveDBItems()
        {
            return _items.Where(p => p.Value.Flag == SubscriptionAttribute.FLAG.SaveDB)
                .ToDictionary(p => p.Key, p => Poll(p.Key));
        }

        public IEnumerable<string> Names => _items.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList();
    }
}
