using System;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Valbeto.Evolution.VideoTranscoding
{
    /// <summary>
    /// The transcoder base class that all provided transcoders that will be available for use
    /// </summary>
    public abstract class TranscoderBase
    {
        /// <summary>
        /// A regular expression for determining the transcoding progress while running ffmpeg.
        /// </summary>
        private static readonly Regex TimeRegex = new Regex("time=(?<time>[^ ]+)", RegexOptions.Compiled);

        /// <summary>
        /// The runner currently executing ffmpeg
        /// </summary>
        private Runner _runner;

        /// <summary>
        /// Implementations report progress through onProgress and should stop on cancellation.
        /// </summary>
        public abstract System.Threading.Tasks.Task TranscodeAsync(string input, string output, MetaData metaData, Configuration configuration, Action<TranscodingEventArgs> onProgress, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken));

        /// <summary>
        /// The file extension to be saved to disk
        /// </summary>
        public abstract string Extension { get; }

        /// <summary>
        /// Forcefully exits the transcoder
        /// </summary>
        public void ForceExit()
        {
            // Does nothing if no runner has been set.
            _runner?.ForceExit();
        }

        /// <summary>
        /// Used to set the current runner
        /// </summary>
        /// <param name="runner"></param>
        protected void SetCurrentRunner(Runner runner)
        {
            _runner = runner;
        }

        /// <summary>
        /// Used internally to process the progress from ffmpeg while it is transcoding the video
        /// </summary>
        /// <param name="e"></param>
        /// <param name="metaData"></param>
        /// <returns></returns>
        protected TranscodingEventArgs ProcessProgress(DataReceivedEventArgs e, MetaData metaData)
        {

            if (!string.IsNullOrEmpty(e.Data) && TimeRegex.IsMatch(e.Data))
            {
                // The encoder prints time as hh:mm:ss.xx, which TimeSpan parses; text that does
                // not parse is ignored.
                if (TimeSpan.TryParse(TimeRegex.Match(e.Data).Groups["time"].Captures[0].Value, out var processed))
                {
                    return new TranscodingEventArgs(processed, metaData.Duration);
                }

            }
            // Null means the line carried no progress.
            return null;
        }
    }
}
