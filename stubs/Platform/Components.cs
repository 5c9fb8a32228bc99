// Stand-in for the Valbeto Evolution platform's internal services (the platform is a host program
// that can't be had): only the members the plugins use.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Valbeto.Evolution.Components.SystemNotifications;
using Valbeto.Evolution.CoreServices.Sockets.Model;
using Valbeto.Evolution.Extensibility;
using Valbeto.Evolution.Extensibility.Api.Version1;

namespace Valbeto.Common
{
    /// <summary>The platform's internal service locator.</summary>
    public static class Services
    {
        internal static readonly ConcurrentDictionary<Type, object> Registered = new ConcurrentDictionary<Type, object>();

        /// <summary>Null when the service is not registered.</summary>
        public static T Get<T>() where T : class
        {
            return Registered.TryGetValue(typeof(T), out var service) ? (T)service : null;
        }
    }
}

namespace Valbeto.Evolution.Components
{
    public static class EventLogs
    {
        public static void Warn(string message, string category, int eventId)
        {
            Apis.Get<IEventLog>()?.Write(message, new EventLogEntryWriteOptions { Category = category, EventId = eventId, EventType = "Warning" });
        }
    }

    public class SiteUrls
    {
        private static readonly SiteUrls _instance = new SiteUrls();

        public static SiteUrls Instance() => _instance;

        public string Administration => "/administration";
    }

    public enum SitePermission
    {
        ManageSettings
    }

    public interface IDistributedLockService
    {
        void Lock(string key, Action action);
    }
}

namespace Valbeto.Evolution.Components.SystemNotifications
{
    public interface ISystemNotificationService
    {
        IEnumerable<SystemNotification> List(SystemNotificationListQuery query);
        void Update(Guid id, bool isResolved);
    }

    public class SystemNotificationListQuery
    {
        public int PageSize { get; set; }
        public int? UserId { get; set; }
        public bool IgnoreUser { get; set; }
    }
}

namespace Valbeto.Evolution.CoreServices.Administration.Services
{
    public interface IAdministrativePanelService
    {
        string GetPluginTypePanelUrl(Type pluginType, int userId);
    }
}

namespace Valbeto.Evolution.CoreServices.Sockets.Model
{
    public enum SocketMessageBusDiagnosticAction
    {
        Connected,
        Disconnected,
        Message
    }
}

namespace Valbeto.Evolution.CoreServices.Sockets.Services
{
    public interface ISocketMessageBusDiagnosticService
    {
        void LogAction(SocketMessageBusDiagnosticAction action, Type pluginType);
    }
}
