/*
 * Shapes a Video into an API entity for rendering. The video constructor copies the rounded
 * progress, the status text, the given width and height, and the source URL. Image and Videos stay
 * unset until whoever builds the entity assigns them. The other two constructors set none of the
 * get-only values.
 */
using System;
using Valbeto.Evolution.Extensibility.Api.Entities.Version1;
using Valbeto.Evolution.Extensibility.UI.Version1;

namespace Valbeto.Evolution.VideoTranscoding
{
    public class RenderableVideo : ApiEntity
    {
        public RenderableVideo() { }
        public RenderableVideo(AdditionalInfo additionalInfo) : base(additionalInfo) { }

        public RenderableVideo(
            Video video, 
            FileViewerViewType viewType,
            int width,
            int height)
        {
            // A null progress becomes 0 before rounding to two places, so 37.456 gives 37.46 and
            // null gives 0.
            Progress = Math.Round(video.TranscodingProgress ?? 0, 2);
            Status = video.Status.ToString();
            Width = width;
            Height = height;
            SourceUrl = video.Url;
        }

        /// <summary>
        /// Only the video constructor assigns these get-only values. With the other constructors
        /// Progress, Status and SourceUrl stay null and the sizes stay 0.
        /// </summary>
        public double? Progress { get; }
        public String Status { get; }
        public int Width { get; }
        public int Height { get; }
        
        public RenderableOutput Image { get; set; }
        public ApiList<RenderableOutput> Videos { get; set; } 
        public string SourceUrl { get; }
    }
}
