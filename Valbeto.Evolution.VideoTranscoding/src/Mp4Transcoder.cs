/*
 * Converts a video to H.264 video with AAC audio in an MP4 by running ffmpeg, scaled to the
 * configured maximum size. Each status line from ffmpeg goes through the base class's
 * ProcessProgress, and only the lines it turns into progress reach the caller. The runner is
 * handed to the base class before it starts, so ForceExit can reach it while it runs.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Valbeto.Evolution.VideoTranscoding
{
    public class Mp4Transcoder : TranscoderBase, ITranscoder
    {
        public override string Extension { get { return "mp4"; } }

        public string MimeType { get { return "video/mp4"; } }

        public bool IsImage { get { return false; } }

        public override async Task TranscodeAsync(string input, 
            string output, 
            MetaData metaData, 
            Configuration configuration,
            System.Action<TranscodingEventArgs> onProgress,
            CancellationToken cancellationToken = default(CancellationToken)
            )
        {
            // The target size is a clone of the source dimensions scaled by ScaleTo to the
            // configured bounds; metaData.Dimensions must be set.
            var targetDimensions = metaData.Dimensions.Clone().ScaleTo(configuration.MaxWidth, configuration.MaxHeight);

            // Runner writes each entry as "-key value " in the order it enumerates them, so
            // "strict" and "2" become "-strict -2", and the entry with an empty key puts the
            // output path on its own; with MaxVideoBitrate 800, "b:v" gives "-b:v 800k".
            var runner = new Runner(
                "ffmpeg\\ffmpeg.exe",
                new Dictionary<string, string>()
                {
                    { "i", $"\"{input}\"" },
                    { "y", "" },
                    { "threads", $"{configuration.Threads}" },
                    { "vcodec", "h264" },
                    { "acodec", "aac" },
                    { "strict", "" },
                    { "2", "" },
                    { "b:v", $"{configuration.MaxVideoBitrate}k" },
                    { "b:a", $"{configuration.MaxAudioBitrate}k" },
                    { "ar", "44100" },
                    { "ac", configuration.Stereo ? "2" : "1" },
                    { "s", $"{targetDimensions.Width}x{targetDimensions.Height}" },
                    { "movflags", "faststart" },
                    { "", $"\"{output}\"" }
                },
                standardErrorAsOutput: true
            );

            try
            {
                // capture runner so that we can issue cancellation to it if requested
                base.SetCurrentRunner(runner);

                // ffmpeg writes its status to standard error, which standardErrorAsOutput sends to
                // OutputDataReceived.
                runner.OutputDataReceived += (sender, e) =>
                {
                    var transcodingArgs = this.ProcessProgress(e, metaData);

                    if (transcodingArgs != null)
                    {
                        onProgress(transcodingArgs);
                    }
                };

                // A timeout or cancellation surfaces here as RunnerTimeoutException or
                // OperationCanceledException and reaches the caller.
                await runner
                    .RunAsync(configuration.TranscodingTimeout, cancellationToken)
                    .ConfigureAwait(false);
            }
            finally
            {
                // Disposal runs even when the run faults.
                runner?.Dispose();
            }
        }
    }
}
