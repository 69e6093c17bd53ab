// Stand-in for the maker's framework: Torrozo.Core.WCF.ServiceClientWrapper<T>, the client side of a WCF
// service. No channel is opened: a call reaches the service object that was told for the endpoint name
// (SetService); while none is told there is no endpoint, the call is skipped and the caller keeps its default.
using System;
using System.Collections.Generic;
using Torrozo.Core.RT.Log;

namespace Torrozo.Core.WCF
{
    public class ServiceClientWrapper<T> where T : class
    {
        private static readonly Dictionary<string, T> _services = new Dictionary<string, T>();
        private static readonly object _lock = new object();

        private readonly string _configName;
        private readonly string _endpointName;

        public ServiceClientWrapper(string configName, string endpointName)
        {
            _configName = configName;
            _endpointName = endpointName;
        }

        /// <summary>
        /// Tells the stand-in which object serves the endpoint (null takes the endpoint away again).
        /// </summary>
        public static void SetService(string endpointName, T service)
        {
            lock (_lock)
            {
                if (service == null)
                    _services.Remove(endpointName);
                else
                    _services[endpointName] = service;
            }
        }

        /// <summary>
        /// Runs the call against the endpoint's service; a missing endpoint skips it, a failed call is logged;
        /// either way the caller keeps its default.
        /// </summary>
        protected void Invoke(Action<T> action)
        {
            T service;
            lock (_lock)
            {
                _services.TryGetValue(_endpointName, out service);
            }
            if (service == null)
                return;

            try
            {
                action(service);
            }
            catch (Exception ex)
            {
                LOG.WriteExeption($"{_configName}: call to {_endpointName} failed", ex);
            }
        }
    }
}
