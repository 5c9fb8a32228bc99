/*
 * Plain data holder for a file store key, path and file name; it has no behavior of its own.
 */
namespace Valbeto.Evolution.VideoTranscoding
{
    public class CancelQuery
    {
        public string FileStoreKey { get; set; }
        public string Path { get; set; }
        public string FileName { get; set; }
    }
}
