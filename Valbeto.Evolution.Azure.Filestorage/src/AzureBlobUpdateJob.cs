/*
 * Runs a job that walks every blob in one filestore's Azure container, rewrites each blob's
 * Cache-Control header and records the requested version in the container metadata.
 * ExecuteInternal builds the filestore settings from the job data, gets the client and container,
 * then takes a distributed lock plus a .lock blob before calling UpdateBlobDataInContainer.
 * Failures on single blobs are collected and thrown together after listing ends, so one bad blob
 * does not stop the rest. Once the lock is held, Terminate clears it and saves the metadata, and
 * files that fell back to private caching are reported in one notification.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Valbeto.Common;
using Valbeto.Evolution.Azure.Filestorage;
using Valbeto.Evolution.Components;
using Valbeto.Evolution.Extensibility.Jobs.Version1;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.RetryPolicies;
using Valbeto.Evolution.Extensibility;
using Valbeto.Evolution.Extensibility.Api.Version1;
using Valbeto.Evolution.Extensibility.Version1;

namespace Valbeto.Evolution.Azure.Filestorage
{
	public class AzureBlobUpdateJob : IEvolutionJob
	{
		/// <summary>
		/// Display paths of blobs whose Cache-Control had to fall back to the private form, read by
		/// SendNotificationForFilesWithForcedPrivateCache when the run ends.
		/// </summary>
		private IList<string> _filesWithForcedPrivateCache = new List<string>();

		private readonly IDistributedLockService _distributedLockService = Services.Get<IDistributedLockService>();
		public void Execute(JobData jobData)
		{
			ExecuteInternal(jobData.Data, jobData.CancellationToken);
		}

		internal void ExecuteInternal(Dictionary<string, string> jobData, CancellationToken cancellationToken)
		{
			// The version being requested
			string version = jobData["containerVersion"];

			FileStoreData fileStoreData = new FileStoreData(jobData);

			// The connection we are using
			ConnectionStringSettings connectionString = ConfigurationManager.ConnectionStrings["AzureFilestorageContainer"];

			// fail if we couldn't find anything
			if (connectionString == null)
			{
				throw new ConfigurationErrorsException("(Job)No connection string has been defined for the 'AzureFilestorageContainer'");
			}

			// GetClient returns a client cached per connection string, so these
			// DefaultRequestOptions changes carry over to every other user of that shared client,
			// not only this job.
			var client = ContainerInitalizer.GetClient(connectionString.ConnectionString, fileStoreData);
			var jobOptions = client.DefaultRequestOptions;
			jobOptions.MaximumExecutionTime = TimeSpan.FromSeconds(60);
			jobOptions.ServerTimeout = TimeSpan.FromSeconds(60);
			jobOptions.RetryPolicy = new LinearRetry(TimeSpan.FromSeconds(5), 3);

			CloudBlobContainer container = client.GetContainerReference(ContainerInitalizer.MakeSafeContainerName(fileStoreData.FileStoreKey));
			// Loads the stored metadata so the later version and scheduled-key edits change that
			// dictionary rather than replace it when it is saved.
			container.FetchAttributes();

			// False means a .lock blob already exists; returning here also skips Terminate, so
			// that lock blob stays in place.
			if (!SetRunning(container, fileStoreData.FileStoreKey))
			{
				return;
			}

			try
			{
				UpdateBlobDataInContainer(container, fileStoreData, version, cancellationToken);
				// SetVersion only edits the in-memory metadata; the write to Azure happens in the
				// background save queued by Terminate.
				SetVersion(container, version);
			}
			catch (OperationCanceledException)
			{
				// Cancellation ends the job without an error; the finally block still clears the
				// lock and saves metadata, with the version unchanged because SetVersion was not
				// reached.
				return;
			}
			catch (Exception)
			{
				throw;
			}
			finally
			{
				Terminate(container);
				// Runs after failures too, so files forced private before an error are still
				// reported.
				SendNotificationForFilesWithForcedPrivateCache(fileStoreData.FileStoreKey, version);
			}
		}

		/// <summary>
		/// Pages through the container 5000 blobs at a time with flat listing and upgrades each
		/// blob in turn. A failure on one blob is queued and the loop continues, while cancellation
		/// is checked after each page and before each blob and is not caught here.
		/// </summary>
		internal void UpdateBlobDataInContainer(CloudBlobContainer container, FileStoreData fileStoreData, string version, CancellationToken cancellationToken)
		{
			BlobContinuationToken continuationToken = null;
			ConcurrentQueue<Exception> exceptionsQueue = new ConcurrentQueue<Exception>();

			var blobRequestOptions = new BlobRequestOptions
			{
				ServerTimeout = TimeSpan.FromSeconds(30),
				MaximumExecutionTime = TimeSpan.FromSeconds(60),
				RetryPolicy = new ExponentialRetry(TimeSpan.FromSeconds(1), 5)
			};

			do
			{
				BlobResultSegment res = container.ListBlobsSegmented(null, true, BlobListingDetails.Metadata, 5000, continuationToken, blobRequestOptions, operationContext: null);
				//container.ListBlobs(...) could be used here, in which case it would auto-segement, but as of SDK v9.3.0 it doesn't apply throttling, so we manage segmenting ourselves
				cancellationToken.ThrowIfCancellationRequested();

				foreach (IListBlobItem blobInfo in res.Results)
				{
					cancellationToken.ThrowIfCancellationRequested();
					try
					{
						Upgrade(container, blobInfo, fileStoreData);
					}
					catch (StorageException stex)
					{
						// Storage errors are wrapped with container, blob and request details,
						// keeping the original as the inner exception.
						exceptionsQueue.Enqueue(GenerateStorageExceptionDetails(stex, container, blobInfo, fileStoreData.FileStoreKey));
					}
					catch (Exception ex)
					{
						exceptionsQueue.Enqueue(ex);
					}
				}

				// A null continuation token means the last page was returned, which ends the loop.
				continuationToken = res.ContinuationToken;

			} while (continuationToken != null);

			// Queued failures are thrown together, which skips the version update below, so the
			// container keeps its old version.
			if (exceptionsQueue.Any())
			{
				throw new AggregateException("There was an error upgrading Azure container '" + fileStoreData.FileStoreKey + "' to version '" + version + "'.  Upgrade will re-attempt next time the filestore is initialized.", exceptionsQueue);
			}

			SetVersion(container, version);
		}

		/// <summary>
		/// Returns true only when this call created the .lock blob. The check and creation run in
		/// the callback given to the lock service, keyed by filestore; an existing lock blob logs a
		/// warning and leaves the result false.
		/// </summary>
		private bool SetRunning(CloudBlobContainer container, string fileStoreKey)
		{
			bool lockAcquired = false;
			_distributedLockService.Lock("AzureBlobUpdateJob:" + fileStoreKey, () =>
			{
				//Create Lock Blob
				var blobReference = container.GetBlockBlobReference(_lockFileName);

				// if already there, then we are not allowed to go
				if (blobReference.Exists())
				{
					Evolution.Components.EventLogs.Warn("Azure Blob Update Job did not begin execution because it detected that another upgrade was in process.  If this incorrect delete the .lock file in the destination file storage '" + fileStoreKey + "' folder", "AzureBlobUpdate", 6399);
					return;
				}

				// otherwise, create our lock file.
				using (MemoryStream ms = new MemoryStream())
				{
					// An empty stream creates a zero-length blob whose presence alone is the
					// marker.
					blobReference.UploadFromStream(ms);
				}
				lockAcquired = true;
			});

			return lockAcquired;
		}

		/// <summary>
		/// Deletes the lock blob and drops the scheduled marker, then queues a background save of
		/// the whole metadata dictionary, so the save can finish after this method returns.
		/// </summary>
		private void Terminate(CloudBlobContainer container)
		{
			// remove the lock file
			container.GetBlockBlobReference(_lockFileName).DeleteIfExists();

			// remove the scheduled marker from the metadata
			container.Metadata.Remove(AzureBlobFilestorageProvider.ScheduledKey);

			// save the metadata in the background
			TaskUtility.QueueBackgroundWorkItem(async (cancellationToken) =>
			{
				await container.SetMetadataAsync(cancellationToken).ConfigureAwait(false);
			});
		}

		/// <summary>
		/// Does nothing when no file was forced private; otherwise builds one HTML message with
		/// every value HTML-encoded.
		/// </summary>
		private void SendNotificationForFilesWithForcedPrivateCache(string fileStorageKey, string version)
		{
			if (!_filesWithForcedPrivateCache.Any())
			{
				return;
			}

			StringBuilder sb = new StringBuilder();
			sb.Append("<p>While updating the '" + WebUtility.HtmlEncode(fileStorageKey) + "' filestorage to version '" + WebUtility.HtmlEncode(version) + "', some files had issues detecting whether they should be publicly visible or private.  For safety, these files have been set to private.  This can be changed within the Azure Blob Storage by changing the CacheControl of the file. </p>");
			sb.Append("<p>Affected files:<ul>");
			foreach (string file in _filesWithForcedPrivateCache)
				sb.Append("<li>" + WebUtility.HtmlEncode(file) + "</li>");
			sb.Append("</ul></p>");


			Apis.Get<ISystemNotifications>().Create("Azure Update Blob Data", sb.ToString(), new SystemNotificationCreateOptions
			{
				GroupingKey = "AzureUpdateBlobData:" + fileStorageKey,
				IsResolvable = true
			});
		}

		private void SetVersion(CloudBlobContainer container, string version)
		{

			if (!container.Metadata.ContainsKey(AzureBlobFilestorageProvider.VersionKey))
			{
				container.Metadata.Add(AzureBlobFilestorageProvider.VersionKey, version);
			}
			else
			{
				container.Metadata[AzureBlobFilestorageProvider.VersionKey] = version;
			}
		}

		/// <summary>
		/// Fetches the blob by name to load its current properties and computes the public
		/// Cache-Control header. On any exception it uses the private header and records the file;
		/// if that also fails, the exception reaches the caller's queue.
		/// </summary>
		private void Upgrade(CloudBlobContainer container, IListBlobItem blobInfo, FileStoreData fileStoreData)
		{
			var blobWithMetadata = container.GetBlobReference(new CloudBlockBlob(blobInfo.Uri).Name);
			blobWithMetadata.FetchAttributes();

			var asblobref = new AzureBlobFileReference(blobWithMetadata, fileStoreData);
			try
			{
				blobWithMetadata.Properties.CacheControl = AzureBlobFilestorageProvider.GetCacheControlHeader(fileStoreData, asblobref.Path, asblobref.FileName, false);
			}
			catch (Exception)
			{
				//Unknown exception setting cache control. Default to private cache control
				try
				{
					blobWithMetadata.Properties.CacheControl = AzureBlobFilestorageProvider.GetCacheControlHeader(fileStoreData, asblobref.Path, asblobref.FileName, true);
					var path = asblobref.Path;
					var fs = asblobref.FileStoreKey;
					// The filestore key prefix is removed before conversion, so the recorded name
					// holds the key once, as key/path/file.
					if (path.StartsWith(fs))
					{
						path = path.Substring(fs.Length);
					}
					path = AzureBlobFilestorageProvider.ConvertCfsPathToAzurePath(path);
					this._filesWithForcedPrivateCache.Add(fs + "/" + path + "/" + asblobref.FileName);
				}
				catch (Exception)
				{
					//Nothing left to do
					throw;
				}
			}
			// update the properties
			blobWithMetadata.SetProperties();
		}

		/// <summary>
		/// Returns a new exception whose message adds the container, blob URI and filestore key,
		/// plus HTTP status, timing and extended error codes when present.
		/// </summary>
		private Exception GenerateStorageExceptionDetails(StorageException stex, CloudBlobContainer container, IListBlobItem blobInfo, string fileStoreKey)
		{
			//adding additional details to the response
			StringBuilder sb = new StringBuilder();
			sb.AppendLine(stex.Message);
			sb.AppendLine("Additional Details:");
			sb.AppendLine("[");
			sb.AppendLine("\tContainer: " + container?.Name);
			sb.AppendLine($"\tBlob: {blobInfo?.Uri}");
			sb.AppendLine("\tFileStore: " + fileStoreKey);
			if (stex.RequestInformation != null)
			{
				sb.AppendLine($"\tRequest: {stex.RequestInformation.HttpStatusCode} {stex.RequestInformation.HttpStatusMessage}");
				sb.AppendLine($"\tTime: {stex.RequestInformation.StartTime} to {stex.RequestInformation.EndTime}");
				StorageExtendedErrorInformation errorInfo = stex.RequestInformation.ExtendedErrorInformation;
				if (errorInfo != null)
				{
					sb.AppendLine("\tExtendedErrorInformation: " + errorInfo.ErrorCode + " " + errorInfo.ErrorMessage + ":\r\n\t[" + string.Join("\r\n", errorInfo.AdditionalDetails.Select(d => "\t\t" + d.Key + ": " + d.Value)) + "]");
				}
				else
				{
					sb.AppendLine("\tExtendedErrorInformation: n/a");
				}
			}
			sb.AppendLine("]");
			return new Exception(sb.ToString(), stex);
		}
		/// <summary>
		/// Name of the zero-length marker blob that SetRunning creates and Terminate deletes.
		/// </summary>
		private static readonly string _lockFileName = ".lock";
	}
}
