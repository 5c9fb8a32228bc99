// Stand-in for the Valbeto Evolution platform's API implementations (the platform is a host
// program that can't be had): event and exception logs, users, notifications, permissions,
// database connections, a lock and the bus diagnostics, kept plainly in memory.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading;
using Valbeto.Evolution.Components;
using Valbeto.Evolution.Components.SystemNotifications;
using Valbeto.Evolution.CoreServices.Administration.Services;
using Valbeto.Evolution.CoreServices.Sockets.Model;
using Valbeto.Evolution.CoreServices.Sockets.Services;
using Valbeto.Evolution.Extensibility.Api.Entities.Version1;
using Valbeto.Evolution.Extensibility.Api.Version1;

namespace Valbeto.Evolution.Platform
{
    /// <summary>The event log and the exception log, kept and printed.</summary>
    public class PlatformLog : IEventLog, IExceptions
    {
        private readonly List<string> _entries = new List<string>();

        public IList<string> Entries
        {
            get { lock (_entries) return _entries.ToList(); }
        }

        public void Write(string message, EventLogEntryWriteOptions options)
        {
            Add($"[{options?.EventType ?? "Information"}] {options?.Category}: {message}");
        }

        public void Log(Exception exception)
        {
            Add("[Exception] " + exception);
        }

        private void Add(string entry)
        {
            lock (_entries)
            {
                _entries.Add(entry);
            }
            Console.WriteLine(entry);
        }
    }

    public class PlatformUsers : IUsers
    {
        private readonly List<User> _users = new List<User>();
        private readonly AsyncLocal<User> _accessingUser = new AsyncLocal<User>();

        public PlatformUsers()
        {
            CreateUser(ServiceUserName).IsSystemAccount = true;
            CreateUser(FormerMemberName);
            CreateUser("admin");
        }

        public string ServiceUserName => "system";
        public string FormerMemberName => "Former Member";
        public User AccessingUser => _accessingUser.Value;
        public UserEvents Events { get; } = new UserEvents();

        public User CreateUser(string userName)
        {
            lock (_users)
            {
                var user = new User { Id = _users.Count + 1, Username = userName, ContentId = Guid.NewGuid() };
                _users.Add(user);
                return user;
            }
        }

        /// <summary>Raises BeforeDelete, then removes the member.</summary>
        public void DeleteUser(int id, int? reassignedUserId)
        {
            Events.OnBeforeDelete(new UserBeforeDeleteEventArgs { Id = id, ReassignedUserId = reassignedUserId });
            lock (_users)
            {
                _users.RemoveAll(u => u.Id == id);
            }
        }

        public void RunAsUser(string userName, Action action)
        {
            var previous = _accessingUser.Value;
            _accessingUser.Value = Get(new UsersGetOptions { Username = userName });
            try
            {
                action();
            }
            finally
            {
                _accessingUser.Value = previous;
            }
        }

        public User Get(UsersGetOptions options)
        {
            lock (_users)
            {
                return _users.FirstOrDefault(u => (options.Id == null || u.Id == options.Id) && (options.Username == null || u.Username == options.Username));
            }
        }
    }

    /// <summary>One store of system notifications for the public and the internal API.</summary>
    public class PlatformSystemNotifications : ISystemNotifications, ISystemNotificationService
    {
        private readonly List<SystemNotification> _notifications = new List<SystemNotification>();

        public SystemNotification Create(string title, string body, SystemNotificationCreateOptions options)
        {
            var notification = new SystemNotification { Id = Guid.NewGuid(), Title = title, Body = body, GroupingKey = options?.GroupingKey };
            lock (_notifications)
            {
                _notifications.Add(notification);
            }
            Extensibility.Apis.Get<IEventLog>()?.Write("System notification: " + title, new EventLogEntryWriteOptions { Category = "System Notifications" });
            return notification;
        }

        public IEnumerable<SystemNotification> List(SystemNotificationListQuery query)
        {
            lock (_notifications)
            {
                return _notifications.Take(query.PageSize).ToList();
            }
        }

        public void Update(Guid id, bool isResolved)
        {
            lock (_notifications)
            {
                _notifications.Where(n => n.Id == id).ToList().ForEach(n => n.IsResolved = isResolved);
            }
        }
    }

    public class PlatformNotifications : INotifications
    {
        public readonly List<Notification> Notifications = new List<Notification>();

        public Notification Get(Guid notificationId)
        {
            lock (Notifications)
            {
                return Notifications.FirstOrDefault(n => n.Id == notificationId);
            }
        }
    }

    internal class PlatformServices : INodePermissions, IDatabaseConnections, IDistributedLockService, IAdministrativePanelService, ISocketMessageBusDiagnosticService
    {
        private readonly string _lockFolder;

        public PlatformServices(string lockFolder)
        {
            _lockFolder = lockFolder;
        }

        /// <summary>The administrators are the service account and "admin".</summary>
        public Permission Get(SitePermission permission)
        {
            var user = Extensibility.Apis.Get<IUsers>().AccessingUser;
            return new Permission { IsAllowed = user != null && (user.IsSystemAccount || user.Username == "admin") };
        }

        public SqlConnection GetConnection(string name)
        {
            return new SqlConnection(ConfigurationManager.ConnectionStrings[name].ConnectionString);
        }

        /// <summary>A lock file that only one process can create keeps the others out until it is closed.</summary>
        public void Lock(string key, Action action)
        {
            Directory.CreateDirectory(_lockFolder);
            var path = Path.Combine(_lockFolder, string.Concat(key.Select(c => char.IsLetterOrDigit(c) ? c : '_')) + ".lock");
            FileStream held = null;
            while (held == null)
            {
                try
                {
                    held = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);
                }
                catch (IOException)
                {
                    Thread.Sleep(50);
                }
            }
            using (held)
            {
                action();
            }
        }

        public string GetPluginTypePanelUrl(Type pluginType, int userId)
        {
            return "/plugins/" + Uri.EscapeDataString(pluginType.FullName);
        }

        public List<Tuple<SocketMessageBusDiagnosticAction, Type>> Diagnostics { get; } = new List<Tuple<SocketMessageBusDiagnosticAction, Type>>();

        public void LogAction(SocketMessageBusDiagnosticAction action, Type pluginType)
        {
            lock (Diagnostics)
            {
                Diagnostics.Add(Tuple.Create(action, pluginType));
            }
        }
    }
}
