/*
 * Starts the platform with the plugin assemblies and the app settings, then uploads each file
 * named on the command line, one after another, into the store named by UploadFileStore. After
 * that it asks the first file viewer to render each file, polling every two seconds until the
 * rendering reports a status other than NotConverted or Converting, or a ten-minute deadline
 * shared by all files passes. It then prints the last rendering of each file.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Valbeto.Evolution.Extensibility.Storage.Version1;
using Valbeto.Evolution.Extensibility.UI.Version1;
using Valbeto.Evolution.Extensibility.Version1;
using Valbeto.Evolution.Platform;

namespace Example
{
    /// <summary>
    /// Does the platform's part for one node: starts the platform stand-in with the four plugin
    /// assemblies, uploads the videos named on the command line as a member, lets the jobs run,
    /// prints each file's viewer rendering once its conversion has ended, then stops.
    /// </summary>
    public static class Program
    {
        private static readonly string[] PluginAssemblies = { "Valbeto.Evolution.Redis", "Valbeto.Evolution.Azure.Filestorage", "Valbeto.Evolution.ServiceBus", "Valbeto.Evolution.VideoTranscoding" };

        public static int Main(string[] args)
        {
            using (var platform = PlatformHost.Start(ConfigurationManager.AppSettings, PluginAssemblies.Select(Assembly.Load).ToArray()))
            {
                var store = ConfigurationManager.AppSettings["UploadFileStore"];
                platform.Users.CreateUser("member");
                // ToList runs every upload now, before any polling; a lazy Select would upload
                // again each time files is enumerated by the foreach.
                var files = args.Select(path =>
                {
                    ICentralizedFile file = null;
                    platform.Users.RunAsUser("member", () =>
                    {
                        using (var content = File.OpenRead(path))
                        {
                            file = CentralizedFileStorage.GetFileStore(store).AddUpdateFile("uploads", Path.GetFileName(path), content);
                        }
                    });
                    return file;
                }).ToList();

                var viewer = PluginManager.Get<IFileViewer>().FirstOrDefault();
                // The deadline is shared, so if the first file takes the full ten minutes, later
                // files are never rendered and print an empty rendering, since a null string
                // interpolates as empty.
                var deadline = DateTime.UtcNow.AddMinutes(10);
                foreach (var file in files)
                {
                    string rendering = null;
                    while (viewer != null && DateTime.UtcNow < deadline)
                    {
                        rendering = viewer.Render(file, new ViewerOptions());
                        // A plain substring test on the rendering: any other status, or no status
                        // text at all, ends the wait for this file.
                        if (!rendering.Contains("\"Status\":\"NotConverted\"") && !rendering.Contains("\"Status\":\"Converting\""))
                        {
                            break;
                        }
                        Thread.Sleep(2000);
                    }
                    Console.WriteLine($"Viewer rendering of {file.FileName}: {rendering}");
                }
                // Gives 0 even when a file timed out still converting; only an empty argument list
                // or a missing viewer gives 1.
                return files.Count > 0 && viewer != null ? 0 : 1;
            }
        }

        private class ViewerOptions : IFileViewerOptions
        {
            public FileViewerViewType ViewType => FileViewerViewType.Stream;
            public int? Width => 640;
            public int? Height => null;
        }
    }
}
