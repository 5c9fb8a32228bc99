/*
 * Overall progress across passes, and the extension being produced.
 */
namespace Valbeto.Evolution.VideoTranscoding
{
    public class TranscodingProcessContext
    {
        public double PercentComplete { get; set; }
        public string CurrentTask { get; set; }
    }
}
