/*
 * Gives the admin panel's scripted UI operations over transcoded-video records: listing them by
 * status, fetching or registering one, queuing one for conversion again, and cancelling one. Each
 * call goes through the data, transcoding and notification services handed to the constructor.
 * Every method except Get catches exceptions and returns them inside AdditionalInfo or ApiList
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using Valbeto.Evolution.Extensibility.Api.Entities.Version1;
using Valbeto.Evolution.Extensibility.UI.Version1;
using ApiVersion1 = Valbeto.Evolution.Extensibility.Api.Entities.Version1;

namespace Valbeto.Evolution.VideoTranscoding
{
	public class AdminPanelContentFragmentExtension : IAdminPanelContentFragmentExtension
	{
		private IDataService _dataService;
		private ITranscodingService _transcodingService;
		private INotificationService _notificationService;

		public AdminPanelContentFragmentExtension(string jsonApi, IDataService dataService, ITranscodingService transcodingService, INotificationService notificationService)
		{
			_dataService = dataService;
			_transcodingService = transcodingService;
			_notificationService = notificationService;
			JsonApi = jsonApi;
		}

		public string JsonApi { get; private set; }

		public AdditionalInfo CancelConvert(string fileStoreKey, string path, string fileName)
		{
			try
			{
				// Cancellation runs first and synchronously, so if it throws, the catch returns
				// the error and the record and its notification stay in place.
				TaskHelper.RunSync(() => _transcodingService.Cancel(new CancelQuery
				{
					FileStoreKey = fileStoreKey,
					Path = path,
					FileName = fileName
				}));

				var deleteQuery = new VideoQuery
				{
					SourceFileStoreKey = fileStoreKey,
					SourcePath = path,
					FileName = fileName
				};

				// The record is read before Delete so that its notification can still be removed;
				// after Delete there would be nothing left to find.
				var video = _dataService.Get(deleteQuery);

				if (video != null)
				{
					_notificationService.RemoveNotification(video);
				}

				_dataService.Delete(deleteQuery);

				return new AdditionalInfo();
			}
			catch (Exception ex)
			{
				return new AdditionalInfo(ex);
			}
		}

		public AdditionalInfo ReConvert(string fileStoreKey, string path, string fileName)
		{
			try
			{
				// Only the key, a status of NotConverted and a progress of 0 are set, which queues
				// the file for conversion again without deleting its row.
				_dataService.Update(new Video() { FileStoreKey = fileStoreKey, Path = path, FileName = fileName, Status = FileStatus.NotConverted, TranscodingProgress = 0 });
				return new AdditionalInfo();
			}
			catch (Exception ex)
			{
				return new AdditionalInfo(ex);
			}
		}

		public ApiList<Video> List(string status, int pageSize, int pageIndex)
		{
			try
			{
				FileStatus? transcodingStatus = null;
				FileStatus filter;

				// An unparseable status, such as an empty string, leaves the filter null so every
				// status is listed. Enum.TryParse also accepts numeric strings and is
				// case-sensitive. Results are requested in descending order.
				if (Enum.TryParse(status, out filter))
				{
					transcodingStatus = filter;
				}

				return new ApiList<Video>(_dataService.List(transcodingStatus, pageIndex, pageSize, SortOrder.Descending));
			}
			catch (Exception ex)
			{
				return new ApiList<Video>(new ApiVersion1.Error(ex));
			}
		}

		public Video Get(string fileStoreKey, string path, string fileName)
		{
			// Unlike the other methods, any exception here reaches the caller.
			return _dataService.FindOrCreate(new Video() { FileStoreKey = fileStoreKey, Path = path, FileName = fileName });
		}
	}
}
