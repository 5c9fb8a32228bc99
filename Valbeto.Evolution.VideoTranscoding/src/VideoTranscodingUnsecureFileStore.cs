/*
 * Registers the transcoding file store under a second key. Unlike the secure store, it does not
 * implement ISecuredCentralizedFileStore and adds no access checks of its own.
 */
using Valbeto.Evolution.Extensibility.Storage.Version1;

namespace Valbeto.Evolution.VideoTranscoding
{
    public class VideoTranscodingUnsecureFileStore : VideoTranscodingFileStore
    {
        private const string UNSECURED_CENTRALIZED_FILE_STORAGE_PROVIDER_KEY = "Valbeto.Evolution.VideoTranscoding.FileStorage";

        public override string FileStoreKey
        {
            get { return UNSECURED_CENTRALIZED_FILE_STORAGE_PROVIDER_KEY; }
        }
    }
}
