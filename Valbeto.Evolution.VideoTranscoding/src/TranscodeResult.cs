/*
 * Status of a transcoding run, with the exception kept on Error.
 */
using System;

namespace Valbeto.Evolution.VideoTranscoding
{
    public class TranscodeResult
    {
        public TranscodeResultStatus Status { get; set; }
        public Exception Exception { get; set; }
    }
}
