/*
 * Declares storage operations for Video records: status-filtered paged listing, lookup,
 * find-or-create, update and delete, install and uninstall, and reassigning or deleting a user's
 * content.
 */
using System.Collections.Generic;

namespace Valbeto.Evolution.VideoTranscoding
{
    public interface IDataProvider
    {
        List<Video> List(FileStatus? status = default, int? pageIndex = 0, int? pageSize = 20, SortOrder sortOrder = SortOrder.Ascending);
        Video FindOrCreate(Video video);
        Video Get(VideoQuery query);
        void Delete(VideoQuery query);
        void Update(Video file);
        void Install();
        void Uninstall();
        void ReassignUserContent(int oldUserId, int newUserId);
        void DeleteUserContent(int userId);
    }
}
