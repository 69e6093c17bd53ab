// Stand-in for the maker's SECS/GEM library: SecsGem.Core.Application.E87.E87LoadPortManager, the host's E87 load ports by port number.
using System.Collections.Generic;

namespace SecsGem.Core.Application.E87
{
    /// <summary>
    /// The host side (not rebuilt here) adds a callback per port; a port the host has not added
    /// has none (null), which the load ports of the RT tolerate.
    /// </summary>
    public class E87LoadPortManager
    {
        private readonly object _locker = new object();
        private readonly Dictionary<int, IE87CallBack> _ports = new Dictionary<int, IE87CallBack>();

        public void AddLoadPort(int portId, IE87CallBack port)
        {
            lock (_locker)
            {
                _ports[portId] = port;
            }
        }

        public IE87CallBack GetLoadPort(int portId)
        {
            lock (_locker)
            {
                return _ports.TryGetValue(portId, out IE87CallBack port) ? port : null;
            }
        }
    }
}
