/*
 * A notification type plugin for a finished video. Its name, description, category and message are
 * read from the translation controller, so SetController(ITranslatablePluginController) must run
 * before those members are used. DefaultTranslations supplies the English texts for those keys.
 * The INotificationController given to the other SetController overload is passed on to the
 * notification service and not kept here. The delete permission and the target URL both look the
 * notification up through the INotifications API.
 */
using System;
using Valbeto.Evolution.Extensibility;
using Valbeto.Evolution.Extensibility.Api.Version1;
using Valbeto.Evolution.Extensibility.Content.Version1;
using Valbeto.Evolution.Extensibility.Version1;

namespace Valbeto.Evolution.VideoTranscoding
{
    public class VideoTranscodingNotification : INotificationType, ITranslatablePlugin
    {
        private readonly INotificationService _notificationService;
        private Translation[] _defaultTranslations;
        /// <summary>
        /// Null until the translation controller is set. Every translated property and GetMessage
        /// reads through it.
        /// </summary>
        private ITranslatablePluginController _translationController;

        public VideoTranscodingNotification(INotificationService notificationService)
        {
            _notificationService = notificationService;
        }

        public VideoTranscodingNotification()
            : this(ServiceLocator.Services.Get<INotificationService>())
        {  }

        #region IPlugin
        public string Name
        {
            get { return "Video Transcoder Notification"; }
        }

        public string Description
        {
            get { return "Notifies uploader on completion of video preparation"; }
        }

        public void Initialize()
        {
        }
        #endregion

        #region INotificationType
        public string NotificationTypeName
        {
            // These lookups need the translation controller to be set first, because before that
            // the field is null.
            get { return _translationController.GetLanguageResourceValue("Name"); }
        }

        public string NotificationTypeDescription
        {
            get { return _translationController.GetLanguageResourceValue("Description"); }
        }

        public string NotificationTypeCategory
        {
            get { return _translationController.GetLanguageResourceValue("Category"); }
        }

        public Guid NotificationTypeId
        {
            // Parsed from the same constant on each call, so the id never changes between calls.
            get { return Guid.Parse("0b61beed-3d00-4f21-a96c-f3f9cc7a37a7"); }
        }

        public void SetController(INotificationController controller)
        {
            // The controller is registered with the notification service instead of being stored
            // on this plugin.
            _notificationService.RegisterNotificationController(controller);
        }

        public bool CanDeleteNotification(Guid notificationId, int userId)
        {
            var notification = Apis.Get<INotifications>().Get(notificationId);
            // Only the notification's own recipient may delete it. An unknown id gives null and so
            // returns false.
            return notification != null && notification.UserId == userId;
        }

        public string GetMessage(Guid notificationId, string target)
        {
            // Returns the same translated text whatever the notification id and target are.
            return _translationController.GetLanguageResourceValue("notification_message");
        }

        public bool IsCacheable
        {
            get { return true; }
        }

        /// <summary>
        /// Cacheable, with a separate cache entry for each user.
        /// </summary>
        public bool VaryCacheByUser
        {
            get { return true; }
        }

        public string GetTargetUrl(Guid notificationId)
        {
            var notification = Apis.Get<INotifications>().Get(notificationId);
            // Null when either the notification or its content is missing.
            return notification?.Content?.Url;
        }
        #endregion
        public Translation[] DefaultTranslations
        {
            get
            {
                // Built on first read and reused afterwards. Its keys match the ones the
                // properties above look up.
                if (_defaultTranslations == null)
                {
                    var enTranslation = new Translation("en-us");
                    
                    enTranslation.Set("Name", "A video completes processing");
                    enTranslation.Set("Description", "A video completes processing");
                    enTranslation.Set("Category", "Activity related to media you share");
                    enTranslation.Set("notification_message", "Your uploaded video is ready to play.");
                    
                    _defaultTranslations = new[] { enTranslation };
                }

                return _defaultTranslations;
            }
        }

        public void SetController(ITranslatablePluginController controller)
        {
            _translationController = controller;
        }
    }
}
