/*
 * Logs each stage of the bus connection to the event log and the bus diagnostics. It also raises
 * or clears a grouped system notification when the bus stays unavailable. Faulted records the
 * start of an outage. A later fault more than two minutes on creates a notification as the service
 * user, unless an unresolved one with the grouping key already exists. Connected, Received,
 * Dispose and the constructor resolve such notifications. Flags limit the connecting and
 * unavailable log lines to one per episode.
 */
using System;
using System.Web;
using Valbeto.Evolution.Extensibility;
using Valbeto.Evolution.Extensibility.Api.Version1;
using Valbeto.Evolution.CoreServices.Sockets.Model;

namespace Valbeto.Evolution.ServiceBus
{
    internal class MessageBusOrchestrator : IDisposable
    {
        /// <summary>
        /// Time of the first fault in the current outage; null when no outage is being timed.
        /// </summary>
        private DateTime? _unavailabilityFirstNoticed;
        /// <summary>
        /// Null until the first Received, which therefore always triggers a resolution pass.
        /// </summary>
        private DateTime? _lastCheckedForNonResolvedUnavailabilityMessages;
        private bool _connectingEventRaised = false;
        private bool _faultedEventRaised = false;
        private static readonly string _notificationGroupingKey = "messagebus.unavailable";
        private readonly string _topicName;
        private readonly string _subscriptionName;
        private readonly IUnsafeApis _unsafeApis;
        private readonly IEventLog _eventLog;
        /// <summary>
        /// Serves both as the outage threshold and as the minimum gap between resolution passes in
        /// Received.
        /// </summary>
        private TimeSpan _notificationDelayTimespan = TimeSpan.FromMinutes(2);
        private readonly object _unresolvedCheckSync = new object();

        public MessageBusOrchestrator(string topicName, string subscriptionName, IUnsafeApis unsafeApis, IEventLog eventLog)
        {
            this._topicName = topicName;
            this._subscriptionName = subscriptionName;
            this._unsafeApis = unsafeApis;
            this._eventLog = eventLog;
            // Resolves any unresolved notifications with the grouping key at construction.
            ResolveUnavailabilityNotifications();
        }

        public void Connecting()
        {
            // Logs only once until Connected, Disconnecting or Disconnected clears the flag.
            if (this._connectingEventRaised)
            {
                return;
            }
            this.LogEvent("Azure Service Bus connecting");
            this._connectingEventRaised = true;
        }

        public void Connected()
        {
            this._connectingEventRaised = false;
            // Resetting both flags lets the next outage log its lines again.
            this._faultedEventRaised = false;

            this.LogEvent("Azure Service Bus connected");
            this._unsafeApis.LogBusDiagnostic(SocketMessageBusDiagnosticAction.Connected);
            this._unavailabilityFirstNoticed = null;
            ResolveUnavailabilityNotifications();
        }

        public void Disconnecting()
        {
            this._connectingEventRaised = false;
            this._faultedEventRaised = false;

            this.LogEvent("Azure Service Bus disconnecting");
        }

        public void Disconnected()
        {
            // _faultedEventRaised stays set here, so repeated faults after a disconnect do not log
            // "unavailable" again.
            this._connectingEventRaised = false;

            this.LogEvent("Azure Service Bus disconnected");
            this._unsafeApis.LogBusDiagnostic(SocketMessageBusDiagnosticAction.Disconnected);
        }

        public void Received(string data, Action<string> onReceived)
        {
            this._unsafeApis.LogBusDiagnostic(SocketMessageBusDiagnosticAction.Message);
            onReceived(data);

            // A null last check counts from DateTime.MinValue. For example, checks at t=0 s and
            // t=90 s give 90 s, not over 120 s, so no pass runs.
            if (DateTime.UtcNow - this._lastCheckedForNonResolvedUnavailabilityMessages.GetValueOrDefault(DateTime.MinValue) >
                 this._notificationDelayTimespan)
            {
                this._lastCheckedForNonResolvedUnavailabilityMessages = DateTime.UtcNow;
                this._unavailabilityFirstNoticed = null;

                ResolveUnavailabilityNotifications();
            }
            // Resolves again only if an outage start time is still recorded.
            this.CancelScheduledUnavailabilityNotification();
        }

        public void Faulted(Exception ex = null)
        {
            if (!this._faultedEventRaised)
            {
                this.LogEvent($"Azure Service Bus unavailable");
                this._faultedEventRaised = true;
            }

            this.ScheduleUnavailabilityNotification();
        }

        public void Dispose() => this.CancelScheduledUnavailabilityNotification();

        private void CancelScheduledUnavailabilityNotification()
        {
            if (this._unavailabilityFirstNoticed.HasValue)
            {
                this._unavailabilityFirstNoticed = null;
                ResolveUnavailabilityNotifications();
            }
        }

        /// <summary>
        /// Runs as the service user; if the IUsers API is unavailable, nothing is resolved.
        /// </summary>
        public void ResolveUnavailabilityNotifications()
        {
            var usersApi = Apis.Get<IUsers>();

            usersApi?.RunAsUser(usersApi?.ServiceUserName,
                () => this._unsafeApis.ResolveUnresolvedMessageBusNotificationsFor(_notificationGroupingKey));
        }

        /// <summary>
        /// Not a timer: the threshold is checked on each Faulted call. For example, with faults at
        /// t=0 s, 60 s and 150 s, the first records t=0 and the second does nothing. The third is
        /// 150 s in, over 120 s, and may create the notification.
        /// </summary>
        private void ScheduleUnavailabilityNotification()
        {
            var usersApi = Apis.Get<IUsers>();
            var systemNotificationsApi = Apis.Get<ISystemNotifications>();

            if (!this._unavailabilityFirstNoticed.HasValue)
            {
                this._unavailabilityFirstNoticed = DateTime.UtcNow;
                return;
            }

            var timespanSince = DateTime.UtcNow - this._unavailabilityFirstNoticed;
            if (timespanSince > this._notificationDelayTimespan)
            {
                // The lock makes the existence check and the creation one step within this
                // instance.
                lock (this._unresolvedCheckSync)
                {
                    if (usersApi != null && systemNotificationsApi != null &&
                        !this._unsafeApis.AnyUnresolvedMessageBusNotificationsExistFor(_notificationGroupingKey))
                    {
                        // The URL goes inside an href, so it is attribute-encoded, and a null URL
                        // becomes empty.
                        var url = this._unsafeApis.GetPluginUrl(typeof(AzureServiceBusPlugin));
                        var systemNotificationTitle = $"Azure Service Bus unavailable from {Environment.MachineName}";
                        var systemNotificationContent =
                            $"The configured Azure Service Bus has been unavailable from application node {Environment.MachineName} for over {this._notificationDelayTimespan.TotalMinutes} minutes. Please review the <a href=\"{HttpUtility.HtmlAttributeEncode(url ?? string.Empty)}\">message bus configuration</a>.";

                        // The grouping key lets the existence check and resolution find this
                        // notification by prefix.
                        usersApi?.RunAsUser(usersApi?.ServiceUserName,
                            () => systemNotificationsApi.Create(systemNotificationTitle,
                                systemNotificationContent,
                                new SystemNotificationCreateOptions
                                {
                                    GroupingKey = _notificationGroupingKey
                                }));
                    }
                }
            }
        }

        private string Identity => $"Azure Service Bus: {this._topicName} / {this._subscriptionName}";

        private string ConnectionEndpoints => $"{Environment.MachineName} to {this.Identity ?? string.Empty}";

        private void LogEvent(string message) =>
            this._eventLog.Write($"{message} ({this.ConnectionEndpoints})",
                new EventLogEntryWriteOptions
                {
                    Category = "Message Bus",
                    EventId = 9600,
                    EventType = "Information"
                });
    }
}
