/*
 * Contract for interrupting a job and recording its current transcoder.
 */
namespace Valbeto.Evolution.VideoTranscoding
{
	public interface ITranscodingJobContext
	{
		void Interrupt();
		bool IsInterrupted { get; }
		void RegisterCurrentTranscoder(ITranscoder transcoder);
	}
}
