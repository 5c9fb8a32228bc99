using System;
using System.Collections.Concurrent;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Hosting;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.Shared.Protocol;
using Valbeto.Evolution.Extensibility.Api.Version1;
using Valbeto.Evolution.Extensibility;
using Valbeto.Evolution.Extensibility.Version1;
using Valbeto.Evolution.Extensibility.Storage.Version1;
using Microsoft.WindowsAzure.Storage.RetryPolicies;

namespace Valbeto.Evolution.Azure.Filestorage
{
	/// <summary>
	/// Provides a means to initialize and lock down a container for a filestore
	/// </summary>
	public static class ContainerInitalizer
	{
		#region public static properties

		/// <summary>
		/// The container specific policy name
		/// </summary>
		public static string AccessPolicyName 
		{
			// The shared access policy name set on PerFile containers and removed from the other
			// levels.
			get { return "valbeto"; }
		}

		#endregion

		#region public static methods

		/// <summary>
		/// Gets a container client based upon the given tenant
		/// </summary>
		/// <param name="connectionString">the connection string being used</param>
		/// <param name="fileStoreData">the filestore being used</param>
        /// <param name="wasCreated">true if the container was created, false if it already existed</param>
        /// <returns>the container</returns>
        public static CloudBlobContainer GetContainer(string connectionString, FileStoreData fileStoreData, out bool wasCreated)
		{
			// grab the client
			CloudBlobClient client = GetClient(connectionString, fileStoreData);

			// create the container
			CloudBlobContainer container = client.GetContainerReference(MakeSafeContainerName(fileStoreData.FileStoreKey));

            BlobContainerPublicAccessType blobType = ContainerInitalizer.GetPublicAccessType(fileStoreData.SecuredLevel);
            // Public access is applied only when the container is created. For an existing
            // container, SecureContainerAsync corrects it later in the background.
            wasCreated = container.CreateIfNotExists(blobType);

            if (!wasCreated)
            {
                container.FetchAttributes();
            }

			// apply the access control lists if needed
			TaskUtility.QueueBackgroundWorkItem((cancellationToken) => SecureContainerAsync(container, fileStoreData.SecuredLevel, cancellationToken));
			return container;
		}

		#endregion

		#region internal static members

		internal static CloudBlobClient GetClient(string connectionString, FileStoreData fsData)
		{
			// One client per connection string. The fsData of the first caller is the one used to
			// build it.
			return _clients.GetOrAdd(connectionString, (cs) => InitializeAndCreateClient(cs, fsData));
		}

		private static CloudBlobClient InitializeAndCreateClient(string connectionString, FileStoreData fsData)
		{
			// take the connection string
			CloudStorageAccount account = CloudStorageAccount.Parse(connectionString);

			// grab a client
			CloudBlobClient client = account.CreateCloudBlobClient();

			//Set to our default expected values
			client.DefaultRequestOptions.MaximumExecutionTime = TimeSpan.FromSeconds(30);
			client.DefaultRequestOptions.ServerTimeout = TimeSpan.FromSeconds(30);

			// Hosted web requests retry quickly, 3 times at 500 ms. Outside hosting, retries back
			// off exponentially from 10 s, up to 6 times.
			client.DefaultRequestOptions.RetryPolicy = HostingEnvironment.IsHosted 
				? (IRetryPolicy)new LinearRetry(TimeSpan.FromMilliseconds(500), 3) 
				: new ExponentialRetry(new TimeSpan(0, 0, 10), 6);
			client.DefaultRequestOptions.LocationMode = LocationMode.PrimaryThenSecondary;

			//Set permissions to allow GET from any URL
			ServiceProperties newProperties = client.GetServiceProperties();
			// Replaces any existing CORS rules on the whole account with a single rule that allows
			// GET, HEAD and OPTIONS from any origin.
			newProperties.Cors = new CorsProperties();
			newProperties.Cors.CorsRules.Add(new CorsRule
			{
				AllowedMethods = CorsHttpMethods.Get | CorsHttpMethods.Head | CorsHttpMethods.Options,
				AllowedOrigins = new[] { "*" },
				AllowedHeaders = new[] { "*" },
				ExposedHeaders = new string[] { },
				MaxAgeInSeconds = 3600
			});
			client.SetServiceProperties(newProperties);
			
			//Configure service point we're using
			var servicePoint = ServicePointManager.FindServicePoint(account.BlobEndpoint);
			servicePoint.UseNagleAlgorithm = false;
			servicePoint.Expect100Continue = false;
			// The connection limit applies to every request made to this blob endpoint from the
			// process.
			servicePoint.ConnectionLimit = 100;
			
			//QueueBackgoundWork delegates so we can ensure EV has time to initiate first before Azure
			TaskUtility.QueueBackgroundWorkItem(
				(CancellationToken ct) => client.CheckAndSetFailoverAsync(ct));

			// return the client
			return client;
		}

		internal static string MakeSafeContainerName(string fileStoreKey)
		{
			// Container names are lower case. Doubling dashes before turning dots into dashes keeps
			// keys apart. For example, "A.b" becomes "a-b" and "a-b" becomes "a--b".
			return WebUtility.UrlEncode(fileStoreKey.ToLowerInvariant().Replace("-", "--").Replace(".", "-"));
		}

		#endregion

		#region nonpublic static methods
		private static readonly ConcurrentDictionary<string, CloudBlobClient> _clients = new ConcurrentDictionary<string, CloudBlobClient>();

		private static BlobContainerPublicAccessType GetPublicAccessType(SecuredLevel securedLevel)
		{
			switch (securedLevel)
			{
				case SecuredLevel.AllPublic: return BlobContainerPublicAccessType.Blob;
				// PerFile and PerUserPerFile are both private at container level. Access to them
				// goes through signatures.
				default: return BlobContainerPublicAccessType.Off;
			}
		}

		private static async Task SecureContainerAsync(CloudBlobContainer container, SecuredLevel securedLevel, CancellationToken cancellationToken)
		{
			BlobContainerPermissions permissions = await container.GetPermissionsAsync().ConfigureAwait(false);

			bool needsPermissionsUpdate;
			switch (securedLevel)
			{
				case SecuredLevel.AllPublic:
					// Public and per-user stores must not carry the shared policy, because a
					// signature tied to it would outlive per-user expiry.
					needsPermissionsUpdate = SecurePublicStore(container, permissions);
					break;
				case SecuredLevel.PerUserPerFile:
					needsPermissionsUpdate = SecurePrivateStore(container, permissions);
					break;
				case SecuredLevel.PerFile:
					needsPermissionsUpdate = SecureGloballySecuredStore(container, permissions);
					break;
				default:
					throw new ArgumentOutOfRangeException("securedLevel");
			}

			if(needsPermissionsUpdate)
			{
				// Only written back when something differs, which avoids a write on every startup.
				await container.SetPermissionsAsync(permissions, null, UpdatePermissionRequestOptions, null, cancellationToken);
			}
		}

		private static bool SecurePublicStore(CloudBlobContainer container, BlobContainerPermissions permissions)
		{
			var publicAccess = GetPublicAccessType(SecuredLevel.AllPublic);
			if (permissions.PublicAccess != publicAccess ||
				permissions.SharedAccessPolicies.ContainsKey(AccessPolicyName)
			)
			{
				permissions.PublicAccess = publicAccess;
				permissions.SharedAccessPolicies.Remove(AccessPolicyName);
				return true;
			}
			return false;
		}

		private static bool SecurePrivateStore(CloudBlobContainer container, BlobContainerPermissions permissions)
		{
			var publicAccess = GetPublicAccessType(SecuredLevel.PerUserPerFile);
			if (permissions.PublicAccess != publicAccess ||
				permissions.SharedAccessPolicies.ContainsKey(AccessPolicyName)
			)
			{
				permissions.PublicAccess = publicAccess;
				permissions.SharedAccessPolicies.Remove(AccessPolicyName);
				return true;
			}
			return false;
		}

		private static bool SecureGloballySecuredStore(CloudBlobContainer container, BlobContainerPermissions permissions)
		{
			var publicAccess = GetPublicAccessType(SecuredLevel.PerFile);
			bool needsUpdate = false;
			if (permissions.PublicAccess != publicAccess)
			{
				needsUpdate = true;
			}

			// get the policy
			SharedAccessBlobPolicy policy;
			if (permissions.SharedAccessPolicies.TryGetValue(AccessPolicyName, out policy))
			{
				// Rewrites the policy if its expiry has drifted or it grants only write.
				needsUpdate |= policy.SharedAccessExpiryTime != SharedAccessPolicyExpiryDate;
				needsUpdate |= policy.Permissions == SharedAccessBlobPermissions.Write;
			}
			else
			{
				needsUpdate = true;
			}

			if (needsUpdate)
			{
				permissions.PublicAccess = publicAccess;
				var blobPolicy = new SharedAccessBlobPolicy
				{
					SharedAccessExpiryTime = SharedAccessPolicyExpiryDate,
					Permissions = SharedAccessBlobPermissions.Read
				};
				permissions.SharedAccessPolicies[AccessPolicyName] = blobPolicy;
				return true;
			}

			return false;
		}

		private static async Task CheckAndSetFailoverAsync(this CloudBlobClient blobClient, CancellationToken cancellationToken)
		{
			try
			{
				//Will fail if geo-replication is not enabled - this could happen from business rule failures, so just bury.
				await blobClient.GetServiceStatsAsync(
								new BlobRequestOptions
								{
									RetryPolicy = new NoRetry(),
									LocationMode = LocationMode.SecondaryOnly,
									ServerTimeout = TimeSpan.FromSeconds(30)
								},
								null, cancellationToken)
								.ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				//failure indicates we haven't got failover enabled so we need to stick to primary.
				blobClient.DefaultRequestOptions.LocationMode = LocationMode.PrimaryOnly;
				// Without an event log the error is rethrown. With one, it is logged and the
				// client falls back to the primary location only.
				if (!WriteCommunityLog($"Unable to verify failover capabilities for Azure Storage: {ex}"))
				{
					//Rethrow any exceptions that come from this - since we don't know exactly what they could be, 
					//the best action is to consider them a failure and acknowledge the issue exists to diagnose further.
					//Only bury known types of exceptions.
					throw;
				}
			}
		}

		private static bool WriteCommunityLog(string message)
		{
			IEventLog log = Apis.Get<IEventLog>();
			if(log == null)
			{
				return false;
			}
			log.Write(message, new EventLogEntryWriteOptions
			{
				Category = "Azure",
				EventType = "Warning"
			});
			return true;
		}

		/// <summary>
		/// The latest value DateTimeOffset accepts, so the policy never expires.
		/// </summary>
		private static readonly DateTimeOffset SharedAccessPolicyExpiryDate = new DateTimeOffset(9999, 12, 31, 23, 59, 59, TimeSpan.Zero);

		private static readonly BlobRequestOptions UpdatePermissionRequestOptions =
			new BlobRequestOptions
			{
				ServerTimeout = TimeSpan.FromSeconds(30),

				// this is a metadata-only access, so we can afford a longer timeout
				MaximumExecutionTime = TimeSpan.FromMinutes(2),
			};

		#endregion
	}
}
