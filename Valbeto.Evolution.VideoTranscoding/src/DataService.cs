using System.Collections.Generic;
using Valbeto.Evolution.Extensibility.Caching.Version1;

namespace Valbeto.Evolution.VideoTranscoding
{
    /// <summary>
    /// Service for interacting with the database and caching
    /// </summary>
    public class DataService : IDataService
    {
        /// <summary>
        /// Cache scope for the database
        /// </summary>
        private static readonly CacheScope CACHE_SCOPE = CacheScope.Process;

        /// <summary>
        /// Provider used to access the data store
        /// </summary>
        private readonly IDataProvider _dataProvider;

        /// <summary>
        /// Constructor that expects a <see cref="IDataProvider"/> reference
        /// </summary>
        /// <param name="dataProvider">DataProvider reference</param>
        public DataService(IDataProvider dataProvider)
        {
            _dataProvider = dataProvider;
        }

        /// <summary>
        /// Gets a list of all <see cref="Video"/> objects based upon the search options
        /// </summary>
        /// <param name="status">File status to search</param>
        /// <param name="pageIndex">Page index</param>
        /// <param name="pageSize">Page size</param>
        /// <param name="sortOrder">Sort order</param>
        /// <returns></returns>
        public List<Video> List(FileStatus? status = null, int? pageIndex = 0, int? pageSize = 20, SortOrder sortOrder = SortOrder.Ascending)
        {
            // The key carries every search option, so each page, filter and sort is cached
            // separately; all share the list tag so Expire drops them together.
            return CacheService.Get(
                    ListCacheKey(status, pageIndex, pageSize, sortOrder),
                    () => _dataProvider.List(status, pageIndex, pageSize, sortOrder),
                    CACHE_SCOPE,
                    new CacheOptions { Tags = () => new[] { TagCacheKey() } }
            );
        }

        /// <summary>
        /// Finds a video based upon the file details, creating it if it does not exist
        /// </summary>
        /// <param name="video"></param>
        /// <returns></returns>
        public Video FindOrCreate(Video video)
        {
            // The key is built from store, path and file name only, so two videos with the same
            // three values share one cache entry. It carries the list tag, so changes to many rows
            // drop it too.
            return CacheService.Get(
                    GetCacheKey(video.FileStoreKey, video.Path, video.FileName),
                    () =>
                    {
                        // Expire runs only on a cache miss, after the provider may have inserted a
                        // new row, so cached lists cannot omit a just-created video.
                        var found = _dataProvider.FindOrCreate(video);
                        Expire();
                        return found;
                    },
                    CACHE_SCOPE,
                    new CacheOptions { Tags = () => new[] { TagCacheKey() } }
            );
        }

        /// <summary>
        /// Gets a single video defined by the file store, path and file name values of the query
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        public Video Get(VideoQuery query)
        {
            if (query == null)
                return null;

            // TranscodedFilePath wins over SourcePath when set, so a lookup by an output file
            // shares the key of the source video only if both paths match.
            return CacheService.Get(
                    GetCacheKey(query.SourceFileStoreKey, query.TranscodedFilePath ?? query.SourcePath, query.FileName),
                    () => _dataProvider.Get(query),
                    CACHE_SCOPE,
                    new CacheOptions { Tags = () => new[] { TagCacheKey() } }
            );
        }

        /// <summary>
        /// Delete a file in the database (not the actual file in the file system)
        /// </summary>
        /// <param name="deleteQuery"></param>
        public void Delete(VideoQuery deleteQuery)
        {
            if (deleteQuery == null)
                return;

            _dataProvider.Delete(deleteQuery);
            // The store is changed before the cache is cleared; clearing first could let a
            // concurrent read cache the old row again.
            Expire(GetCacheKey(deleteQuery.SourceFileStoreKey, deleteQuery.SourcePath, deleteQuery.FileName));
        }

        /// <summary>
        /// Update a <see cref="Video"/> object
        /// </summary>
        /// <param name="video">Video reference</param>
        public void Update(Video video)
        {
            _dataProvider.Update(video);
            // Expiry uses the video's own key fields; if an update changed Path or FileName, the
            // entry under the old key stays cached.
            Expire(GetCacheKey(video.FileStoreKey, video.Path, video.FileName));
        }

        /// <summary>
        /// Install the database provided by the data provider
        /// </summary>
        public void Install()
        {
            _dataProvider.Install();
        }

        /// <summary>
        /// Uninstall the database from the data provider
        /// </summary>
        public void Uninstall()
        {
            _dataProvider.Uninstall();
        }

        /// <summary>
        /// Reassigns content from one user to another.
        /// </summary>
        /// <param name="oldUserId">The old user ID.</param>
        /// <param name="newUserId">The new user ID.</param>
        public void ReassignUserContent(int oldUserId, int newUserId)
        {
            _dataProvider.ReassignUserContent(oldUserId, newUserId);
            // Many rows may change, and no single key is known, so the list tag is cleared, which
            // also drops the per-video entries.
            Expire();
        }

        /// <summary>
        /// Deletes content owned by a user.
        /// </summary>
        /// <param name="userId">The user ID.</param>
        public void DeleteUserContent(int userId)
        {
            _dataProvider.DeleteUserContent(userId);
            Expire();
        }

        /// <summary>
        /// Gets the tag cache key for the list of videos
        /// </summary>
        /// <returns></returns>
        private string TagCacheKey()
        {
            return "VideoTranscoding-Videos";
        }

        /// <summary>
        /// Gets the list cache key for the list of videos
        /// </summary>
        /// <returns></returns>
        private string ListCacheKey(FileStatus? status = null, int? pageIndex = null, int? pageSize = null, SortOrder sortOrder = SortOrder.Ascending)
        {
            // A null status or page value formats as an empty segment, e.g.
            // "VideoTranscoding-Videos::0:20:Ascending".
            return $"VideoTranscoding-Videos:{status}:{pageIndex}:{pageSize}:{sortOrder}";
        }

        /// <summary>
        /// Gets the cache key for each video file
        /// </summary>
        /// <param name="fileStoreKey"></param>
        /// <param name="path"></param>
        /// <param name="fileName"></param>
        /// <returns></returns>
        private string GetCacheKey(string fileStoreKey, string path, string fileName)
        {
            return $"VideoTranscoding-Video-{fileStoreKey}-{path}-{fileName}";
        }

        /// <summary>
        /// Removes items from the cache
        /// </summary>
        /// <param name="videoKey">Optional key of the video file</param>
        private void Expire(string videoKey = null)
        {
            if (!string.IsNullOrEmpty(videoKey))
                CacheService.Remove(videoKey, CACHE_SCOPE);

            // Lists are always cleared, even when only one video changed, because any change can
            // alter a page's contents or order.
            CacheService.RemoveByTags(TagCacheKey());
        }
    }
}
