/*
 * Maps a Video and a viewer view type to a media type, or to a RenderableVideo at a given width
 * and height.
 */
using Valbeto.Evolution.Extensibility.UI.Version1;

namespace Valbeto.Evolution.VideoTranscoding
{
    public interface IRenderingService
    {
        FileViewerMediaType GetMediaType(Video video, FileViewerViewType viewType);
        RenderableVideo GetRenderableVideo(Video video, FileViewerViewType viewType, int width, int height);
    }
}
