/*
 * Creates and removes a notification for a video's owner through a controller passed to
 * RegisterNotificationController. Raise and remove both look up the owner through the users API.
 * Both address the notification by the user's content id and a fixed content type, so a later
 * remove matches what raise made. Until a controller is registered, both calls still fetch the
 * user but send nothing.
 */
using System;
using Valbeto.Evolution.Extensibility;
using Valbeto.Evolution.Extensibility.Api.Version1;
using Valbeto.Evolution.Extensibility.Content.Version1;

namespace Valbeto.Evolution.VideoTranscoding
{
    /// <summary>
    /// A service that provides functions for interacting with Valbeto notifications.
    /// </summary>
    /// <seealso cref="Valbeto.Evolution.VideoTranscoding.INotificationService" />
    public class NotificationService : INotificationService
    {
        /// <summary>
        /// The user content type identifier
        /// </summary>
        private Guid _userContentType = new Guid("e9ed411860ed4f2ba0265705b8793d05");

        /// <summary>
        /// The notification controller
        /// </summary>
        private INotificationController _notificationController = null;

        /// <summary>
        /// Raises the notification.
        /// </summary>
        /// <param name="video">The video.</param>
        public void RaiseNotification(Video video)
        {
            // A null video or a video without an owner id is skipped, because the null-conditional
            // makes both cases fall through.
            if (video?.UserId != null)
            {
                var aUser = Apis.Get<IUsers>().Get(
                    new UsersGetOptions
                    {
                        Id = video.UserId
                    });

                // An owner id with no matching user yields no notification, since the content id
                // comes from the user record.
                if (aUser != null)
                {
                    // The owner is both the recipient and the actor; with no controller
                    // registered, nothing is created.
                    _notificationController?.CreateUpdate(
                        new NotificationCreateUpdateOptions
                        {
                            UserId = video.UserId.Value,
                            ActorIdToAdd = video.UserId.Value,
                            ContentId = aUser.ContentId,
                            ContentTypeId = _userContentType
                        });
                }
            }
        }

        /// <summary>
        /// Removes the notification.
        /// </summary>
        /// <param name="video">The video.</param>
        public void RemoveNotification(Video video)
        {
            if (video?.UserId != null)
            {
                var aUser = Apis.Get<IUsers>().Get(
                    new UsersGetOptions
                    {
                        Id = video.UserId
                    });

                if (aUser != null)
                {
                    // Uses the same user id, content id and content type as the create call, so it
                    // targets the notification raised for this owner.
                    _notificationController?.Delete(
                        new NotificationDeleteOptions
                        {
                            UserId = video.UserId.Value,
                            ContentId = aUser.ContentId,
                            ContentTypeId = _userContentType
                        });
                }
            }
        }

        /// <summary>
        /// Registers the notification controller.
        /// </summary>
        /// <param name="notificationController">The notification controller.</param>
        public void RegisterNotificationController(INotificationController notificationController)
        {
            // Replaces any controller registered before, and later raise and remove calls use this
            // one.
            _notificationController = notificationController;
        }
    }
}
