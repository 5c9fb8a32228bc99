/*
 * Declares enums for a video's conversion state, for ascending or descending sort order and for
 * the outcome of a transcode.
 */
namespace Valbeto.Evolution.VideoTranscoding
{
    public enum FileStatus
    {
        NotConverted,
        Converting,
        Converted,
        Error,
        Timeout
    }

    public enum SortOrder
    {
        Ascending,
        Descending
    }

    public enum TranscodeResultStatus
    {
        Unknown,
        Complete,
        JobCanceled,
        UserCanceled,
        Timeout,
        Error
    }
}
