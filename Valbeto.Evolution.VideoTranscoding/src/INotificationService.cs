/*
 * Raises or removes a notification for a Video, and takes a notification controller to register.
 */
using Valbeto.Evolution.Extensibility.Content.Version1;

namespace Valbeto.Evolution.VideoTranscoding
{
    public interface INotificationService
    {
        void RaiseNotification(Video video);
        void RemoveNotification(Video video);
        void RegisterNotificationController(INotificationController notificationController);
    }
}
