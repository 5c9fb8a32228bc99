using Valbeto.Evolution.Extensibility.UI.Version1;

namespace Valbeto.Evolution.VideoTranscoding
{
	/// <summary>
	/// The contextual extension registered on the admin panel fragment.
	/// </summary>
	public interface IAdminPanelContextualScriptedContentFragmentExtension : IContextualScriptedContentFragmentExtension
	{
	}
}
