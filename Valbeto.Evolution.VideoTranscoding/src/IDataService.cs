/*
 * Mirrors IDataProvider member for member, with the same defaults: no status given, page index 0,
 * page size 20 and ascending order.
 */
using System.Collections.Generic;

namespace Valbeto.Evolution.VideoTranscoding
{
    public interface IDataService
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
