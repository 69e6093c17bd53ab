// Stand-in for the maker's framework: MECF.Framework.RT.Core.Backend.RtSystemManager, the backend window's views. No window is shown: it keeps the views by name and logs.
using System.Collections.Generic;
using Torrozo.Core.RT.Log;
using Torrozo.Core.Util;

namespace MECF.Framework.RT.Core.Backend
{
    public class RtSystemManager
    {
        private readonly object _lock = new object();
        private readonly Dictionary<string, object> _backends = new Dictionary<string, object>();

        public void AddCustomBackend(string name, object view)
        {
            lock (_lock)
                _backends[name] = view;
            Singleton<LogManager>.Instance.Write("INFO", "System", "BACKEND", $"Backend view {name}: {view?.GetType().Name}");
        }
    }
}
