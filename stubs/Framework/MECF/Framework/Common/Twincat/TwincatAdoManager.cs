// Stand-in for the maker's framework: MECF.Framework.Common.Twincat.TwincatAdoManager, the ADS link to one TwinCAT PLC.
// No PLC is reached: the PLC's variables are kept in memory. What the PC writes is kept; a test
// (or the RtHost line "IO <name> <value>") sets a variable with SetVariable, which notifies the
// subscribers as an ADS change notification would.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace MECF.Framework.Common.Twincat
{
    public class TwincatAdoManager
    {
        private readonly Dictionary<string, object> _variables = new Dictionary<string, object>();
        // variable -> size in bytes it was subscribed with (1: BOOL, 4: REAL)
        private readonly Dictionary<string, int> _sizes = new Dictionary<string, int>();
        private readonly Dictionary<string, List<Action<string, object>>> _subscribers = new Dictionary<string, List<Action<string, object>>>();
        private readonly HashSet<string> _outputs = new HashSet<string>();

        public string Address { get; private set; }
        public int Port { get; private set; }
        public bool Connected { get; private set; }

        public void Initialize(string ip, int port)
        {
            Address = ip;
            Port = port;
        }

        /// <summary>Connects: from now on writes are accepted.</summary>
        public void Start()
        {
            Connected = true;
        }

        public void Stop()
        {
            Connected = false;
        }

        /// <summary>
        /// Registers a change notification for a PLC variable. size is the variable's size in
        /// bytes: 1 is a BOOL, 4 a REAL (float).
        /// </summary>
        public void Subscribe(string variableName, int size, Action<string, object> onChanged)
        {
            lock (this)
            {
                _sizes[variableName] = size;
                // A PLC variable always holds a value: BOOL FALSE, REAL 0.
                if (!_variables.ContainsKey(variableName))
                    _variables[variableName] = ConvertValue(0, size);
                if (!_subscribers.TryGetValue(variableName, out var list))
                    _subscribers[variableName] = list = new List<Action<string, object>>();
                list.Add(onChanged);
            }
        }

        /// <summary>Declares a variable that the PC may write.</summary>
        public void SubscribeOutput(string variableName)
        {
            lock (this)
            {
                _outputs.Add(variableName);
            }
        }

        /// <summary>
        /// Writes a variable from the PC. Returns (false, 1) while not connected, so the caller
        /// can retry, and (false, 2) for a variable not declared as output.
        /// </summary>
        public (bool, int) WriteValue(string variableName, object value)
        {
            lock (this)
            {
                if (!Connected)
                    return (false, 1);
                if (!_outputs.Contains(variableName))
                    return (false, 2);
            }
            Store(variableName, value);
            return (true, 0);
        }

        /// <summary>
        /// Sets a variable on the PLC side (an input changing, or an output changed by the PLC
        /// program). name is the full variable name ("MAIN.PcComm.DI_X") or its last part
        /// ("DI_X"). Returns false when no subscribed variable has that name.
        /// </summary>
        public bool SetVariable(string name, object value)
        {
            string full = Resolve(name);
            if (full == null)
                return false;
            Store(full, value);
            return true;
        }

        /// <summary>The PLC's current value of the variable (full or last part of the name); null for an unknown variable.</summary>
        public object GetVariable(string name)
        {
            string full = Resolve(name) ?? name;
            lock (this)
            {
                return _variables.TryGetValue(full, out var v) ? v : null;
            }
        }

        /// <summary>Names of all subscribed variables.</summary>
        public List<string> GetVariableNames()
        {
            lock (this)
            {
                return new List<string>(_sizes.Keys);
            }
        }

        private string Resolve(string name)
        {
            lock (this)
            {
                if (_sizes.ContainsKey(name) || _outputs.Contains(name))
                    return name;
                string found = null;
                foreach (var n in _sizes.Keys)
                {
                    if (n.EndsWith("." + name, StringComparison.Ordinal))
                    {
                        if (found != null)
                            return null; // ambiguous
                        found = n;
                    }
                }
                return found;
            }
        }

        /// <summary>Keeps the value (as BOOL or REAL by the subscribed size) and notifies the subscribers if it changed.</summary>
        private void Store(string variableName, object value)
        {
            List<Action<string, object>> notify = null;
            object stored;
            lock (this)
            {
                _sizes.TryGetValue(variableName, out int size);
                stored = ConvertValue(value, size);
                bool changed = !_variables.TryGetValue(variableName, out var old) || !Equals(old, stored);
                _variables[variableName] = stored;
                if (changed && _subscribers.TryGetValue(variableName, out var list))
                    notify = new List<Action<string, object>>(list);
            }
            if (notify != null)
            {
                foreach (var callback in notify)
                    callback(variableName, stored);
            }
        }

        private static object ConvertValue(object value, int size)
        {
            if (size == 1)
            {
                if (value is string s)
                {
                    s = s.Trim().ToLowerInvariant();
                    return s == "1" || s == "true" || s == "on";
                }
                return Convert.ToBoolean(value, CultureInfo.InvariantCulture);
            }
            if (size == 4)
                return Convert.ToSingle(value, CultureInfo.InvariantCulture);
            return value;
        }
    }
}
