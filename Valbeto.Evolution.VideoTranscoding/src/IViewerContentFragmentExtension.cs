/*
 * Exposes a read-only CurrentVideo property holding a RenderableVideo.
 */
namespace Valbeto.Evolution.VideoTranscoding
{
	public interface IViewerContentFragmentExtension
	{
		RenderableVideo CurrentVideo { get; }
	}
}
