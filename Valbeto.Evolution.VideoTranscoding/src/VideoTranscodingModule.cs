/*
 * Maps each service interface to the concrete class the locator supplies, wiring the transcoding,
 * data, file, rendering, logging, notification and viewer services together.
 */
using Valbeto.Evolution.Extensibility.Version1;

namespace Valbeto.Evolution.VideoTranscoding
{
    public class VideoTranscodingModule : IServiceModule
    {
        public void Load(IServiceLocator services)
        {
            services.Bind<ITranscodingService, TranscodingService>();
            services.Bind<IConfigurationService, ConfigurationService>();
            services.Bind<IDataProvider, DataProvider>();
            // DataService's constructor needs an IDataProvider, which the binding above supplies.
            services.Bind<IDataService, DataService>();
            services.Bind<IFileService, FileService>();
            services.Bind<INotificationService, NotificationService>();
            services.Bind<ILoggingService, LoggingService>();
            services.Bind<IRenderingService, RenderingService>();
            // TranscoderRegistrar needs IConfigurationService, and RenderingService needs the
            // file, data, configuration and registrar bindings listed here.
            services.Bind<ITranscoderRegistrar, TranscoderRegistrar>();
            services.Bind<IViewerContextualScriptedContentFragmentExtension, ViewerContextualScriptedContentFragmentExtension>();
            services.Bind<IAdminPanelContextualScriptedContentFragmentExtension, AdminPanelContextualScriptedContentFragmentExtension>();
        }
    }
}
