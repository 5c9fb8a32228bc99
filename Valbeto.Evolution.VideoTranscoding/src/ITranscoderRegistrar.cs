/*
 * Returns the list of ITranscoder instances that are available.
 */
using System.Collections.Generic;

namespace Valbeto.Evolution.VideoTranscoding
{
    public interface ITranscoderRegistrar
    {
        IList<ITranscoder> GetAvailable();
    }
}
