/*
 * Transcodes a video to WebM with VP9 by running ffmpeg\ffmpeg.exe through a Runner. Progress is
 * parsed from the tool's output and passed to the caller, and the runner is disposed when the run
 * ends. The class also reports the "webm" extension and the "video/webm" MIME type, and marks its
 * output as not an image.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Valbeto.Evolution.VideoTranscoding
{
	public class WebMTranscoder : TranscoderBase, ITranscoder
	{
		public override string Extension
		{
			get { return "webm"; }
		}

		public string MimeType
		{
			get { return "video/webm"; }
		}

		public bool IsImage
		{
			get { return false; }
		}

		public override async Task TranscodeAsync(string input, string output, MetaData metaData, Configuration configuration, Action<TranscodingEventArgs> onProgress, CancellationToken cancellationToken = default(CancellationToken))
		{
			// The source dimensions go through ScaleTo with the configured maximum width and
			// height, and the result becomes ffmpeg's -s size.
			Dimensions outputDimensions = metaData.Dimensions.Clone().ScaleTo(configuration.MaxWidth, configuration.MaxHeight);
			// Entries map ffmpeg options to values. Input and output paths are wrapped in quotes
			// so a path with spaces stays one argument, and the empty key carries the output path.
			// Bitrates are given in kilobits, for example MaxVideoBitrate 1000 becomes 1000k.
			// Stereo selects 2 audio channels, otherwise 1.
			var runner = new Runner("ffmpeg\\ffmpeg.exe", new Dictionary<string, string> {
				{ "i", "\"" + input + "\"" },
				{ "y", "" },
				{ "threads", configuration.Threads.ToString() },
				{ "crf", "30" },
				{ "c:v", "libvpx-vp9" },
				{ "b:v", string.Format("{0}k", configuration.MaxVideoBitrate) },
				{ "b:a", string.Format("{0}k", configuration.MaxAudioBitrate) },
				{ "ac", (configuration.Stereo ? "2" : "1") },
				{ "s", string.Format("{0}x{1}", outputDimensions.Width, outputDimensions.Height) },
				{ "", "\"" + output + "\"" }
			}, true);

			try
			{
				// set the runner instance in case the transcoding needs to be force-canceled
				SetCurrentRunner(runner);

				// subscribe to ouput data received events to calculate the transcoding progress percentage
				runner.OutputDataReceived += (sender, e) =>
				{
					// ProcessProgress returns null for output lines that carry no progress, and
					// those lines are not forwarded.
					var options = ProcessProgress(e, metaData);
					if (options != null)
						onProgress(options);
				};

				// The finally block disposes the runner whether RunAsync completes or throws,
				// including on cancellation.
				await runner.RunAsync(configuration.TranscodingTimeout, cancellationToken).ConfigureAwait(false);
			}
			finally
			{
				// dispose the runner
				runner?.Dispose();
			}
		}
	}
}
