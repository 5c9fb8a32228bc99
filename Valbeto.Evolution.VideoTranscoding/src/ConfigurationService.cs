/*
 * Returns the first registered VideoTranscoderPlugin's configuration, or null when there is none
 * or it is disabled.
 */
using System.Linq;
using Valbeto.Evolution.Extensibility.Version1;

namespace Valbeto.Evolution.VideoTranscoding
{
	public class ConfigurationService : IConfigurationService
	{
		public Configuration GetConfiguration()
		{
			var plugin = PluginManager.Get<VideoTranscoderPlugin>().FirstOrDefault();

			if(plugin == null || !PluginManager.IsEnabled(plugin))
				return null;

			return plugin.Configuration;
		}
	}
}
