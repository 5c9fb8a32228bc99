/*
 * Converts an input path to an output path and reports progress through a callback. It also
 * exposes a forced exit, the output extension, the MIME type and an image flag.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Valbeto.Evolution.VideoTranscoding
{
    public interface ITranscoder
    {
        Task TranscodeAsync(string input, string output, MetaData metaData, Configuration configuration, Action<TranscodingEventArgs> onProgress, CancellationToken cancellationToken = default);
        string Extension { get; }
        void ForceExit();
        bool IsImage { get; }
        string MimeType { get; }
    }
}
