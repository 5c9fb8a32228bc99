/*
 * Keeps an interrupt flag and the last registered transcoder, which Interrupt force-exits.
 */
namespace Valbeto.Evolution.VideoTranscoding
{
	public class TranscodingJobContext : ITranscodingJobContext
	{
		private ITranscoder _currentTranscoder;

		public void Interrupt()
		{
			// Set even with no transcoder registered, and never cleared afterward.
			IsInterrupted = true;
			if (_currentTranscoder != null)
			{
				_currentTranscoder.ForceExit();
			}
		}

		public bool IsInterrupted { get; private set; }

		public void RegisterCurrentTranscoder(ITranscoder transcoder)
		{
			// Replaces any earlier transcoder; a null one leaves Interrupt setting only the flag.
			_currentTranscoder = transcoder;
		}
	}
}
