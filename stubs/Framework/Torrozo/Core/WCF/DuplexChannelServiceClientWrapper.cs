// Stand-in for the maker's framework: Torrozo.Core.WCF.DuplexChannelServiceClientWrapper<T>, the client side of a
// WCF service that calls back into the client. No channel is opened: calls go as in ServiceClientWrapper<T> (to the
// service object told for the endpoint name with SetService; skipped while none is told). The instance context
// (the client's callback object) is kept for the channel that a real link would open.
using System.ServiceModel;

namespace Torrozo.Core.WCF
{
    public class DuplexChannelServiceClientWrapper<T> : ServiceClientWrapper<T> where T : class
    {
        private readonly InstanceContext _callbackInstance;

        public DuplexChannelServiceClientWrapper(InstanceContext callbackInstance, string configName, string endpointName)
            : base(configName, endpointName)
        {
            _callbackInstance = callbackInstance;
        }
    }
}
