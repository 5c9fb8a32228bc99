// Stand-in for the Valbeto Evolution platform's caching, content, job and socket types (the
// platform is a host program that can't be had): only the members the plugins use.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Valbeto.Evolution.Extensibility.Version1;

namespace Valbeto.Evolution.Extensibility.Caching.Version1
{
    public enum CacheScope
    {
        Process
    }

    public class CacheOptions
    {
        public Func<string[]> Tags { get; set; }
    }

    /// <summary>An in-process cache with tags.</summary>
    public static class CacheService
    {
        private class Entry
        {
            public object Value;
            public string[] Tags;
        }

        private static readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>();

        public static object Get(string key, CacheScope scope)
        {
            lock (_entries)
            {
                return _entries.TryGetValue(key, out var entry) ? entry.Value : null;
            }
        }

        public static T Get<T>(string key, Func<T> loader, CacheScope scope, CacheOptions options = null)
        {
            var cached = Get(key, scope);
            if (cached is T value)
            {
                return value;
            }
            value = loader();
            if (value != null)
            {
                Put(key, value, scope, options?.Tags?.Invoke());
            }
            return value;
        }

        public static void Put(string key, object value, CacheScope scope, string[] tags = null)
        {
            lock (_entries)
            {
                _entries[key] = new Entry { Value = value, Tags = tags ?? new string[0] };
            }
        }

        public static void Remove(string key, CacheScope scope)
        {
            lock (_entries)
            {
                _entries.Remove(key);
            }
        }

        public static void RemoveByTags(params string[] tags)
        {
            lock (_entries)
            {
                foreach (var key in _entries.Where(e => e.Value.Tags.Intersect(tags).Any()).Select(e => e.Key).ToList())
                {
                    _entries.Remove(key);
                }
            }
        }
    }

    public interface IDistributedCacheProvider : IPlugin
    {
        void Clear();
        byte[] Get(string key);
        void Put(string key, byte[] value, string[] tags, TimeSpan? absoluteTimeout);
        void Remove(string key);
        void RemoveByTags(string[] tags);
        void Accessed(string[] keys);
    }
}

namespace Valbeto.Evolution.Extensibility.Content.Version1
{
    public interface INotificationController
    {
        void CreateUpdate(NotificationCreateUpdateOptions options);
        void Delete(NotificationDeleteOptions options);
    }

    public interface INotificationType : IPlugin
    {
        string NotificationTypeName { get; }
        string NotificationTypeDescription { get; }
        string NotificationTypeCategory { get; }
        Guid NotificationTypeId { get; }
        void SetController(INotificationController controller);
        bool CanDeleteNotification(Guid notificationId, int userId);
        string GetMessage(Guid notificationId, string target);
        bool IsCacheable { get; }
        bool VaryCacheByUser { get; }
        string GetTargetUrl(Guid notificationId);
    }

    public class NotificationCreateUpdateOptions
    {
        public int UserId { get; set; }
        public int ActorIdToAdd { get; set; }
        public Guid ContentId { get; set; }
        public Guid ContentTypeId { get; set; }
    }

    public class NotificationDeleteOptions
    {
        public int UserId { get; set; }
        public Guid ContentId { get; set; }
        public Guid ContentTypeId { get; set; }
    }
}

namespace Valbeto.Evolution.Extensibility.Jobs.Version1
{
    public interface IEvolutionJob
    {
        void Execute(JobData jobData);
    }

    public interface IRecurringEvolutionJobPlugin : IEvolutionJob, IPlugin
    {
        Guid JobTypeId { get; }
        JobSchedule DefaultSchedule { get; }
        JobContext SupportedContext { get; }
    }

    public class JobData
    {
        public Dictionary<string, string> Data { get; set; } = new Dictionary<string, string>();
        public CancellationToken CancellationToken { get; set; }
    }

    public class JobSchedule
    {
        private JobSchedule(TimeSpan interval)
        {
            Interval = interval;
        }

        internal TimeSpan Interval { get; }

        public static JobSchedule EveryMinutes(int minutes)
        {
            return new JobSchedule(TimeSpan.FromMinutes(minutes));
        }

        public static JobSchedule EverySeconds(int seconds)
        {
            return new JobSchedule(TimeSpan.FromSeconds(seconds));
        }
    }

    public enum JobContext
    {
        Service
    }
}

namespace Valbeto.Evolution.Extensibility.Sockets.Version1
{
    public interface ISocket : IPlugin
    {
        string SocketName { get; }
        void SetController(ISocketController controller);
    }

    public interface ISocketController
    {
        SocketMessageBus MessageBus { get; }
    }

    public class BusMessageReceivedEventArgs : EventArgs
    {
        public string MessageName { get; set; }
        public string MessageData { get; set; }
    }

    /// <summary>
    /// One socket's view of the platform bus: messages go out through the platform's message bus
    /// and come back as Received on every node, the sender's included.
    /// </summary>
    public class SocketMessageBus
    {
        private readonly Func<string, string, CancellationToken, Task> _publish;

        internal SocketMessageBus(Func<string, string, CancellationToken, Task> publish)
        {
            _publish = publish;
        }

        public event EventHandler<BusMessageReceivedEventArgs> Received;

        public Task PublishAsync(string messageName, string data, CancellationToken cancellationToken = default(CancellationToken))
        {
            return _publish(messageName, data, cancellationToken);
        }

        internal void OnReceived(string messageName, string data)
        {
            Received?.Invoke(this, new BusMessageReceivedEventArgs { MessageName = messageName, MessageData = data });
        }
    }
}

namespace Valbeto.Evolution.Extensibility.Sockets.Version2
{
    public interface IMessageBus : IPlugin
    {
        Task Publish(string data, CancellationToken cancellationToken);
        void SetController(IMessageBusController controller);
        string Identity { get; }
    }
}
