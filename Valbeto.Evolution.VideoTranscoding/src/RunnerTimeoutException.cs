using System;

namespace Valbeto.Evolution.VideoTranscoding
{
    /// <summary>
    /// Timeout exception that is specific for the Runner in the event that it should timeout
    /// </summary>
    public class RunnerTimeoutException : TimeoutException
    {
        /// <summary>
        /// Constructor that makes use of the message from the base exception
        /// </summary>
        /// <param name="message">Exception message</param>
        public RunnerTimeoutException(string message)
            : base(message) { }
    }
}
