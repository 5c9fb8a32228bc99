/*
 * Keeps the transcoded copies of videos in one of two plugin file stores, picked by whether the
 * original file's store has an access validator. Both stores are found once through PluginManager
 * and kept in static fields shared by every instance; if a plugin can't be found, each member that
 * reads them throws ApplicationException. A copy keeps the original's store key and path, joined
 * by MakePath, and adds its own extension to the original name, so adding, getting and deleting
 * all work out the same names.
 */
using System;
using System.IO;
using System.Linq;
using Valbeto.Evolution.Extensibility.Storage.Version1;
using Valbeto.Evolution.Extensibility.Version1;

namespace Valbeto.Evolution.VideoTranscoding
{
    public class FileService : IFileService
    {
        private static ICentralizedFileStore _unsecureStore;
        private static ICentralizedFileStore _secureStore;

        /// <summary>
        /// Looked up on first access and reused after that; while the plugin is disabled or absent,
        /// each access tries again and throws.
        /// </summary>
        protected static ICentralizedFileStore UnsecureStore
        {
            get
            {
                if (_unsecureStore == null)
                {
                    _unsecureStore = PluginManager.Get<VideoTranscodingUnsecureFileStore>().FirstOrDefault();

                    if (_unsecureStore == null)
                        throw new ApplicationException("Cannot locate filestorage, the video transcoder file store plugin is disabled or could not be found");
                }

                return _unsecureStore;
            }
        }

        protected static ICentralizedFileStore SecureStore
        {
            get
            {
                if (_secureStore == null)
                {
                    _secureStore = PluginManager.Get<VideoTranscodingSecureFileStore>().FirstOrDefault();

                    if (_secureStore == null)
                        throw new ApplicationException("Cannot locate filestorage, the video transcoder secure file store plugin is disabled or could not be found");
                }

                return _secureStore;
            }
        }

        /// <summary>
        /// Adds the lower-cased extension to the whole original name, e.g. "clip.MOV" with "MP4"
        /// gives "clip.MOV.mp4".
        /// </summary>
        private static string GetTranscodedFileName(string fileName, string extension)
        {
            return fileName + "." + extension.ToLowerInvariant();
        }

        /// <summary>
        /// A file from a store with an access validator goes to the secure store and any other file
        /// to the unsecure one; the provider is then looked up by that store's key.
        /// </summary>
        private ICentralizedFileStorageProvider GetFileStore(string originalFileStoreKey)
        {
            var centralizedFileStore = CentralizedFileStorage.HasAccessValidator(originalFileStoreKey)
                ? SecureStore
                : UnsecureStore;

            return CentralizedFileStorage.GetFileStore(centralizedFileStore.FileStoreKey);
        }

        /// <summary>
        /// With no file name the whole path is deleted. Otherwise the transcoded copies of that file
        /// ("{fileName}.{extension}") are removed, whatever their extension.
        /// Failures are written to the console and not rethrown.
        /// </summary>
        private void DeleteFiles(string fileStoreKey, string path, string fileName)
        {
            try
            {
                if (string.IsNullOrEmpty(fileName))
                {
                    CentralizedFileStorage.GetFileStore(fileStoreKey).Delete(path);
                    return;
                }

                // A file matches when it starts with the name and its last dot comes right after
                // it: for "clip.mov", "clip.mov.mp4" has its last dot at index 8, the name's
                // length, and is deleted, while "clip.mov" (last dot at 4) is kept.
                foreach (var file in CentralizedFileStorage.GetFileStore(fileStoreKey).GetFiles(path, PathSearchOption.AllPaths))
                    if (file.FileName.StartsWith(fileName) && file.FileName.LastIndexOf('.') == fileName.Length)
                        CentralizedFileStorage.GetFileStore(fileStoreKey).Delete(path, file.FileName);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        public void AddUpdateTranscodedFile(ICentralizedFile originalFile, Stream contentStream, string extension)
        {
            GetFileStore(originalFile.FileStoreKey)
                .AddUpdateFile(
                    CentralizedFileStorage.MakePath(originalFile.FileStoreKey, originalFile.Path),
                    GetTranscodedFileName(originalFile.FileName, extension),
                    contentStream
                );
        }

        public ICentralizedFile GetTranscodedFile(Video video, string extension)
        {
            // Uses the same store choice, path and name as AddUpdateTranscodedFile, so it finds
            // what that method wrote for the original file named by the video.
            return GetFileStore(video.FileStoreKey)
                .GetFile(
                    CentralizedFileStorage.MakePath(video.FileStoreKey, video.Path),
                    GetTranscodedFileName(video.FileName, extension)
                );
        }

        public ICentralizedFile GetOriginalFile(Video video)
        {
            // Reads from the video's own store, not a transcoder store; when no store is found for
            // the key, null is returned.
            var store = CentralizedFileStorage.GetFileStore(video.FileStoreKey);

            return (store == null)
                ? null
                : store.GetFile(video.Path, video.FileName);
        }

        public LocalFile GetLocalFile(ICentralizedFile centralizedFile, string fileName)
        {
            return new LocalFile(centralizedFile.OpenReadStream(), fileName);
        }

        public void Delete(string path, string fileName)
        {
            // Both stores are checked, since the copies may be in either; reading SecureStore
            // first means a missing plugin throws before anything is deleted.
            DeleteFiles(SecureStore.FileStoreKey, path, fileName);
            DeleteFiles(UnsecureStore.FileStoreKey, path, fileName);
        }

        public void DeleteFileStores()
        {
            CentralizedFileStorage.GetFileStore(SecureStore.FileStoreKey).Delete();
            CentralizedFileStorage.GetFileStore(UnsecureStore.FileStoreKey).Delete();
        }

        public bool IsTranscoderFileStorage(string fileStoreKey)
        {
            return SecureStore.FileStoreKey.Equals(fileStoreKey, StringComparison.InvariantCultureIgnoreCase)
                || UnsecureStore.FileStoreKey.Equals(fileStoreKey, StringComparison.InvariantCultureIgnoreCase);
        }
    }
}
