/*
 * The base for the transcoder's plugin file stores; a subclass supplies only the store key, which
 * also appears in the plugin's name, and Initialize does nothing.
 */
using Valbeto.Evolution.Extensibility.Storage.Version1;
using Valbeto.Evolution.Extensibility.Version1;

namespace Valbeto.Evolution.VideoTranscoding
{
    public abstract class VideoTranscodingFileStore : ICentralizedFileStore, IPlugin
    {
        public abstract string FileStoreKey { get; }

        public string Name
        {
            get { return "Video Transcoding File Store (" + this.FileStoreKey + ")"; }
        }

        public string Description
        {
            get { return "Enables storage of the video transcoded files."; }
        }

        public void Initialize()
        {
        }
    }
}
