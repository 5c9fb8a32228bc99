/*
 * Plain data holder pairing a transcoded file path with the source store key, source path and file
 * name.
 */
namespace Valbeto.Evolution.VideoTranscoding
{
    public class VideoQuery
    {
        public string TranscodedFilePath { get; set; }
        public string SourceFileStoreKey { get; set; }
        public string SourcePath { get; set; }
        public string FileName { get; set; }
    }
}
