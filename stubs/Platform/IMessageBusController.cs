// The platform's Valbeto.Evolution.Extensibility.Sockets.Version2 interface, part of the platform
// stand-in: the project held it as its own (003), moved here so one type serves both buses.
using System;

namespace Valbeto.Evolution.Extensibility.Sockets.Version2
{
    /// <summary>
    /// Receives raw connection events from the bus client.
    /// </summary>
    public interface IMessageBusController
    {
        void Connecting();

        void Connected();

        void Disconnecting();

        void Disconnected();

        void Received(string data);

        /// <summary>
        /// The exception may be null.
        /// </summary>
        void Faulted(Exception ex = null);
    }
}
