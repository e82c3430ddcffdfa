/*
 * Contract for sending string messages and for listening to them through a callback until closed.
 */
using System;

namespace Aras.Server.Core.RabbitMQBroker
{
    internal interface IMessenger
    {
        void Send(string message);
        void Listen(Action<string> callback);
        void Close();

        bool IsListening();
    }
}
