using Valbeto.Evolution.Extensibility.UI.Version1;

namespace Valbeto.Evolution.VideoTranscoding
{
    /// <summary>
    /// This class represents the content fragment when calling the FileViewer on a video
    /// </summary>
    public class ViewerContentFragmentExtension : IViewerContentFragmentExtension
    {
        /// <summary>
        /// Data service reference
        /// </summary>
        private IDataService _dataService;

        /// <summary>
        /// Rendering service reference
        /// </summary>
        private IRenderingService _renderingService;

        /// <summary>
        /// The file store key of the source file (video)
        /// </summary>
        private string _fileStoreKey;

        /// <summary>
        /// The path to the source file (video)
        /// </summary>
        private string _path;

        /// <summary>
        /// The file name of the source file
        /// </summary>
        private string _fileName;

        /// <summary>
        /// The type of view that should be rendered
        /// </summary>
        private FileViewerViewType _viewType;

        /// <summary>
        /// Constructor that takes in all required values for constructing a content fragment
        /// </summary>
        /// <param name="dataService"></param>
        /// <param name="renderingService"></param>
        /// <param name="fileStoreKey"></param>
        /// <param name="path"></param>
        /// <param name="fileName"></param>
        /// <param name="viewType"></param>
        /// <param name="maxWidth"></param>
        /// <param name="maxHeight"></param>
        /// <param name="canDownload"></param>
        public ViewerContentFragmentExtension(
            IDataService dataService,
            IRenderingService renderingService,
            string fileStoreKey,
            string path,
            string fileName,
            FileViewerViewType viewType,
            int maxWidth,
            int maxHeight,
            bool canDownload
        )
        {
            _dataService = dataService;
            _renderingService = renderingService;
            _fileStoreKey = fileStoreKey;
            _path = path;
            _fileName = fileName;
            _viewType = viewType;

            ViewType = _viewType.ToString();
            MaxWidth = maxWidth;
            MaxHeight = maxHeight;
            CanDownload = canDownload;
        }

        /// <summary>
        /// Constructs a <see cref="RenderableVideo"/> object, which guides the content fragment code what to render and how to render it
        /// </summary>
        public RenderableVideo CurrentVideo
        {
            // Each read goes through FindOrCreate, so rendering a fragment can create the video
            // record.
            get
            {
                // Only the three key fields are set, matching the cache key FindOrCreate uses.
                var video = _dataService.FindOrCreate(new Video { FileStoreKey = _fileStoreKey, Path = _path, FileName = _fileName });
                return _renderingService.GetRenderableVideo(video, _viewType, MaxWidth, MaxHeight);
            }
        }

        /// <summary>
        /// Maximum width of the video
        /// </summary>
        public int MaxWidth { get; }

        /// <summary>
        /// Maximum height of the video
        /// </summary>
        public int MaxHeight { get; }

        /// <summary>
        /// The type of view to use (streaming or inline)
        /// </summary>
        public string ViewType { get; }

        /// <summary>
        /// Whether the video can be downloaded
        /// </summary>
        public bool CanDownload { get; }
    }
}
