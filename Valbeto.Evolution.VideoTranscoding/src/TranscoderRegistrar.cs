using System.Collections.Generic;
using System.Linq;

namespace Valbeto.Evolution.VideoTranscoding
{
    /// <summary>
    /// The transcoder registrar is used to store all the various transcoder implementations
    /// </summary>
    public class TranscoderRegistrar : ITranscoderRegistrar
    {
        /// <summary>
        /// The configuration service reference
        /// </summary>
        private IConfigurationService _configurationService;

        /// <summary>
        /// A list of transcoders
        /// </summary>
        private List<ITranscoder> _transcoders;

        /// <summary>
        /// Constructs a transcoder based upon a specified configuration service
        /// </summary>
        /// <param name="configurationService"></param>
        public TranscoderRegistrar(IConfigurationService configurationService)
        {
            _configurationService = configurationService;
            _transcoders = new List<ITranscoder> { new JpgTranscoder(), new Mp4Transcoder(), new WebMTranscoder() };
        }

        /// <summary>
        /// Returns a list of all the available transcoders present in the current engine
        /// </summary>
        /// <returns></returns>
        public IList<ITranscoder> GetAvailable()
        {
            var config = _configurationService.GetConfiguration();
            // The image transcoder is always available; video formats depend on configuration at
            // each call, so toggles apply without restarting.
            return _transcoders
                .Where(t => (t.IsImage == true || (t.Extension == "mp4" && config.SupportMp4) || (t.Extension == "webm" && config.SupportWebM)))
                .ToList();
        }
    }
}
