/*
 * Holds four settable string values as a plain data object, with no behavior of its own.
 */
namespace Valbeto.Evolution.VideoTranscoding
{
    public class DeleteQuery
    {
        public string TranscodedFilePath { get; set; }
        public string SourceFileStoreKey { get; set; }
        public string SourcePath { get; set; }
        public string FileName { get; set; }
    }
}
