using System;
using System.Linq;
using Valbeto.Evolution.Extensibility.Api.Entities.Version1;
using Valbeto.Evolution.Extensibility.Storage.Version1;
using Valbeto.Evolution.Extensibility.UI.Version1;

namespace Valbeto.Evolution.VideoTranscoding
{
    /// <summary>
    /// Service that interacts with the render engine
    /// </summary>
    public class RenderingService : IRenderingService
    {
        /// <summary>
        /// Used when the video has no recorded dimensions, e.g. before its metadata is known.
        /// </summary>
        private const int DEFAULT_WIDTH = 400;
        private const int DEFAULT_HEIGHT = 300;

        /// <summary>
        /// File service reference
        /// </summary>
        private IFileService _fileService;

        /// <summary>
        /// Data service reference
        /// </summary>
        private IDataService _dataService;

        /// <summary>
        /// Configuration service reference
        /// </summary>
        private IConfigurationService _configurationService;

        /// <summary>
        /// Transcoder registrar reference
        /// </summary>
        private ITranscoderRegistrar _transcoderRegistrar;

        /// <summary>
        /// Rendering service constructor
        /// </summary>
        /// <param name="fileService"></param>
        /// <param name="dataService"></param>
        /// <param name="configurationService"></param>
        /// <param name="transcoderRegistrar"></param>
        public RenderingService(
            IFileService fileService,
            IDataService dataService,
            IConfigurationService configurationService,
            ITranscoderRegistrar transcoderRegistrar
        )
        {
            _fileService = fileService;
            _dataService = dataService;
            _configurationService = configurationService;
            _transcoderRegistrar = transcoderRegistrar;
        }

        /// <summary>
        /// Gets the media type used by the FileViewer
        /// </summary>
        /// <param name="video"></param>
        /// <param name="viewType"></param>
        /// <returns></returns>
        public FileViewerMediaType GetMediaType(Video video, FileViewerViewType viewType)
        {
            // Inline views always show the poster image; every other view type renders video.
            return viewType == FileViewerViewType.Inline
                ? FileViewerMediaType.Image
                : FileViewerMediaType.Video;
        }

        /// <summary>
        /// Gets a <see cref="RenderableVideo"/> that represents the file view (image or video) as well as the data to render
        /// </summary>
        /// <param name="video"></param>
        /// <param name="viewType"></param>
        /// <param name="maxWidth"></param>
        /// <param name="maxHeight"></param>
        /// <returns></returns>
        public RenderableVideo GetRenderableVideo(Video video, FileViewerViewType viewType, int maxWidth, int maxHeight)
        {
            var configuration = _configurationService.GetConfiguration();
            if (configuration == null)
                return null;

            if (video == null)
                return null;

            // Throwing here tells the file viewer to fall back to its own basic viewer rather than
            // render this extension.
            if (video.Status == FileStatus.NotConverted && viewType == FileViewerViewType.Stream && configuration.ShowBasicViewerWhileQueued)
                throw new FileViewerNotSupportedException();

            var videoWidth = video.Width ?? DEFAULT_WIDTH;
            var videoHeight = video.Height ?? DEFAULT_HEIGHT;
            // Example: a 400x300 default with max 200x0 becomes 200x150.
            Scale(ref videoWidth, ref videoHeight, maxWidth, maxHeight);

            var renderableVideo = new RenderableVideo(video, viewType, videoWidth, videoHeight);
            if (video.Status == FileStatus.Converted)
            {
                var transcoders = _transcoderRegistrar.GetAvailable();
                // Only the first image transcoder supplies the poster.
                var jpgTranscoder = transcoders.FirstOrDefault(t => t.IsImage == true);
                ICentralizedFile transcodedFile = null;

                if (jpgTranscoder != null)
                {
                    transcodedFile = _fileService.GetTranscodedFile(video, jpgTranscoder.Extension);
                    if (transcodedFile != null)
                        renderableVideo.Image = new RenderableOutput() { MimeType = jpgTranscoder.MimeType, Url = CentralizedFileStorage.GetGenericDownloadUrl(transcodedFile) };
                }

                if (viewType == FileViewerViewType.Stream)
                {
                    // Outputs whose files do not exist yet are skipped, so a partly written set
                    // yields only the formats found.
                    renderableVideo.Videos = new ApiList<RenderableOutput>(
                        transcoders
                        .Where(t => t.IsImage == false)
                        .Select(v => Tuple.Create(v, _fileService.GetTranscodedFile(video, v.Extension)))
                        .Where(v => v.Item2 != null)
                        .Select(v => new RenderableOutput() { MimeType = v.Item1.MimeType, Url = CentralizedFileStorage.GetGenericDownloadUrl(v.Item2) })
                    );
                }
            }

            return renderableVideo;
        }

        /// <summary>
        /// Scales the video and maintains aspect ratio to the defined constraints
        /// </summary>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="maxWidth"></param>
        /// <param name="maxHeight"></param>
        /// <param name="scaleUp"></param>
        private void Scale(ref int width, ref int height, int maxWidth, int maxHeight, bool scaleUp = true)
        {
            // With neither bound positive, the size is left unchanged.
            if (maxWidth <= 0 && maxHeight <= 0)
                return;

            double? scaleRatio = null;
            if (maxWidth > 0)
                scaleRatio = (double)maxWidth / width;

            if (maxHeight > 0)
            {
                if (scaleRatio != null)
                    scaleRatio = Math.Min(scaleRatio.Value, (double)maxHeight / height);
                else
                    scaleRatio = (double)maxHeight / height;
            }

            // With scaleUp defaulting to true the size is always rescaled, including enlargement;
            // e.g. 400x300 in max 800x800 becomes 800x600.
            if ((scaleRatio != null && scaleRatio.Value <= 1) || scaleUp)
            {
                width = (int)(width * scaleRatio);
                height = (int)(height * scaleRatio);
            }
        }
    }
}
