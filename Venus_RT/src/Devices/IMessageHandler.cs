/*
 * Handler contract: Send puts out messages, ReceiveMessage takes raw strings, and results surface
 * through three events.
 */
namespace Venus_RT.Devices
{
    using System;

    public interface IMessageHandler
    {
        bool IsCompleted { get; }

        event EventHandler<EfemActionArgs> CommandUpdated;

        event EventHandler<EfemEventArgs> EventUpdated;

        event EventHandler<EfemErrorArgs> ErrorOccurred;

        void Send(IEfemMessage msg);

        void ReceiveMessage(string str);
    }
}
