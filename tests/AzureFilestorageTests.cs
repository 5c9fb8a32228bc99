using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.Shared.Protocol;
using Valbeto.Evolution.Azure.Filestorage;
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
        public string ConnectionString { get; } = ConfigurationManager.ConnectionStrings["AzureFilestorageContainer"].ConnectionString;
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "valbeto-azurite-" + Guid.NewGuid().ToString("N"));
        private readonly Process _server;

        public AzuriteFixture()
        {
            var endpoint = CloudStorageAccount.Parse(ConnectionString).BlobEndpoint;
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "node_modules", ".bin", "azurite-blob")))
            {
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            }
            Directory.CreateDirectory(Folder);
            _server = Process.Start(new ProcessStartInfo(Path.Combine(root, "node_modules", ".bin", "azurite-blob"),
                $"--blobHost {endpoint.Host} --blobPort {endpoint.Port} --location \"{Folder}\" --silent --loose --skipApiVersionCheck --disableTelemetry")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            WaitFor(() =>
            {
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
            return CloudStorageAccount.Parse(ConnectionString).CreateCloudBlobClient().GetContainerReference(name);
        }

        public static void WaitFor(Func<bool> condition)
        {
            var until = DateTime.UtcNow.AddSeconds(30);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < until, "timed out");
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            _server.Kill();
            _server.WaitForExit();
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>
    /// A secured store for the PerFile job run: visitors may read every file but "private.txt",
    /// and the check fails for "broken.txt".
    /// </summary>
    public class AzureFilestorageTestStore : IPlugin, ISecuredCentralizedFileStore
    {
        public string Name => "Azure file storage test store";
        public string Description => Name;
        public string FileStoreKey => "azuretests.perfile";
        public void Initialize() { }

        public bool UserHasAccess(int userId, string path, string fileName)
        {
            if (fileName == "broken.txt") throw new InvalidOperationException("access check failed");
            return fileName != "private.txt";
        }
    }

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
            return PlatformHost.Start(new NameValueCollection { { "DataFolder", Path.Combine(_azurite.Folder, "platform") } }, typeof(AzureFilestorageTestStore).Assembly);
        }

        [Fact]
        public void GetContainer_creates_container_sets_cors_and_falls_back_to_primary()
        {
            // Nothing listens at this secondary endpoint, so the failover check fails.
            var account = CloudStorageAccount.Parse(_azurite.ConnectionString);
            var connectionString = $"BlobEndpoint={account.BlobEndpoint};BlobSecondaryEndpoint=http://127.0.0.1:1/devstoreaccount1-secondary;AccountName=devstoreaccount1;AccountKey={account.Credentials.ExportBase64EncodedKey()}";
            using (var host = StartPlatform())
            {
                var container = ContainerInitalizer.GetContainer(connectionString, new FileStoreData("azuretests.first", SecuredLevel.PerFile, 3, 12), out var wasCreated);

                Assert.True(wasCreated);
                Assert.Equal("azuretests-first", container.Name);
                AzuriteFixture.WaitFor(() => container.ServiceClient.DefaultRequestOptions.LocationMode == Microsoft.WindowsAzure.Storage.RetryPolicies.LocationMode.PrimaryOnly);
                AzuriteFixture.WaitFor(() => host.Log.Entries.Any(e => e.Contains("Unable to verify failover capabilities for Azure Storage")));
                var cors = Assert.Single(container.ServiceClient.GetServiceProperties().Cors.CorsRules);
                Assert.Equal(CorsHttpMethods.Get | CorsHttpMethods.Head | CorsHttpMethods.Options, cors.AllowedMethods);
                Assert.Equal(new[] { "*" }, cors.AllowedOrigins);
            }
        }
    }
}
