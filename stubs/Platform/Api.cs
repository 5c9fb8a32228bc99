// Stand-in for the Valbeto Evolution platform's public APIs (the platform is a host program that
// can't be had): only the members the plugins use.
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Valbeto.Evolution.Components;
using Valbeto.Evolution.Extensibility.Api.Entities.Version1;

namespace Valbeto.Evolution.Extensibility.Api.Version1
{
    public interface IExceptions
    {
        void Log(Exception exception);
    }

    public interface IEventLog
    {
        void Write(string message, EventLogEntryWriteOptions options);
    }

    public class EventLogEntryWriteOptions
    {
        public string Category { get; set; }
        public string EventType { get; set; }
        public int EventId { get; set; }
    }

    public interface ISystemNotifications
    {
        SystemNotification Create(string title, string body, SystemNotificationCreateOptions options);
    }

    public class SystemNotificationCreateOptions
    {
        public string GroupingKey { get; set; }
        public bool IsResolvable { get; set; }
    }

    public class SystemNotification
    {
        public Guid Id { get; set; }
        public string Title { get; set; }
        public string Body { get; set; }
        public string GroupingKey { get; set; }
        public bool IsResolved { get; set; }
    }

    public delegate void UserBeforeDeleteEventHandler(UserBeforeDeleteEventArgs e);

    public class UserEvents
    {
        public event UserBeforeDeleteEventHandler BeforeDelete;

        internal void OnBeforeDelete(UserBeforeDeleteEventArgs e)
        {
            BeforeDelete?.Invoke(e);
        }
    }

    public class UserBeforeDeleteEventArgs
    {
        public int? Id { get; set; }
        public int? ReassignedUserId { get; set; }
    }

    public interface IUsers
    {
        string ServiceUserName { get; }
        string FormerMemberName { get; }
        User AccessingUser { get; }
        void RunAsUser(string userName, Action action);
        User Get(UsersGetOptions options);
        UserEvents Events { get; }
    }

    public class UsersGetOptions
    {
        public int? Id { get; set; }
        public string Username { get; set; }
    }

    public interface INotifications
    {
        Notification Get(Guid notificationId);
    }

    public class Notification
    {
        public Guid Id { get; set; }
        public Guid NotificationTypeId { get; set; }
        public int UserId { get; set; }
        public Guid ContentId { get; set; }
        public Guid ContentTypeId { get; set; }
        public List<int> ActorIds { get; } = new List<int>();
        public NotificationContent Content { get; set; }
    }

    public class NotificationContent
    {
        public string Url { get; set; }
    }

    public interface INodePermissions
    {
        Permission Get(SitePermission permission);
    }

    public class Permission
    {
        public bool IsAllowed { get; set; }
    }

    public interface IDatabaseConnections
    {
        SqlConnection GetConnection(string name);
    }
}

namespace Valbeto.Evolution.Extensibility.Api.Entities.Version1
{
    public class AdditionalInfo
    {
        public AdditionalInfo()
        {
        }

        public AdditionalInfo(Exception exception)
        {
            Errors.Add(new Error(exception));
        }

        public List<Error> Errors { get; } = new List<Error>();
    }

    public class Error
    {
        public Error(Exception exception)
        {
            Message = exception.Message;
        }

        public string Message { get; }
    }

    public abstract class ApiEntity
    {
        protected ApiEntity()
        {
        }

        protected ApiEntity(AdditionalInfo additionalInfo)
        {
            Errors = additionalInfo.Errors;
        }

        public List<Error> Errors { get; } = new List<Error>();

        public bool HasErrors()
        {
            return Errors.Count > 0;
        }
    }

    public class ApiList<T> : List<T>
    {
        public ApiList(IEnumerable<T> items) : base(items)
        {
        }

        public ApiList(Error error)
        {
            Errors.Add(error);
        }

        public List<Error> Errors { get; } = new List<Error>();
    }

    public class User : ApiEntity
    {
        public int? Id { get; set; }
        public string Username { get; set; }
        public Guid ContentId { get; set; }
        public bool IsSystemAccount { get; set; }
    }
}
