using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Valbeto.Evolution.VideoTranscoding
{
    /// <summary>
    /// Length and frame size of a video, read from FFmpeg's probe text.
    /// </summary>
    public class MetaData
    {
        public Dimensions Dimensions { get; internal set; }

        public TimeSpan Duration { get; internal set; }

        static readonly Regex _durationRegex = new Regex(@"Duration: (?<duration>[^,]+)", RegexOptions.Compiled);
        static readonly Regex _dimensionsRegex = new Regex(@"(?<dimensions>[0-9]{2,4}x[0-9]{2,4})", RegexOptions.Compiled);
        static readonly Regex _rotationRegex = new Regex(@"rotate\s+:\s+(?<rotation>[0-9]{1,3})", RegexOptions.Compiled);

        public static async Task<MetaData> GetAsync(
            string path,
            int timeoutSeconds,
            CancellationToken cancellationToken = default(CancellationToken)
            )
        {
            var meta = new MetaData();

            string metaDataString = null;

            using (var runner = new Runner("ffmpeg\\ffmpeg.exe", new Dictionary<string, string> { { "i", $"\"{path}\"" }}, standardErrorAsOutput: true))
            {
                // FFmpeg with only an input writes the stream details to standard error, which is
                // why that stream is used as output.
                metaDataString = await runner.RunAsync(timeoutSeconds, cancellationToken);
            }

            // The first "Duration:" value up to the comma is parsed, e.g. "00:01:30.50" gives 90.5
            // seconds. A missing or "N/A" duration leaves it zero.
            TimeSpan duration;
            TimeSpan.TryParse(_durationRegex.Match(metaDataString).Groups["duration"].Value, out duration);
            meta.Duration = duration;

            // The first WxH token of 2 to 4 digits per side is taken as the frame size, e.g.
            // "1920x1080". Without one, such as for audio alone, Dimensions stays null.
            var dimensionsArray = _dimensionsRegex.Match(metaDataString).Groups["dimensions"].Value.Split('x');
            if (dimensionsArray.Length == 2)
            {
                meta.Dimensions = new Dimensions()
                {
                    Width = int.Parse(dimensionsArray[0]),
                    Height = int.Parse(dimensionsArray[1])
                };
            }

            // The rotation tag is optional; without it the dimensions are left as read.
            if ((_rotationRegex.Match(metaDataString)?.Groups["rotation"]?.Captures?.Count ?? 0) > 0)
            {
                double rotation;

                if (double.TryParse(_rotationRegex.Match(metaDataString)?.Groups["rotation"]?.Captures?[0]?.Value, out rotation))
                {
                    meta.Dimensions.Rotate(rotation);
                }
            }

            return meta;
        }
    }
}
