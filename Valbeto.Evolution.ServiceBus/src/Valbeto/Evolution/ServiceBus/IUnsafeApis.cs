/*
 * Declares the host operations the orchestrator relies on: a plugin's admin URL, bus diagnostics,
 * and checking or resolving notifications by key.
 */
using System;
using Valbeto.Evolution.CoreServices.Sockets.Model;

namespace Valbeto.Evolution.ServiceBus
{
    public interface IUnsafeApis
    {
        string GetPluginUrl(Type pluginType);

        void LogBusDiagnostic(SocketMessageBusDiagnosticAction action);

        bool AnyUnresolvedMessageBusNotificationsExistFor(string notificationKey);

        void ResolveUnresolvedMessageBusNotificationsFor(string notificationKey);
    }
}
