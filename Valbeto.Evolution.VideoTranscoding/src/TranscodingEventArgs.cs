using System;

namespace Valbeto.Evolution.VideoTranscoding
{
    /// <summary>
    /// Event arguments class for transcoding events
    /// </summary>
    public class TranscodingEventArgs : EventArgs
    {
        /// <summary>
        /// The percentage of the transcoding that has completed
        /// </summary>
        public double PercentComplete { get; private set; }

        /// <summary>
        /// Constructor that uses processed time and duration to calculate a numeric percentage value (between 0 and 1)
        /// </summary>
        /// <param name="processed"></param>
        /// <param name="videoDuration"></param>
        public TranscodingEventArgs(TimeSpan processed, TimeSpan videoDuration)
        {
            // Example: 30 s of a 120 s video gives 0.25; a zero (unknown) duration gives 0.
            PercentComplete = videoDuration.TotalMilliseconds > 0 ? processed.TotalMilliseconds / videoDuration.TotalMilliseconds : 0;
        }

        /// <summary>
        /// Constructor that takes in a numeric percentage value explicitly
        /// </summary>
        /// <param name="percentComplete"></param>
        public TranscodingEventArgs(double percentComplete)
        {
            PercentComplete = percentComplete;
        }
    }
}
