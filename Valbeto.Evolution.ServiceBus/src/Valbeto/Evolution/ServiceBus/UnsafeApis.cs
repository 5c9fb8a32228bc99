using System;
using System.Linq;
using Valbeto.Common;
using Valbeto.Evolution.CoreServices.Administration.Services;
using Valbeto.Evolution.CoreServices.Sockets.Model;
using Valbeto.Evolution.CoreServices.Sockets.Services;
using Valbeto.Evolution.Components.SystemNotifications;
using Valbeto.Evolution.Extensibility;
using Valbeto.Evolution.Extensibility.Api.Version1;

namespace Valbeto.Evolution.ServiceBus
{
    /// <summary>
    /// Used as a single point of access for API Access that extensions cannot otherwise use due
    /// to unreleased APIs or internal data entities
    /// </summary>
    public class UnsafeApis : IUnsafeApis
    {
        /// <summary>
        /// API Services are not exposed to extensions in release versions, so we need a hack to access Administration URLs from it.
        /// Danger: is using the _fourth_ ServiceLocator. There are 4. Just go with it.
        /// </summary>
        public string GetPluginUrl(Type pluginType)
        {
            // The URL is built as the service user. -1 is passed when there is no accessing user.
            var usersApi = Apis.Get<IUsers>();
            var administrativePanelService = Common.Services.Get<IAdministrativePanelService>();
            var url = Valbeto.Evolution.Components.SiteUrls.Instance().Administration;
            usersApi.RunAsUser(usersApi.ServiceUserName, () =>
            {
                url = $"{url}{administrativePanelService.GetPluginTypePanelUrl(pluginType, usersApi.AccessingUser?.Id.Value ?? -1)}";
            });

            return url;
        }

        /// <summary>
        /// Use the unreleased version of MessageBusDiagnosticService.
        /// </summary>
        public void LogBusDiagnostic(SocketMessageBusDiagnosticAction action)
        {
            // The diagnostic is attributed to the plugin type. Nothing happens if the service is
            // not registered.
            Common.Services.Get<ISocketMessageBusDiagnosticService>()?.LogAction(action, typeof(AzureServiceBusPlugin));
        }

        /// <summary>
        /// Only the first 100 notifications are examined, across all users. Keys are matched by
        /// prefix, and a missing service counts as none.
        /// </summary>
        public bool AnyUnresolvedMessageBusNotificationsExistFor(string notificationKey)
        {
            var systemNotificationService = Common.Services.Get<ISystemNotificationService>();
            return systemNotificationService?.List(new SystemNotificationListQuery
                    {
                        PageSize = 100,
                        UserId = null,
                        IgnoreUser = true
                    }).Where(n => n.GroupingKey.StartsWith(notificationKey) && !n.IsResolved)
                    .Any() ?? false;
        }

        /// <summary>
        /// Marks every unresolved notification whose grouping key starts with notificationKey as
        /// resolved, again within the first 100 listed.
        /// </summary>
        public void ResolveUnresolvedMessageBusNotificationsFor(string notificationKey)
        {
            var systemNotificationService = Common.Services.Get<ISystemNotificationService>();
            var notifications = systemNotificationService?.List(new SystemNotificationListQuery
                        {
                            PageSize = 100,
                            UserId = null,
                            IgnoreUser = true
                        }).Where(n => n.GroupingKey.StartsWith(notificationKey) && !n.IsResolved)
                        .ToList();

            if (notifications == null) return;

            foreach (var notification in notifications)
            {
                systemNotificationService.Update(notification.Id, true);
            }
        }
    }
}
