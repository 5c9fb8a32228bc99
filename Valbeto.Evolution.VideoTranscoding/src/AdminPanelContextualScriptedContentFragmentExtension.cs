/*
 * Exposes the admin panel fragment API to scripted content under the name "context". Each
 * GetExtension call builds a new AdminPanelContentFragmentExtension from the shared services and
 * the request's "jsonapi" value.
 */
using System.Collections.Specialized;
using Valbeto.Evolution.Extensibility.Api.Version1;
using Valbeto.Evolution.Extensibility.UI.Version1;

namespace Valbeto.Evolution.VideoTranscoding
{
	public class AdminPanelContextualScriptedContentFragmentExtension : IAdminPanelContextualScriptedContentFragmentExtension, IContextualScriptedContentFragmentExtension
	{
		private IDataService _dataService;
		private ITranscodingService _transcodingService;
		private INotificationService _notificationService;

		public AdminPanelContextualScriptedContentFragmentExtension(IDataService dataService, ITranscodingService transcodingService, INotificationService notificationService)
		{
			_dataService = dataService;
			_transcodingService = transcodingService;
			_notificationService = notificationService;
		}
		public string ExtensionName
		{
			get { return "context"; }
		}

		public object GetExtension(NameValueCollection context)
		{
			// A context without a "jsonapi" key gives a null JsonApi, because NameValueCollection
			// returns null for absent keys.
			return new AdminPanelContentFragmentExtension(context["jsonapi"], _dataService, _transcodingService, _notificationService);
		}
	}
}
