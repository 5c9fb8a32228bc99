/*
 * A file store registered under its own key that adds per-user access checks. UserHasAccess finds
 * the longest leading part of the path that is itself a known file store key. It then hands the
 * decision to that store's access check, along with the rest of the path and the file name with
 * its last extension removed. Paths with no matching store, or whose store has no access
 * validator, are allowed.
 */
using System.Collections.Generic;
using System.Linq;
using Valbeto.Evolution.Extensibility.Storage.Version1;

namespace Valbeto.Evolution.VideoTranscoding
{
    public class VideoTranscodingSecureFileStore : VideoTranscodingFileStore, ISecuredCentralizedFileStore
    {
        private const string SECURED_CENTRALIZED_FILE_STORAGE_PROVIDER_KEY = "Valbeto.Evolution.VideoTranscoding.SecureFileStorage";

        public override string FileStoreKey
        {
            get { return SECURED_CENTRALIZED_FILE_STORAGE_PROVIDER_KEY; }
        }

        public bool UserHasAccess(int userId, string path, string fileName)
        {
            // A null or empty path denies access outright.
            if (string.IsNullOrEmpty(path))
                return false;

            var fileStoreKeys = new Dictionary<string, bool>();

            // Store keys are lower-cased into a lookup so the prefix match below ignores case.
            foreach (var fileStoreKey in CentralizedFileStorage.GetFileStoreKeys())
                fileStoreKeys[fileStoreKey.ToLowerInvariant()] = true;

            var dirArray = path.Split(CentralizedFileStorage.DirectorySeparator);
            var matchedIndex = 0;
            var matchedDir = string.Empty;

            // Tries every leading run of segments, from one up to the whole path, and keeps the
            // last match, which is the longest. For segments a, b, c, it tries "a", "a"+sep+"b"
            // and all three. If the first two are keys, matchedIndex ends at 2.
            for (var i = 1; i <= dirArray.Length; i++)
            {
                var possibleKey =
                    string.Join(
                        CentralizedFileStorage.DirectorySeparator.ToString(),
                        dirArray.Take(i))
                    .ToLowerInvariant();

                if (fileStoreKeys.ContainsKey(possibleKey))
                {
                    matchedIndex = i;
                    matchedDir = possibleKey;
                }
            }

            // No matching store, or a matching store without an access validator, grants access.
            if (string.IsNullOrEmpty(matchedDir) || !CentralizedFileStorage.HasAccessValidator(matchedDir))
                return true;

            //Extension prepended to all items in the directory except the video thumbnail, so we need to strip it from the filename
            var extensionDividerIndex = fileName.LastIndexOf(".");
            // Only the part from the last dot onward is removed, so "clip.mp4" becomes "clip" and
            // "a.b.mp4" becomes "a.b".
            if (extensionDividerIndex > -1)
                fileName = fileName.Substring(0, extensionDividerIndex);

            // The segments after the matched store form the path that is checked. For a, b, c with
            // a and b matched, that is just c.
            return
                CentralizedFileStorage.UserHasAccess(
                    matchedDir,
                    CentralizedFileStorage.MakePath(dirArray.Skip(matchedIndex).ToArray()),
                    fileName,
                    userId);
        }
    }
}
