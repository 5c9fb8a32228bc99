/*
 * Exposes a single call that returns a Configuration object.
 */
namespace Valbeto.Evolution.VideoTranscoding
{
    public interface IConfigurationService
    {
        Configuration GetConfiguration();
    }
}
