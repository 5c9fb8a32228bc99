/*
 * Records every message-bus callback as a string in the order it arrives, so tests can check which
 * callbacks a client raised and in what sequence. The lock around the list lets callbacks on other
 * threads append while a test reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Valbeto.Evolution.Extensibility.Sockets.Version2;

namespace Valbeto.Tests
{
    /// <summary>Stands for the platform's controller of a node.</summary>
    internal class MessageBusRecorder : IMessageBusController
    {
        private readonly List<string> _events = new List<string>();

        public IList<string> Events
        {
            // Hands back a copy made under the lock, so a test can count or enumerate it while
            // callbacks keep arriving.
            get { lock (_events) return _events.ToList(); }
        }

        public void Connecting() => Add("Connecting");
        public void Connected() => Add("Connected");
        public void Disconnecting() => Add("Disconnecting");
        public void Disconnected() => Add("Disconnected");
        public void Received(string data) => Add("Received " + data);
        /// <summary>
        /// Only the word is recorded; the exception, if any, is dropped.
        /// </summary>
        public void Faulted(Exception ex = null) => Add("Faulted");

        private void Add(string callback)
        {
            lock (_events)
            {
                _events.Add(callback);
            }
        }
    }
}
