// Stand-in for the maker's framework: Torrozo.Core.WCF.WcfServiceManager, hosts the operator UI's WCF services. No endpoint is opened: it keeps one instance of each service type and logs.
using System;
using System.Collections.Generic;
using System.Linq;
using Torrozo.Core.RT.Log;
using Torrozo.Core.Util;

namespace Torrozo.Core.WCF
{
    public class WcfServiceManager
    {
        private readonly object _lock = new object();
        private readonly Dictionary<Type, object> _services = new Dictionary<Type, object>();

        /// <summary>The service types hosted now.</summary>
        public IList<Type> ServiceTypes
        {
            get
            {
                lock (_lock)
                    return _services.Keys.ToList();
            }
        }

        /// <summary>Creates one instance of each service type, as the service host would.</summary>
        public void Initialize(params Type[] serviceTypes)
        {
            lock (_lock)
            {
                foreach (var type in serviceTypes ?? new Type[0])
                {
                    if (type == null || _services.ContainsKey(type))
                        continue;
                    _services[type] = Activator.CreateInstance(type);
                    Singleton<LogManager>.Instance.Write("INFO", "System", "WCF", $"Service {type.Name} kept (no endpoint opened)");
                }
            }
        }

        public void Terminate()
        {
            lock (_lock)
            {
                if (_services.Count > 0)
                    Singleton<LogManager>.Instance.Write("INFO", "System", "WCF", $"Services closed: {string.Join(", ", _services.Keys.Select(t => t.Name))}");
                _services.Clear();
            }
        }
    }
}
