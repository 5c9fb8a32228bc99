using Valbeto.Evolution.Extensibility.Api.Entities.Version1;

namespace Valbeto.Evolution.VideoTranscoding
{
	/// <summary>
	/// Exposes the video list and the cancel and re-convert actions to the admin panel fragment.
	/// </summary>
	public interface IAdminPanelContentFragmentExtension
	{
		string JsonApi { get; }
		AdditionalInfo CancelConvert(string fileStoreKey, string path, string fileName);
		AdditionalInfo ReConvert(string fileStoreKey, string path, string fileName);
		ApiList<Video> List(string status, int pageSize, int pageIndex);
		Video Get(string fileStoreKey, string path, string fileName);
	}
}
