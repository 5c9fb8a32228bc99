/*
 * Runs the Azure blob file storage against a local azurite-blob emulator, which AzuriteFixture
 * starts once for the test class on the endpoint of the configured connection string and stops
 * afterwards. Each test starts a platform host, then calls ContainerInitalizer.GetContainer or
 * runs AzureBlobUpdateJob as the scheduler would. It then checks the outcome through a separate
 * storage client: container permissions and CORS, blob Cache-Control headers, container metadata,
 * log entries and system notifications. Results that appear only after the call returns are polled
 * with WaitFor for up to 30 seconds. AzureFilestorageTestStore supplies the per-file access rule
 * for the PerFile run, and AzureFilestorageDataTests check FileStoreData and Cache without the
 * emulator.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.Shared.Protocol;
using Valbeto.Evolution.Azure.Filestorage;
using Valbeto.Evolution.Components.SystemNotifications;
using Valbeto.Evolution.Extensibility.Api.Version1;
using Valbeto.Evolution.Extensibility.Caching.Version1;
using Valbeto.Evolution.Extensibility.Jobs.Version1;
using Valbeto.Evolution.Extensibility.Storage.Version1;
using Valbeto.Evolution.Extensibility.Version1;
using Valbeto.Evolution.Platform;
using Xunit;

namespace Valbeto.Tests
{
    /// <summary>
    /// Starts azurite-blob (node_modules/.bin, from npm ci) in a temp folder on the port of the
    /// "AzureFilestorageContainer" connection string's BlobEndpoint, and kills it after.
    /// </summary>
    public class AzuriteFixture : IDisposable
    {
        /// <summary>
        /// Read once from the application's configuration; every test and every Container call use
        /// this same account.
        /// </summary>
        public string ConnectionString { get; }
        /// <summary>
        /// A new folder for each fixture holds the emulator's data, each platform's data folder and
        /// the empty config of the connection-string test; Dispose deletes all of it.
        /// </summary>
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "valbeto-azurite-" + Guid.NewGuid().ToString("N"));
        private readonly Process _server;

        public AzuriteFixture()
        {
            // The platform keeps the application's configuration once System.Web is in use (see
            // PlatformHost), which ContainerInitalizer is before any platform starts here.
            RuntimeHelpers.RunClassConstructor(typeof(PlatformHost).TypeHandle);
            // The host and port of its BlobEndpoint decide where the emulator listens, so the code
            // under test reaches it through this same connection string.
            ConnectionString = ConfigurationManager.ConnectionStrings["AzureFilestorageContainer"].ConnectionString;
            var endpoint = CloudStorageAccount.Parse(ConnectionString).BlobEndpoint;
            var root = AppDomain.CurrentDomain.BaseDirectory;
            // Climbs from the test binaries' folder one parent per step until
            // node_modules/.bin/azurite-blob is found; TrimEnd drops the trailing separator so
            // that GetDirectoryName moves up a level instead of only removing that separator.
            while (!File.Exists(Path.Combine(root, "node_modules", ".bin", "azurite-blob")))
            {
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            }
            Directory.CreateDirectory(Folder);
            // The --loose and --skipApiVersionCheck options make the emulator accept requests it
            // would otherwise reject for unsupported headers or API versions, and --location keeps
            // its data in Folder.
            _server = Process.Start(new ProcessStartInfo(Path.Combine(root, "node_modules", ".bin", "azurite-blob"),
                $"--blobHost {endpoint.Host} --blobPort {endpoint.Port} --location \"{Folder}\" --silent --loose --skipApiVersionCheck --disableTelemetry")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // The emulator counts as ready once a TCP connection to the endpoint succeeds; a
            // SocketException means keep waiting, and an exited process fails the fixture at once
            // instead of after the timeout.
            WaitFor(() =>
            {
                // Exits at once when the port is taken.
                Assert.False(_server.HasExited, "azurite-blob exited");
                try
                {
                    using (new TcpClient(endpoint.Host, endpoint.Port)) return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            });
        }

        public CloudBlobContainer Container(string name)
        {
            // Builds a new account and client on each call, apart from the container objects that
            // the code under test returns and configures.
            return CloudStorageAccount.Parse(ConnectionString).CreateCloudBlobClient().GetContainerReference(name);
        }

        public static void WaitFor(Func<bool> condition)
        {
            // Polls every 100 ms for up to 30 seconds; both the timeout and any assertion thrown
            // by the condition fail the calling test.
            var until = DateTime.UtcNow.AddSeconds(30);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < until, "timed out");
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            // Kills the emulator only if it is still running, and waits for it to exit before
            // deleting the folder it writes into.
            if (!_server.HasExited)
            {
                _server.Kill();
            }
            _server.WaitForExit();
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>
    /// A secured store for the PerFile job run: visitors may read the files in folder "a.b" (the
    /// platform's form of a/b) only, and the check fails for "broken.txt".
    /// </summary>
    public class AzureFilestorageTestStore : IPlugin, ISecuredCentralizedFileStore
    {
        public string Name => "Azure file storage test store";
        public string Description => Name;
        /// <summary>
        /// This is the same key as the store of the PerFile update-job test.
        /// </summary>
        public string FileStoreKey => "azuretests.perfile";
        public void Initialize() { }

        /// <summary>
        /// Of that test's blobs, only the one under a/b gets true, a/private.txt is denied, and
        /// x/y/broken.txt throws whatever its folder.
        /// </summary>
        public bool UserHasAccess(int userId, string path, string fileName)
        {
            if (fileName == "broken.txt") throw new InvalidOperationException("access check failed");
            return path == "a.b";
        }
    }

    /// <summary>
    /// xUnit runs the tests of one collection one after another, so these platform hosts never
    /// overlap with other tests in the "Platform" collection.
    /// </summary>
    [Collection("Platform")]
    public class AzureFilestorageTests : IClassFixture<AzuriteFixture>
    {
        private readonly AzuriteFixture _azurite;

        public AzureFilestorageTests(AzuriteFixture azurite)
        {
            _azurite = azurite;
        }

        private PlatformHost StartPlatform()
        {
            // The platform's DataFolder lies inside the fixture folder, so Dispose removes it; the
            // assembly passed is the one that holds AzureFilestorageTestStore.
            return PlatformHost.Start(new NameValueCollection { { "DataFolder", Path.Combine(_azurite.Folder, "platform") } }, typeof(AzureFilestorageTestStore).Assembly);
        }

        [Fact]
        public void GetContainer_creates_container_sets_cors_and_falls_back_to_primary()
        {
            // Nothing listens at this secondary endpoint, so the failover check fails.
            var account = CloudStorageAccount.Parse(_azurite.ConnectionString);
            // This keeps the emulator's primary endpoint and account key but moves the secondary
            // to port 1.
            var connectionString = $"BlobEndpoint={account.BlobEndpoint};BlobSecondaryEndpoint=http://127.0.0.1:1/devstoreaccount1-secondary;AccountName=devstoreaccount1;AccountKey={account.Credentials.ExportBase64EncodedKey()}";
            using (var host = StartPlatform())
            {
                // The store key AzureTests.First becomes the container name azuretests-first:
                // lowercased, with dots turned into hyphens. The values 3 and 12 are the maximum
                // days and minimum hours of secured access.
                var container = ContainerInitalizer.GetContainer(connectionString, new FileStoreData("AzureTests.First", SecuredLevel.PerFile, 3, 12), out var wasCreated);

                Assert.True(wasCreated);
                Assert.Equal("azuretests-first", container.Name);
                // Both the switch to PrimaryOnly and the failover warning are polled, since they
                // appear after GetContainer returns.
                AzuriteFixture.WaitFor(() => container.ServiceClient.DefaultRequestOptions.LocationMode == Microsoft.WindowsAzure.Storage.RetryPolicies.LocationMode.PrimaryOnly);
                AzuriteFixture.WaitFor(() => host.Log.Entries.Any(e => e.Contains("Unable to verify failover capabilities for Azure Storage")));
                // The blob service must end with exactly one CORS rule, allowing GET, HEAD and
                // OPTIONS from any origin.
                var cors = Assert.Single(container.ServiceClient.GetServiceProperties().Cors.CorsRules);
                Assert.Equal(CorsHttpMethods.Get | CorsHttpMethods.Head | CorsHttpMethods.Options, cors.AllowedMethods);
                Assert.Equal(new[] { "*" }, cors.AllowedOrigins);
            }
        }

        [Theory]
        [InlineData(SecuredLevel.AllPublic, false, BlobContainerPublicAccessType.Blob, false)]
        [InlineData(SecuredLevel.PerFile, false, BlobContainerPublicAccessType.Off, true)]
        [InlineData(SecuredLevel.PerUserPerFile, false, BlobContainerPublicAccessType.Off, false)]
        [InlineData(SecuredLevel.AllPublic, true, BlobContainerPublicAccessType.Blob, false)]
        [InlineData(SecuredLevel.PerFile, true, BlobContainerPublicAccessType.Off, true)]
        [InlineData(SecuredLevel.PerUserPerFile, true, BlobContainerPublicAccessType.Off, false)]
        public void GetContainer_secures_new_or_existing_container_for_its_level(SecuredLevel level, bool exists, BlobContainerPublicAccessType access, bool readPolicy)
        {
            // For PerFile with exists false, the key is azuretests.perfile.new and the container
            // is azuretests-perfile-new, so each case works on its own container.
            var key = $"azuretests.{level}.{(exists ? "old" : "new")}".ToLowerInvariant();
            var existing = _azurite.Container(key.Replace('.', '-'));
            if (exists)
            {
                // Wrong for every level: open to listing, with a write-only "valbeto" policy.
                existing.Metadata["owner"] = "tests";
                existing.Create();
                var wrong = new BlobContainerPermissions { PublicAccess = BlobContainerPublicAccessType.Container };
                wrong.SharedAccessPolicies["valbeto"] = new SharedAccessBlobPolicy { Permissions = SharedAccessBlobPermissions.Write, SharedAccessExpiryTime = DateTimeOffset.UtcNow.AddDays(1) };
                existing.SetPermissions(wrong);
            }
            using (StartPlatform())
            {
                var container = ContainerInitalizer.GetContainer(_azurite.ConnectionString, new FileStoreData(key, level, 3, 12), out var wasCreated);

                Assert.Equal(!exists, wasCreated);
                Assert.Equal(exists ? "tests" : null, container.Metadata.TryGetValue("owner", out var owner) ? owner : null);
                // Permissions are read through the fixture's own client and polled. AllPublic
                // expects Blob access, and PerFile expects Off with a Read valbeto policy. With
                // readPolicy false the check also passes when the write-only valbeto policy is
                // still there, since only a Read policy counts.
                AzuriteFixture.WaitFor(() =>
                {
                    var permissions = existing.GetPermissions();
                    return permissions.PublicAccess == access
                        && (permissions.SharedAccessPolicies.TryGetValue("valbeto", out var policy) && policy.Permissions == SharedAccessBlobPermissions.Read) == readPolicy;
                });
            }
        }

        private CloudBlobContainer CreateStoreContainer(string name, params string[] blobs)
        {
            var container = _azurite.Container(name);
            // This is the scheduled marker that a finished update-job run drops, and SavedMetadata
            // waits for its removal. Each blob's text is its own name.
            container.Metadata[AzureBlobFilestorageProvider.ScheduledKey] = "true";
            container.Create();
            foreach (var blob in blobs)
            {
                container.GetBlockBlobReference(blob).UploadText(blob);
            }
            return container;
        }

        private static void RunUpdateJob(string fileStoreKey, SecuredLevel level)
        {
            // As the platform's scheduler runs a scheduled job: the job data, a new job instance.
            var data = new FileStoreData(fileStoreKey, level, 3, 12).ToDictionary();
            data["containerVersion"] = "2";
            new AzureBlobUpdateJob().Execute(new JobData { Data = data, CancellationToken = CancellationToken.None });
        }

        /// <summary>"public" or "private": the first part of the blob's Cache-Control.</summary>
        private static string Caching(CloudBlobContainer container, string blob)
        {
            var reference = container.GetBlockBlobReference(blob);
            reference.FetchAttributes();
            // Gives null when the blob has no Cache-Control at all, as for the untouched blob of
            // the locked run; a header "private, x" gives "private".
            return reference.Properties.CacheControl?.Split(',')[0];
        }

        private static IList<SystemNotification> Notifications(PlatformHost host)
        {
            // One page of up to 100 notifications is enough, since the tests expect none or one.
            return host.SystemNotifications.List(new SystemNotificationListQuery { PageSize = 100 }).ToList();
        }

        /// <summary>Waits for the run's background metadata save, which drops the scheduled marker.</summary>
        private static IDictionary<string, string> SavedMetadata(CloudBlobContainer container)
        {
            // FetchAttributes refreshes Metadata from the emulator on each poll, and the
            // dictionary returned is the one from the last fetch.
            AzuriteFixture.WaitFor(() =>
            {
                container.FetchAttributes();
                return !container.Metadata.ContainsKey(AzureBlobFilestorageProvider.ScheduledKey);
            });
            return container.Metadata;
        }

        [Fact]
        public void UpdateJob_rewrites_cache_headers_records_version_and_reports_forced_private_files()
        {
            var container = CreateStoreContainer("azuretests-perfile", "a/b/open.txt", "a/private.txt", "x/y/broken.txt");
            using (var host = StartPlatform())
            {
                RunUpdateJob("azuretests.perfile", SecuredLevel.PerFile);

                // The run wrote version 2 and then removed its .lock blob.
                Assert.Equal("2", SavedMetadata(container)[AzureBlobFilestorageProvider.VersionKey]);
                Assert.False(container.GetBlockBlobReference(".lock").Exists());
                // Under the test store's rule only a/b/open.txt stays public; a/private.txt is
                // denied, and x/y/broken.txt, whose check threw, is made private.
                Assert.Equal("public", Caching(container, "a/b/open.txt"));
                Assert.Equal("private", Caching(container, "a/private.txt"));
                Assert.Equal("private", Caching(container, "x/y/broken.txt"));
                // Only the file whose access check threw is reported, as a list item under the
                // store key; a file made private by a plain denial is not reported.
                var notification = Assert.Single(Notifications(host));
                Assert.Equal("AzureUpdateBlobData:azuretests.perfile", notification.GroupingKey);
                Assert.Contains("<li>azuretests.perfile/x/y/broken.txt</li>", notification.Body);
                Assert.DoesNotContain("private.txt", notification.Body);
            }
        }

        [Theory]
        [InlineData(SecuredLevel.AllPublic, "public")]
        [InlineData(SecuredLevel.PerUserPerFile, "private")]
        public void UpdateJob_gives_every_file_the_header_of_its_store_level(SecuredLevel level, string caching)
        {
            // AllPublic gives the key azuretests.joballpublic and the container
            // azuretests-joballpublic.
            var key = "azuretests.job" + level.ToString().ToLowerInvariant();
            var container = CreateStoreContainer(key.Replace('.', '-'), "a/b/open.txt", "a/private.txt");
            using (var host = StartPlatform())
            {
                RunUpdateJob(key, level);

                Assert.Equal("2", SavedMetadata(container)[AzureBlobFilestorageProvider.VersionKey]);
                // Both blobs get the same header whatever their folder, unlike in the PerFile run.
                Assert.Equal(caching, Caching(container, "a/b/open.txt"));
                Assert.Equal(caching, Caching(container, "a/private.txt"));
                Assert.Empty(Notifications(host));
            }
        }

        [Fact]
        public void UpdateJob_finding_the_lock_blob_warns_and_does_nothing()
        {
            // The .lock blob exists before the run starts.
            var container = CreateStoreContainer("azuretests-locked", "a.txt", ".lock");
            using (var host = StartPlatform())
            {
                RunUpdateJob("azuretests.locked", SecuredLevel.AllPublic);

                Assert.Contains(host.Log.Entries, e => e.Contains("Azure Blob Update Job did not begin execution"));
                Assert.Null(Caching(container, "a.txt"));
                Assert.True(container.GetBlockBlobReference(".lock").Exists());
                // The refetch matters, because Metadata still holds the marker set locally at
                // creation, so without it the next check would pass whatever the run did.
                container.FetchAttributes();
                Assert.True(container.Metadata.ContainsKey(AzureBlobFilestorageProvider.ScheduledKey));
                Assert.False(container.Metadata.ContainsKey(AzureBlobFilestorageProvider.VersionKey));
            }
        }

        [Fact]
        public void UpdateJob_with_a_failing_blob_updates_the_others_leaves_the_version_unset_and_throws_the_details()
        {
            var container = CreateStoreContainer("azuretests-failing", "a.txt", "leased.txt");
            // A leased blob refuses SetProperties without its lease id.
            container.GetBlockBlobReference("leased.txt").AcquireLease(null, null);
            using (StartPlatform())
            {
                // The job throws one AggregateException with an inner exception for each failed
                // blob, which wraps the StorageException of the refused call.
                var ex = Assert.Throws<AggregateException>(() => RunUpdateJob("azuretests.failing", SecuredLevel.AllPublic));

                Assert.Contains("There was an error upgrading Azure container 'azuretests.failing' to version '2'", ex.Message);
                var details = Assert.Single(ex.InnerExceptions);
                Assert.Contains("leased.txt", details.Message);
                Assert.IsType<StorageException>(details.InnerException);
                // The metadata is still saved, dropping the marker, but without a version; the
                // lock is removed, and a.txt still got its header.
                Assert.False(SavedMetadata(container).ContainsKey(AzureBlobFilestorageProvider.VersionKey));
                Assert.False(container.GetBlockBlobReference(".lock").Exists());
                Assert.Equal("public", Caching(container, "a.txt"));
            }
        }

        /// <summary>
        /// Derives from MarshalByRefObject so that a call from this domain runs the job inside the
        /// other domain, under that domain's configuration.
        /// </summary>
        private class JobRunner : MarshalByRefObject
        {
            public void Run(Dictionary<string, string> data)
            {
                new AzureBlobUpdateJob().Execute(new JobData { Data = data });
            }
        }

        [Fact]
        public void UpdateJob_without_connection_string_throws()
        {
            // A domain whose configuration lacks "AzureFilestorageContainer".
            var config = Path.Combine(_azurite.Folder, "empty.config");
            // This configuration has no connectionStrings section at all.
            File.WriteAllText(config, "<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration />");
            // The same ApplicationBase lets the test assembly and its dependencies load in the new
            // domain.
            var domain = AppDomain.CreateDomain("no-connection-string", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
            try
            {
                var runner = (JobRunner)domain.CreateInstanceAndUnwrap(typeof(JobRunner).Assembly.FullName, typeof(JobRunner).FullName);
                var data = new FileStoreData("azuretests.none", SecuredLevel.AllPublic, 3, 12).ToDictionary();
                data["containerVersion"] = "2";

                // The ConfigurationErrorsException thrown in the other domain comes back to this
                // one as the exception of the call.
                var ex = Assert.Throws<ConfigurationErrorsException>(() => runner.Run(data));
                Assert.Contains("'AzureFilestorageContainer'", ex.Message);
            }
            finally
            {
                // The domain is unloaded in finally, so a failing assertion does not leave it
                // behind.
                AppDomain.Unload(domain);
            }
        }
    }

    public class AzureFilestorageDataTests
    {
        /// <summary>
        /// Worked through the rule below: 3 days and 12 hours end at today+2 23:59:59, which is
        /// more than 12 hours away. 1 day and 48 hours would end today at 23:59:59, which is within
        /// 48 hours, so the window moves one later, to today+1. PerFile gives no window.
        /// </summary>
        [Theory]
        [InlineData(SecuredLevel.PerUserPerFile, 3, 12, "https://cdn.invalid/media/", 2)]
        [InlineData(SecuredLevel.PerUserPerFile, 1, 48, null, 1)]
        [InlineData(SecuredLevel.PerFile, 3, 12, null, null)]
        public void FileStoreData_round_trips_through_job_data(SecuredLevel level, int maxDays, int minHours, string cdnUrl, int? windowEndsInDays)
        {
            var data = new FileStoreData("media", level, maxDays, minHours) { CdnUrl = cdnUrl == null ? null : new Uri(cdnUrl) };

            var read = new FileStoreData(data.ToDictionary());

            // All five fields are compared at once as a tuple, with the CDN address compared as
            // its absolute URI string.
            Assert.Equal(("media", level, maxDays, minHours, cdnUrl), (read.FileStoreKey, read.SecuredLevel, read.MaximumSecureFileAccessDays, read.MinimumSecureFileAccessHours, read.CdnUrl?.AbsoluteUri));
            // The window ends at 23:59:59 of the last of maxDays days, one window later when that is within minHours.
            Assert.Equal(windowEndsInDays == null ? (DateTime?)null : DateTime.UtcNow.Date.AddDays(windowEndsInDays.Value).AddSeconds(86399), read.SignatureWindowEnd);
        }

        [Fact]
        public void Cache_keeps_what_the_loader_returned_null_included_until_removed()
        {
            // The loader counts its runs and returns null each time.
            var calls = 0;
            Func<string> loader = () => { calls++; return null; };

            Assert.Null(Cache.GetOrAddToCache("azuretests:cache", loader, CacheScope.Process));
            // The second call finds the cached null and does not run the loader.
            Assert.Null(Cache.GetOrAddToCache("azuretests:cache", loader, CacheScope.Process));
            Assert.Equal(1, calls);
            Cache.Remove("azuretests:cache", CacheScope.Process);
            // After Remove the loader runs again.
            Cache.GetOrAddToCache("azuretests:cache", loader, CacheScope.Process);
            Assert.Equal(2, calls);
        }
    }
}
