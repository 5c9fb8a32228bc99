using Valbeto.Evolution.Extensibility.UI.Version1;

namespace Valbeto.Evolution.VideoTranscoding
{
	/// <summary>
	/// The contextual extension registered on the file viewer fragment.
	/// </summary>
	public interface IViewerContextualScriptedContentFragmentExtension : IContextualScriptedContentFragmentExtension
	{
	}
}
