using System;

namespace EPInterface
{
    /// <summary>
    /// The endpoint-detection service's registration for callbacks: a client registers under an id to receive
    /// notifications and triggers through IEPDCallback.
    /// </summary>
    public interface IEPDCallbackService
    {
        void Register(Guid clientId);
        void UnRegister(Guid clientId);
    }
}
