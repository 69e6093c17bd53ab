/*
 * Swaps a configuration item to a test value on construction and puts the earlier value back on
 * dispose.
 */
using System;
using Torrozo.Core.RT.SCCore;

namespace Venus.Tests
{
    /// <summary>A setting changed for a test, restored on dispose.</summary>
    internal sealed class Setting : IDisposable
    {
        private readonly string _name;
        private readonly object _old;

        public Setting(string name, object value)
        {
            _name = name;
            // Read before the set, so disposing restores the prior value.
            _old = SC.GetConfigItem(name).Value;
            SC.SetItemValue(name, value);
        }

        public void Dispose() => SC.SetItemValue(_name, _old);
    }
}
