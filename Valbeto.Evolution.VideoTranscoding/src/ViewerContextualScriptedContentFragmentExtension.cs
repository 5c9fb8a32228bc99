using System;
using System.Collections.Specialized;
using Valbeto.Evolution.Extensibility.UI.Version1;

namespace Valbeto.Evolution.VideoTranscoding
{
    /// <summary>
    /// The content fragment extension for rendering the right information in the File viewer
    /// </summary>
    public class ViewerContextualScriptedContentFragmentExtension : IViewerContextualScriptedContentFragmentExtension, IContextualScriptedContentFragmentExtension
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
        /// Constructor
        /// </summary>
        /// <param name="dataService"></param>
        /// <param name="renderingService"></param>
        public ViewerContextualScriptedContentFragmentExtension(IDataService dataService, IRenderingService renderingService)
        {
            _dataService = dataService;
            _renderingService = renderingService;
        }

        /// <summary>
        /// The extension name
        /// </summary>
        public string ExtensionName => "context";

        /// <summary>
        /// Returns a dynamic object representing the content fragment that will be rendered
        /// </summary>
        /// <param name="context">Collection of parameters passed from the FileViewer</param>
        /// <returns></returns>
        public object GetExtension(NameValueCollection context)
        {
            var viewType = FileViewerViewType.Inline;
            // On a missing or unknown value TryParse sets viewType to the enum default, not
            // necessarily Inline.
            Enum.TryParse<FileViewerViewType>(context?["ViewType"]?.ToString(), out viewType);

            int width = 0;
            // A missing or invalid size becomes 0, which means no constraint for that side when
            // scaling.
            int.TryParse(context?["Width"]?.ToString(), out width);

            int height = 0;
            int.TryParse(context?["Height"]?.ToString(), out height);

            return new ViewerContentFragmentExtension(
                _dataService,
                _renderingService,
                context?["FileStoreKey"]?.ToString(),
                context?["Path"]?.ToString(),
                context?["FileName"]?.ToString(),
                viewType,
                width,
                height,
                context?["CanDownload"]?.ToString() == bool.TrueString
            );
        }
    }
}
