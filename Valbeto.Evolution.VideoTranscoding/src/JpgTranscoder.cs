using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Valbeto.Evolution.VideoTranscoding
{
    /// <summary>
    /// The JPG transcoder transcodes input to a JPG file. This JPG can be used to provide a poster or thumbnail if the
    /// video itself cannot be streamed
    /// </summary>
    public class JpgTranscoder : TranscoderBase, ITranscoder
    {
        /// <summary>
        /// The file extension for saving the poster or thumbnail
        /// </summary>
        public override string Extension => "jpg";

        /// <summary>
        /// The mime type of the expected output
        /// </summary>
        public string MimeType => "image/jpeg";

        /// <summary>
        /// Whether this is an image (yes, it's an image)
        /// </summary>
        public bool IsImage => true;

        /// <summary>
        /// Transcodes the input to a poster or thumbnail file
        /// </summary>
        /// <param name="input"></param>
        /// <param name="output"></param>
        /// <param name="metaData"></param>
        /// <param name="configuration"></param>
        /// <param name="onProgress"></param>
        /// <returns></returns>
        public override async Task TranscodeAsync(string input, string output, MetaData metaData, Configuration configuration, Action<TranscodingEventArgs> onProgress, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            // if the length is not longer than the poster time, then take the first frame of the video
            TimeSpan pos;
            // A video no longer than the poster second would have no frame there, so the first
            // frame is taken.
            if (metaData.Duration <= TimeSpan.FromSeconds(configuration.PosterSecond))
                pos = TimeSpan.Zero;
            else
                pos = TimeSpan.FromSeconds(configuration.PosterSecond);

            var dimensions = metaData.Dimensions.Clone().ScaleTo(configuration.MaxWidth, configuration.MaxHeight);
            // The empty key passes the output path as a bare final argument.
            var runner = new Runner(
                    "ffmpeg\\ffmpeg.exe",
                    new Dictionary<string, string>() {
                        { "i", "\"" + input + "\"" },
                        { "y", "" },
                        { "an", "" },
                        { "f", "mjpeg" },
                        { "r", "1" },
                        { "vframes", "1" },
                        { "s", string.Format("{0}x{1}", dimensions.Width, dimensions.Height) },
                        { "ss", pos.ToString() },
                        { "", "\"" + output + "\"" }
                    },
                    true
            );

            try
            {
                SetCurrentRunner(runner);

                runner.OutputDataReceived += (sender, e) =>
                {
                    var progress = ProcessProgress(e, metaData);
                    if (progress != null)
                        onProgress(progress);
                };

                // The runner is recorded first so ForceExit can stop it while this awaits.
                await runner.RunAsync(configuration.TranscodingTimeout, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                // Disposed on success, failure or timeout so the process is not left running.
                runner?.Dispose();
            }
        }
    }
}
