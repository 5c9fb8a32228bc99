using Valbeto.Evolution.Extensibility;
using Valbeto.Evolution.Extensibility.Api.Version1;
using System;

namespace Valbeto.Evolution.VideoTranscoding
{
    /// <summary>
    /// Service class for logging events to the Event.Log and Exception.Log
    /// </summary>
    public class LoggingService : ILoggingService
    {
        /// <summary>
        /// Logging prefix to distinguish our logging entries
        /// </summary>
        private static readonly string PREFIX = "Video Transcoder";

        /// <summary>
        /// Log an exception to the Valbeto Exception.Log
        /// </summary>
        /// <param name="message"></param>
        /// <param name="ex"></param>
        public void Error(string message, Exception ex = null, Video video = null)
        {
            // The video's name, store and path are appended so the entry can be traced to a file.
            LogException(Format(message, video), ex);
        }

        /// <summary>
        /// Logs an Information event to the Valbeto Event.Log
        /// </summary>
        /// <param name="message"></param>
        public void Info(string message, Video video = null)
        {
            LogEvent(Format(message, video), "Information");
        }

        /// <summary>
        /// Formats a message to include additional information such as file id, path, and store
        /// </summary>
        /// <param name="message"></param>
        /// <param name="video"></param>
        /// <returns></returns>
        private string Format(string message, Video video)
        {
            if (video == null)
                return $"{PREFIX}: {message}";

            // Example: "Video Transcoder: Failed (clip.mov in store:s path:p)".
            return $"{PREFIX}: {message} ({video.FileName} in store:{video.FileStoreKey} path:{video.Path})";
        }

        /// <summary>
        /// Log the exception
        /// </summary>
        /// <param name="message"></param>
        /// <param name="ex"></param>
        private void LogException(string message, Exception ex)
        {
            // Wrap in try/catch to prevent a logging failure from affecting the caller
            try
            {
                // The message is wrapped in a new exception so the formatted text is logged with
                // the original as inner exception.
                Apis.Get<IExceptions>().Log(new Exception(message, ex));
            }
            catch (Exception)
            {
            } // ignore these exceptions
        }

        /// <summary>
        /// Log an event
        /// </summary>
        /// <param name="type"></param>
        private void LogEvent(string message, string type)
        {
            // Wrap in try/catch to prevent a logging failure from affecting the caller
            try
            {
                // The type argument is not used; entries are always written as Information.
                Apis.Get<IEventLog>().Write(
                    message,
                    new EventLogEntryWriteOptions
                    {
                        Category = "Video Transcoder",
                        EventType = "Information"
                    }
                );
            }
            catch (Exception)
            {
            } // ignore these exceptions
        }
    }
}
