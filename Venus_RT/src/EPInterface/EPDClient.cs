using Torrozo.Core.Util;

namespace EPInterface
{
    /// <summary>
    /// The one link to the endpoint-detection service, shared by every EPD device (Singleton&lt;EPDClient&gt;).
    /// </summary>
    public class EPDClient : Singleton<EPDClient>
    {
        public EPDServiceClient Service { get; } = new EPDServiceClient();
    }
}
