// Stand-in for the maker's framework: MECF.Framework.Common.Twincat.TwincatAdoObjectManager, the TwinCAT links by module.
using System.Collections.Generic;

namespace MECF.Framework.Common.Twincat
{
    /// <summary>
    /// Keeps each module's TwincatAdoManager. SetVariable/GetVariable give tests and the RtHost
    /// line "IO &lt;name&gt; &lt;value&gt;" the PLC variables by I/O point name, e.g. "PMA.DI_X".
    /// </summary>
    public class TwincatAdoObjectManager
    {
        private readonly Dictionary<string, TwincatAdoManager> _managers = new Dictionary<string, TwincatAdoManager>();

        public void InitializeModuleAdoManager(string module, TwincatAdoManager manager)
        {
            lock (_managers)
            {
                _managers[module] = manager;
            }
        }

        /// <summary>The module's link, or null.</summary>
        public TwincatAdoManager GetModuleAdoManager(string module)
        {
            lock (_managers)
            {
                return _managers.TryGetValue(module, out var m) ? m : null;
            }
        }

        /// <summary>
        /// Sets a PLC variable of a module: ioName is "&lt;module&gt;.&lt;variable&gt;", where the
        /// variable is the I/O point name ("PMA.DI_X") or the full PLC name
        /// ("PMA.MAIN.PcComm.DI_X"). Returns false when the module or the variable is unknown.
        /// </summary>
        public bool SetVariable(string ioName, object value)
        {
            int dot = ioName.IndexOf('.');
            if (dot <= 0)
                return false;
            return SetVariable(ioName.Substring(0, dot), ioName.Substring(dot + 1), value);
        }

        public bool SetVariable(string module, string variable, object value)
        {
            var manager = GetModuleAdoManager(module);
            return manager != null && manager.SetVariable(variable, value);
        }

        /// <summary>The PLC value of "&lt;module&gt;.&lt;variable&gt;" (null when unknown).</summary>
        public object GetVariable(string ioName)
        {
            int dot = ioName.IndexOf('.');
            if (dot <= 0)
                return null;
            return GetVariable(ioName.Substring(0, dot), ioName.Substring(dot + 1));
        }

        public object GetVariable(string module, string variable)
        {
            return GetModuleAdoManager(module)?.GetVariable(variable);
        }
    }
}
