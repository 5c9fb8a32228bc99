using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Valbeto.Evolution.Extensibility.Api.Version1;
using Valbeto.Evolution.Extensibility.Configuration.Version1;
using Valbeto.Evolution.Extensibility.Jobs.Version1;
using Valbeto.Evolution.Extensibility.Storage.Version1;
using Valbeto.Evolution.Extensibility.UI.Version1;
using Valbeto.Evolution.Extensibility.Version1;
using Valbeto.Evolution.Platform;
using Valbeto.Evolution.VideoTranscoding;
using SortOrder = Valbeto.Evolution.VideoTranscoding.SortOrder;
using Xunit;

namespace Valbeto.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in and the platform with the transcoder, and makes the test
    /// videos with ffmpeg.
    /// </summary>
    public class TranscoderFixture : IDisposable
    {
        /// <summary>
        /// Keys of the two stores the transcoder writes outputs to, and the prefix its own settings
        /// carry.
        /// </summary>
        public const string Plain = "Valbeto.Evolution.VideoTranscoding.FileStorage";
        public const string Secure = "Valbeto.Evolution.VideoTranscoding.SecureFileStorage";
        public const string Plugin = "Valbeto.Evolution.VideoTranscoding.VideoTranscoderPlugin:";
        /// <summary>
        /// A new GUID gives each fixture its own data folder.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "transcoder-" + Guid.NewGuid().ToString("N"));
        public readonly SqlServerStandIn.SqlServerStandIn Sql;
        public readonly string Clip, LongClip;
        public PlatformHost Host;

        /// <summary>
        /// A new collection is built on every read, so a test can change its copy without changing
        /// what Restart or a later read sees. Scheduled jobs are off, so conversions run only when
        /// a test calls RunJob.
        /// </summary>
        public NameValueCollection Settings => new NameValueCollection
        {
            { "DataFolder", Folder },
            { "RunJobsOnSchedule", "false" },
            { "FileStores", "media,CommunityServer.Components.MultipleUploadFileManager" },
            { "SecuredFileStores", "private" },
            { Plugin + "MaxWidth", "160" },
            { Plugin + "MaxHeight", "120" },
            { Plugin + "PosterSecond", "1" },
            { Plugin + "SupportWebM", "true" }
        };

        public TranscoderFixture()
        {
            Directory.CreateDirectory(Folder);
            Sql = new SqlServerStandIn.SqlServerStandIn(ConfigurationManager.ConnectionStrings["SiteSqlServer"].ConnectionString, Path.Combine(Folder, "site.sqlite"));
            Sql.Start();
            // The short clip lasts 2 s at 10 frames per second. The long one lasts 120 s at 25,
            // long enough for a test to stop it partway through a pass.
            Clip = MakeClip("clip.mp4", 2, 10);
            LongClip = MakeClip("long.mp4", 120, 25);
            Host = PlatformHost.Start(Settings, typeof(VideoTranscoderPlugin).Assembly);
            Host.Users.CreateUser("member");
        }

        private string MakeClip(string name, int seconds, int rate)
        {
            // A generated test pattern and a sine tone of the same length, encoded as MPEG-4 video
            // and AAC audio; -shortest ends the file with the shorter input.
            return MakeFile(name, $"-f lavfi -i testsrc=duration={seconds}:size=320x240:rate={rate} -f lavfi -i sine=duration={seconds} -shortest -c:v mpeg4 -c:a aac");
        }

        public string MakeFile(string name, string inputAndOutputOptions)
        {
            var path = Path.Combine(Folder, name);
            var args = $"-y {inputAndOutputOptions} \"{path}\"";
            using (var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", args) { UseShellExecute = false, RedirectStandardError = true }))
            {
                // Standard error is read to the end before WaitForExit, so ffmpeg's output cannot
                // fill the pipe and stall the process. The exit code is not checked.
                ffmpeg.StandardError.ReadToEnd();
                ffmpeg.WaitForExit();
            }
            return path;
        }

        /// <summary>
        /// The new host gets the same settings and data folder, so rows stored before the restart
        /// are still there.
        /// </summary>
        public void Restart()
        {
            Host.Dispose();
            Host = PlatformHost.Start(Settings, typeof(VideoTranscoderPlugin).Assembly);
            Host.Users.CreateUser("member");
        }

        public void Dispose()
        {
            Host.Dispose();
            Sql.Dispose();
        }
    }

    [Collection("Platform")]
    public class VideoTranscodingTests : IClassFixture<TranscoderFixture>
    {
        private readonly TranscoderFixture _fixture;

        public VideoTranscodingTests(TranscoderFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Each of these is looked up on every access, so after Restart they resolve against the
        /// new host.
        /// </summary>
        private VideoTranscoderPlugin Plugin => PluginManager.Get<VideoTranscoderPlugin>().Single();
        private IDataProvider Data => ServiceLocator.Services.Get<IDataProvider>();
        private IDataService Service => ServiceLocator.Services.Get<IDataService>();
        private int MemberId => _fixture.Host.Users.Get(new UsersGetOptions { Username = "member" }).Id.Value;

        private ICentralizedFile Upload(string store, string fileName, string source = null, string user = "member")
        {
            ICentralizedFile file = null;
            // Uploading as the given user is what gives the queued row its UserId.
            _fixture.Host.Users.RunAsUser(user, () =>
            {
                using (var content = File.OpenRead(source ?? _fixture.Clip))
                {
                    file = CentralizedFileStorage.GetFileStore(store).AddUpdateFile("uploads", fileName, content);
                }
            });
            return file;
        }

        private Video Stored(string store, string fileName)
        {
            // Gives null when no row exists for that store, the "uploads" path and that name.
            return Data.Get(new VideoQuery { SourceFileStoreKey = store, SourcePath = "uploads", FileName = fileName });
        }

        private string[] Outputs(string transcoderStore, string store, string fileName)
        {
            // Outputs go into a folder named "<store>.uploads" in the transcoder store. Only names
            // beginning with the source name and a dot are kept, so "convert.mp4" matches
            // "convert.mp4.jpg" but not "convert2.mp4.jpg".
            return CentralizedFileStorage.GetFileStore(transcoderStore).GetFiles(store + ".uploads", PathSearchOption.AllPaths)
                .Select(f => f.FileName).Where(n => n.StartsWith(fileName + ".")).OrderBy(n => n).ToArray();
        }

        /// <summary>Drops a record the test leaves queued, so later runs of the job skip it.</summary>
        private void Forget(string store, string fileName)
        {
            Service.Delete(new VideoQuery { SourceFileStoreKey = store, SourcePath = "uploads", FileName = fileName });
        }

        private string AdminPanel()
        {
            string html = null;
            // The panel is rendered as the admin user with a JSON argument.
            _fixture.Host.Users.RunAsUser("admin", () => html = Plugin.GetViewHtml(Plugin, "{\"api\":1}"));
            return html;
        }

        private void RunJob(CancellationToken cancellationToken = default(CancellationToken))
        {
            var job = PluginManager.Get<TranscodingJob>().Single();
            // Locking the job instance keeps a run on a background task and one on the test thread
            // from executing the job at the same time.
            lock (job)
            {
                job.Execute(new JobData { CancellationToken = cancellationToken });
            }
        }

        /// <summary>Waits for the MP4 pass of the file to have begun, and its ffmpeg to run.</summary>
        private void WaitForMp4Pass(string fileName)
        {
            // Waits up to 60 s for the log entry and then one more second, without failing if the
            // entry never appears.
            var deadline = DateTime.UtcNow.AddSeconds(60);
            while (!_fixture.Host.Log.Entries.Any(e => e.Contains("Began transcoding MP4 version of video. (" + fileName)) && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(20);
            }
            Thread.Sleep(1000);
        }

        [Fact]
        public void Install_creates_table_and_widgets_and_uninstall_removes_them()
        {
            Assert.Contains("Video Transcoder - Administration", AdminPanel());

            // After Uninstall the table is gone, so a query throws SqlException, the panel can no
            // longer render, and the plain output store's folder has been removed.
            Plugin.Uninstall();
            Assert.Throws<SqlException>(() => Data.List());
            Assert.Throws<InvalidOperationException>(() => AdminPanel());
            Assert.False(Directory.Exists(Path.Combine(_fixture.Folder, "filestorage", TranscoderFixture.Plain)));

            // Installs with no previous version, then again with the current one; both together
            // must leave the table and panel working.
            Plugin.Install(null);
            Plugin.Install(Plugin.Version);
            Assert.NotNull(Data.List());
            Assert.Contains("Video Transcoder - Administration", AdminPanel());
        }

        [Fact]
        public void Upload_is_converted_to_poster_and_videos_and_the_uploader_is_notified()
        {
            Upload("media", "convert.mp4");
            var queued = Stored("media", "convert.mp4");
            Assert.Equal(FileStatus.NotConverted, queued.Status);
            Assert.Equal(MemberId, queued.UserId);

            RunJob();

            var converted = Stored("media", "convert.mp4");
            Assert.Equal(FileStatus.Converted, converted.Status);
            // The 320x240 source is scaled into the fixture's 160 by 120 bounds.
            Assert.Equal(160, converted.Width);
            Assert.Equal(120, converted.Height);
            Assert.Equal(256 + 1280, converted.BitRate);
            Assert.True(converted.TranscodingProgress > 0.9);
            // One poster and two videos, WebM included because the fixture enables it.
            Assert.Equal(new[] { "convert.mp4.jpg", "convert.mp4.mp4", "convert.mp4.webm" }, Outputs(TranscoderFixture.Plain, "media", "convert.mp4"));
            Assert.Contains(_fixture.Host.Notifications.Notifications, n => n.UserId == MemberId);
            Assert.Contains(_fixture.Host.Log.Entries, e => e.Contains($"Notification to user {MemberId}: Your uploaded video is ready to play."));
        }

        [Fact]
        public void Outputs_of_a_store_with_an_access_validator_go_to_the_secure_store()
        {
            // "private" is listed under SecuredFileStores, so all three outputs must land in the
            // secure store and none in the plain one.
            Upload("private", "secret.mp4");
            RunJob();

            Assert.Equal(FileStatus.Converted, Stored("private", "secret.mp4").Status);
            Assert.Equal(3, Outputs(TranscoderFixture.Secure, "private", "secret.mp4").Length);
            Assert.Empty(Outputs(TranscoderFixture.Plain, "private", "secret.mp4"));
        }

        [Fact]
        public void Update_requeues_the_source_and_delete_removes_its_outputs()
        {
            Upload("media", "changed.mp4");
            RunJob();
            Assert.NotEmpty(Outputs(TranscoderFixture.Plain, "media", "changed.mp4"));

            // Uploading different content under the same name deletes the earlier outputs and puts
            // the row back in the queue.
            Upload("media", "changed.mp4", _fixture.LongClip);
            Assert.Empty(Outputs(TranscoderFixture.Plain, "media", "changed.mp4"));
            Assert.Equal(FileStatus.NotConverted, Stored("media", "changed.mp4").Status);
            Forget("media", "changed.mp4");

            Upload("media", "removed.mp4");
            RunJob();
            // Deleting the source must also delete its outputs.
            CentralizedFileStorage.GetFileStore("media").Delete("uploads", "removed.mp4");
            Assert.Empty(Outputs(TranscoderFixture.Plain, "media", "removed.mp4"));
        }

        [Fact]
        public void Deleting_a_video_leaves_the_outputs_of_videos_with_a_like_name()
        {
            // Outputs with similar names are seeded first. Only those of "trip.mp4" itself, named
            // "trip.mp4." plus an extension, may go when that source is deleted.
            var outputs = CentralizedFileStorage.GetFileStore(TranscoderFixture.Plain);
            foreach (var name in new[] { "trip.mp4.jpg", "trip2.mp4.jpg", "trip.Final.MOV.mp4" })
            {
                outputs.AddUpdateFile("media.uploads", name, new MemoryStream(new byte[1]));
            }
            Upload("media", "trip.mp4");
            CentralizedFileStorage.GetFileStore("media").Delete("uploads", "trip.mp4");
            Forget("media", "trip.mp4");

            Assert.Null(outputs.GetFile("media.uploads", "trip.mp4.jpg"));
            Assert.NotNull(outputs.GetFile("media.uploads", "trip2.mp4.jpg"));
            Assert.NotNull(outputs.GetFile("media.uploads", "trip.Final.MOV.mp4"));
        }

        [Theory]
        [InlineData("media", "notes.txt", false)]
        [InlineData("media", "noextension", false)]
        [InlineData("media", "Clip.Final.MOV", true)]
        [InlineData("CommunityServer.Components.MultipleUploadFileManager", "temporary.mp4", false)]
        [InlineData(TranscoderFixture.Plain, "output.mp4", false)]
        public void Only_supported_videos_outside_temporary_and_transcoder_stores_are_queued(string store, string fileName, bool queued)
        {
            Upload(store, fileName);
            Assert.Equal(queued, Stored(store, fileName) != null);
            Forget(store, fileName);
        }

        [Fact]
        public void A_file_ffmpeg_cannot_read_or_that_has_no_video_ends_in_error()
        {
            // 4096 bytes all set to 7 are not a video ffmpeg can read; the second file holds only
            // a sine tone and no video stream.
            var bad = Path.Combine(_fixture.Folder, "bad.mp4");
            File.WriteAllBytes(bad, Enumerable.Repeat((byte)7, 4096).ToArray());
            Upload("media", "bad.mp4", bad);
            Upload("media", "sound.mp4", _fixture.MakeFile("sound.mp4", "-f lavfi -i sine=duration=2 -c:a aac"));
            RunJob();
            foreach (var name in new[] { "bad.mp4", "sound.mp4" })
            {
                Assert.Equal(FileStatus.Error, Stored("media", name).Status);
                Assert.Contains(_fixture.Host.Log.Entries, e => e.Contains("Could not process the source video: " + name));
            }
        }

        [Fact]
        public void A_stream_whose_probe_gives_no_duration_is_converted()
        {
            // A raw MPEG-4 video stream without a container. The job must still finish, and
            // progress must stay between 0 and 1.
            Upload("media", "raw.m4v", _fixture.MakeFile("raw.m4v", "-f lavfi -i testsrc=duration=2:size=320x240:rate=10 -c:v mpeg4 -f m4v"));
            RunJob();
            var video = Stored("media", "raw.m4v");
            Assert.Equal(FileStatus.Converted, video.Status);
            Assert.InRange(video.TranscodingProgress.Value, 0, 1);
        }

        [Theory]
        [InlineData(false, FileStatus.Error)]
        [InlineData(true, FileStatus.Timeout)]
        public void Passes_that_give_no_output_or_time_out_before_one_completes_leave_the_video_unconverted(bool timedOutPass, FileStatus expected)
        {
            var service = ServiceLocator.Services.Get<ITranscodingService>();
            // The service's private registrar is swapped through reflection and put back in the
            // finally block, so later tests get the real transcoders.
            var registrar = typeof(TranscodingService).GetField("_transcoderRegistrar", BindingFlags.NonPublic | BindingFlags.Instance);
            var original = registrar.GetValue(service);
            var notified = _fixture.Host.Notifications.Notifications.Count;
            Upload("media", "passes.mp4");
            registrar.SetValue(service, new Registrar(timedOutPass ? new ITranscoder[] { new TimedOutTranscoder(), new JpgTranscoder() } : new ITranscoder[0]));
            try
            {
                RunJob();
            }
            finally
            {
                registrar.SetValue(service, original);
            }
            Assert.Equal(expected, Stored("media", "passes.mp4").Status);
            Assert.Equal(notified, _fixture.Host.Notifications.Notifications.Count);
            Forget("media", "passes.mp4");
        }

        [Fact]
        public void A_job_stop_requeues_the_video_and_a_restart_requeues_videos_left_converting()
        {
            // The long clip keeps the MP4 pass running long enough to be cancelled partway
            // through.
            Upload("media", "stopped.mp4", _fixture.LongClip);
            using (var stop = new CancellationTokenSource())
            {
                var run = Task.Run(() => RunJob(stop.Token));
                WaitForMp4Pass("stopped.mp4");
                stop.Cancel();
                // The job must see the cancellation and return within 60 s, leaving the row queued
                // rather than converting.
                Assert.True(run.Wait(60000));
            }
            Assert.Equal(FileStatus.NotConverted, Stored("media", "stopped.mp4").Status);

            var stuck = Stored("media", "stopped.mp4");
            // A row forced into Converting stands for one left behind by a stopped host; starting
            // a new host must put it back in the queue.
            stuck.Status = FileStatus.Converting;
            Service.Update(stuck);
            _fixture.Restart();
            Assert.Equal(FileStatus.NotConverted, Stored("media", "stopped.mp4").Status);
            Forget("media", "stopped.mp4");
        }

        [Fact]
        public void Viewer_renders_a_converted_video_and_requeues_one_whose_outputs_are_gone()
        {
            var file = Upload("media", "viewed.mp4");
            RunJob();

            // A width of 320 is requested, and the html carries 320 by 240, the 4:3 shape of the
            // 160x120 output.
            var html = Plugin.Render(file, new ViewerOptions(FileViewerViewType.Stream, 320));
            Assert.Contains("\"Status\":\"Converted\"", html);
            Assert.Contains("\"Width\":320,\"Height\":240", html);
            Assert.Contains("viewed.mp4.jpg", html);
            Assert.Contains("\"MimeType\":\"video/mp4\"", html);
            Assert.Contains("\"MimeType\":\"video/webm\"", html);
            // The same file renders as an image when inline and as a video when streamed.
            Assert.Equal(FileViewerMediaType.Image, Plugin.GetMediaType(file, new ViewerOptions(FileViewerViewType.Inline, 0)));
            Assert.Equal(FileViewerMediaType.Video, Plugin.GetMediaType(file, new ViewerOptions(FileViewerViewType.Stream, 0)));
            // With all outputs present, a thumbnail render leaves the row Converted.
            Plugin.Render(file, new ViewerOptions(FileViewerViewType.Thumbnail, 0));
            Assert.Equal(FileStatus.Converted, Stored("media", "viewed.mp4").Status);

            foreach (var output in Outputs(TranscoderFixture.Plain, "media", "viewed.mp4"))
            {
                CentralizedFileStorage.GetFileStore(TranscoderFixture.Plain).Delete("media.uploads", output);
            }
            // With the outputs deleted, a thumbnail render finds them missing and puts the row
            // back in the queue.
            Plugin.Render(file, new ViewerOptions(FileViewerViewType.Thumbnail, 0));
            Assert.Equal(FileStatus.NotConverted, Stored("media", "viewed.mp4").Status);
            Forget("media", "viewed.mp4");
        }

        [Fact]
        public void Stream_view_of_a_queued_video_falls_back_to_the_basic_viewer_when_configured()
        {
            var file = Upload("media", "queued.mp4");
            // A copy of the fixture settings, so the change below does not alter what other tests
            // read.
            var settings = _fixture.Settings;
            Assert.Contains("\"Status\":\"NotConverted\"", Plugin.Render(file, new ViewerOptions(FileViewerViewType.Stream, 0)));

            settings[TranscoderFixture.Plugin + "ShowBasicViewerWhileQueued"] = "true";
            Plugin.Update(new Configuration(settings));
            try
            {
                // With the option on, a stream view of an unconverted video throws
                // FileViewerNotSupportedException, while an inline view still renders the queued
                // state.
                Assert.Throws<FileViewerNotSupportedException>(() => Plugin.Render(file, new ViewerOptions(FileViewerViewType.Stream, 0)));
                Assert.Contains("\"Status\":\"NotConverted\"", Plugin.Render(file, new ViewerOptions(FileViewerViewType.Inline, 0)));
            }
            finally
            {
                // Restores the plugin's configuration from a fresh copy of the fixture settings,
                // even when an assertion fails.
                Plugin.Update(new Configuration(_fixture.Settings));
                Forget("media", "queued.mp4");
            }
        }

        [Fact]
        public void Admin_panel_lists_gets_reconverts_and_cancels_a_running_conversion()
        {
            Upload("media", "admin.mp4");
            RunJob();
            var panel = (IAdminPanelContentFragmentExtension)ServiceLocator.Services.Get<IAdminPanelContextualScriptedContentFragmentExtension>()
                .GetExtension(new NameValueCollection { { "jsonapi", "{}" } });
            string denied = null;
            _fixture.Host.Users.RunAsUser("member", () => denied = Plugin.GetViewHtml(Plugin, "{}"));
            // A plain member gets empty html; the admin's panel carries the JSON argument escaped
            // inside its data.
            Assert.Equal("", denied);
            Assert.Contains("\"JsonApi\":\"{\\\"api\\\":1}\"", AdminPanel());

            // The list is filtered by status name, and an empty status lists every row.
            Assert.Contains(panel.List("Converted", 100, 0), v => v.FileName == "admin.mp4");
            Assert.DoesNotContain(panel.List("Error", 100, 0), v => v.FileName == "admin.mp4");
            Assert.Contains(panel.List("", 100, 0), v => v.FileName == "admin.mp4");
            Assert.Equal(FileStatus.Converted, panel.Get("media", "uploads", "admin.mp4").Status);
            // ReConvert must report no errors and set the row back to NotConverted.
            Assert.Empty(panel.ReConvert("media", "uploads", "admin.mp4").Errors);
            Assert.Equal(FileStatus.NotConverted, Stored("media", "admin.mp4").Status);
            Forget("media", "admin.mp4");

            Upload("media", "cancelled.mp4", _fixture.LongClip);
            var run = Task.Run(() => RunJob());
            WaitForMp4Pass("cancelled.mp4");
            // Cancelling a file that is not running reports no errors. Cancelling the running one
            // stops the job, deletes its outputs and its row, and logs the cancel.
            Assert.Empty(panel.CancelConvert("media", "uploads", "other.mp4").Errors);
            Assert.Empty(panel.CancelConvert("media", "uploads", "cancelled.mp4").Errors);
            Assert.True(run.Wait(60000));
            Assert.Empty(Outputs(TranscoderFixture.Plain, "media", "cancelled.mp4"));
            Assert.Null(Stored("media", "cancelled.mp4"));
            Assert.Contains(_fixture.Host.Log.Entries, e => e.Contains("Transcoding canceled by user request. (cancelled.mp4"));
        }

        [Fact]
        public void Notification_type_translates_and_only_its_recipient_may_delete_it()
        {
            var type = PluginManager.Get<VideoTranscodingNotification>().Single();
            Assert.Equal("A video completes processing", type.NotificationTypeName);
            Assert.Equal("Activity related to media you share", type.NotificationTypeCategory);

            // A Video carrying only a UserId is enough to raise a notification for that member.
            ServiceLocator.Services.Get<INotificationService>().RaiseNotification(new Video { UserId = MemberId });
            var notification = _fixture.Host.Notifications.Notifications.Last(n => n.UserId == MemberId);
            // Only the recipient may delete a notification, and an unknown notification id is
            // refused.
            Assert.True(type.CanDeleteNotification(notification.Id, MemberId));
            Assert.False(type.CanDeleteNotification(notification.Id, MemberId + 1));
            Assert.False(type.CanDeleteNotification(Guid.NewGuid(), MemberId));
            // The target is the member's profile path; an unknown id gives null.
            Assert.Equal("/members/member", type.GetTargetUrl(notification.Id));
            Assert.Null(type.GetTargetUrl(Guid.NewGuid()));
        }

        [Fact]
        public void Deleting_a_member_reassigns_or_deletes_their_videos()
        {
            var users = _fixture.Host.Users;
            var heir = users.CreateUser("heir").Id.Value;
            int Owner(string fileName) => Data.FindOrCreate(new Video { FileStoreKey = "media", Path = "users", FileName = fileName }).UserId.Value;
            // Three members are deleted in turn. Reassigning to an existing member moves the video
            // to them. Reassigning to a nonexistent id 9999 gives it to the former-member account.
            // Passing no one deletes the row, so Get returns null.
            foreach (var (name, fileName, reassignTo, expected) in new[]
            {
                ("leaver1", "reassigned.mp4", (int?)heir, (int?)heir),
                ("leaver2", "former.mp4", (int?)9999, users.Get(new UsersGetOptions { Username = users.FormerMemberName }).Id),
                ("leaver3", "deleted.mp4", (int?)null, (int?)null)
            })
            {
                var leaver = users.CreateUser(name).Id.Value;
                Service.FindOrCreate(new Video { FileStoreKey = "media", Path = "users", FileName = fileName, UserId = leaver });
                users.DeleteUser(leaver, reassignTo);
                var video = Data.Get(new VideoQuery { SourceFileStoreKey = "media", SourcePath = "users", FileName = fileName });
                Assert.Equal(expected, video?.UserId);
                // Afterwards a lookup, which creates a row when none exists, must never return the
                // deleted member's id.
                Assert.NotEqual(leaver, Service.FindOrCreate(new Video { FileStoreKey = "media", Path = "users", FileName = fileName }).UserId);
            }
        }

        [Theory]
        [InlineData("private.uploads", 2, true)]
        [InlineData("private.uploads", 9999, false)]
        [InlineData("media.uploads", 9999, true)]
        [InlineData("", 2, false)]
        public void Secure_store_defers_to_the_validator_of_the_store_owning_the_path(string path, int userId, bool allowed)
        {
            var store = PluginManager.Get<VideoTranscodingSecureFileStore>().Single();
            Assert.Equal(allowed, store.UserHasAccess(userId, path, "clip.mp4.mp4"));
        }

        [Theory]
        [InlineData(320, 240, 160, 120, 160, 120)]
        [InlineData(320, 240, 1280, 720, 320, 240)]
        [InlineData(321, 241, 1280, 720, 320, 240)]
        [InlineData(320, 240, 100, null, 100, 74)]
        [InlineData(240, 320, 1280, 120, 90, 120)]
        public void Dimensions_scale_down_to_the_bounds_in_even_numbers(int width, int height, int? maxWidth, int? maxHeight, int expectedWidth, int expectedHeight)
        {
            var scaled = new Dimensions { Width = width, Height = height }.ScaleTo(maxWidth, maxHeight);
            Assert.Equal(new[] { expectedWidth, expectedHeight }, new[] { scaled.Width, scaled.Height });
            Assert.Throws<ArgumentException>(() => new Dimensions { Width = width, Height = height }.ScaleTo(null, null));
        }

        [Fact]
        public void Runner_writes_keyed_arguments_as_options_and_unkeyed_ones_as_values()
        {
            var runner = new Runner("ffmpeg", new Dictionary<string, string> { { "i", "\"in.mp4\"" }, { "y", "" }, { "", "\"out.mp4\"" } });
            var arguments = typeof(Runner).GetMethod("GetArgumentString", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(runner, null);
            // Each keyed entry becomes "-key value ". The empty value of "y" leaves two spaces,
            // and the unkeyed entry is written as its value followed by a space.
            Assert.Equal("-i \"in.mp4\" -y  \"out.mp4\" ", arguments);
        }

        [Fact]
        public async Task Runner_returns_the_whole_output_with_its_empty_lines()
        {
            using (var runner = new Runner("/bin/sh", new Dictionary<string, string> { { "c", "\"echo a; echo; echo b\"" } }))
            {
                // The empty line from the bare echo must survive, so the output is not read line
                // by line with blank lines dropped.
                Assert.Equal("a\n\nb\n", await runner.RunAsync(30));
            }
        }

        [Fact]
        public void Stream_backed_local_files_of_one_name_keep_their_own_content()
        {
            // Two stream-backed files with the same name must get separate paths; disposing the
            // first must leave the second's content in place.
            using (var first = new LocalFile(new MemoryStream(new byte[] { 1 }), "same.mp4"))
            using (var second = new LocalFile(new MemoryStream(new byte[] { 2 }), "same.mp4"))
            {
                var secondPath = second.FilePath;
                Assert.Equal(new byte[] { 1 }, File.ReadAllBytes(first.FilePath));
                first.Dispose();
                Assert.Equal(new byte[] { 2 }, File.ReadAllBytes(secondPath));
            }
        }

        [Fact]
        public void DataProvider_lists_by_status_in_pages_oldest_or_newest_first()
        {
            var names = new[] { "page1.mp4", "page2.mp4", "page3.mp4" };
            foreach (var name in names)
            {
                var video = Data.FindOrCreate(new Video { FileStoreKey = "media", Path = "paging", FileName = name, ContentLength = 1 });
                video.Status = FileStatus.Timeout;
                Data.Update(video);
                // The pause keeps the three rows' timestamps apart, so their order is well
                // defined.
                Thread.Sleep(20);
            }
            string[] Page(int? index, int? size, SortOrder order) => Data.List(FileStatus.Timeout, index, size, order).Select(v => v.FileName).ToArray();

            // Pages are zero-based. Page 0 of size 2 gives the first two rows and page 1 gives the
            // third; descending order reverses all three. A null page index gives nothing, and a
            // null status lists every status.
            Assert.Equal(names.Take(2), Page(0, 2, SortOrder.Ascending));
            Assert.Equal(names.Skip(2), Page(1, 2, SortOrder.Ascending));
            Assert.Equal(Enumerable.Reverse(names), Page(0, 3, SortOrder.Descending));
            Assert.Empty(Page(null, 2, SortOrder.Ascending));
            Assert.Empty(Data.List(FileStatus.Converting, 0, 100));
            Assert.True(Data.List(null, 0, 1000).Count(v => v.Path == "paging") == 3);
            // Omitting FileName deletes every row under the "paging" path.
            Service.Delete(new VideoQuery { SourceFileStoreKey = "media", SourcePath = "paging" });
        }

        [Fact]
        public void DataProvider_find_or_create_keeps_the_row_until_its_content_length_changes()
        {
            var created = Data.FindOrCreate(new Video { FileStoreKey = "media", Path = "length", FileName = "length.mp4", ContentLength = 10, UserId = MemberId });
            Assert.Equal(FileStatus.NotConverted, created.Status);
            created.Status = FileStatus.Converted;
            created.Width = 160;
            created.BitRate = 1536;
            Data.Update(created);

            // The same content length keeps the stored row: its status, width and owner come back
            // unchanged.
            var same = Data.FindOrCreate(new Video { FileStoreKey = "media", Path = "length", FileName = "length.mp4", ContentLength = 10 });
            Assert.Equal(new object[] { FileStatus.Converted, 160, MemberId }, new object[] { same.Status, same.Width, same.UserId });

            // A different length resets the row to NotConverted and stores 20. Width, bit rate and
            // progress are cleared, and the length is read back as a long.
            var reset = Data.FindOrCreate(new Video { FileStoreKey = "media", Path = "length", FileName = "length.mp4", ContentLength = 20 });
            Assert.Equal(new object[] { FileStatus.NotConverted, 20L, null, null, null }, new object[] { reset.Status, reset.ContentLength, reset.Width, reset.BitRate, reset.TranscodingProgress });
            Service.Delete(new VideoQuery { SourceFileStoreKey = "media", SourcePath = "length", FileName = "length.mp4" });
        }

        [Theory]
        [InlineData("media", "gone", null)]
        [InlineData(null, null, "media.gone")]
        [InlineData(null, null, null)]
        public void DataProvider_deletes_by_source_by_transcoded_path_or_by_file_name(string sourceStore, string sourcePath, string transcodedPath)
        {
            Data.FindOrCreate(new Video { FileStoreKey = "media", Path = "gone", FileName = "gone.mp4", ContentLength = 1 });
            Data.FindOrCreate(new Video { FileStoreKey = "media", Path = "kept", FileName = "kept.mp4", ContentLength = 1 });

            Data.Delete(new VideoQuery { SourceFileStoreKey = sourceStore, SourcePath = sourcePath, TranscodedFilePath = transcodedPath, FileName = "gone.mp4" });

            Assert.Null(Data.Get(new VideoQuery { SourceFileStoreKey = "media", SourcePath = "gone", FileName = "gone.mp4" }));
            Assert.NotNull(Data.Get(new VideoQuery { SourceFileStoreKey = "media", SourcePath = "kept", FileName = "kept.mp4" }));
            Assert.NotNull(Data.Get(new VideoQuery { TranscodedFilePath = "media.kept", FileName = "kept.mp4" }));
            Service.Delete(new VideoQuery { SourceFileStoreKey = "media", SourcePath = "kept", FileName = "kept.mp4" });
        }

        /// <summary>
        /// Hands the service a fixed list of transcoders in place of the real registrar.
        /// </summary>
        private class Registrar : ITranscoderRegistrar
        {
            private readonly IList<ITranscoder> _transcoders;

            public Registrar(IList<ITranscoder> transcoders)
            {
                _transcoders = transcoders;
            }

            public IList<ITranscoder> GetAvailable() => _transcoders;
        }

        private class TimedOutTranscoder : ITranscoder
        {
            /// <summary>
            /// The throw happens when the method is called, before any task exists, so the caller
            /// sees a RunnerTimeoutException rather than a faulted task.
            /// </summary>
            public Task TranscodeAsync(string input, string output, MetaData metaData, Valbeto.Evolution.VideoTranscoding.Configuration configuration, Action<TranscodingEventArgs> onProgress, CancellationToken cancellationToken = default) =>
                throw new RunnerTimeoutException("timed out");
            public string Extension => "mp4";
            public void ForceExit() { }
            public bool IsImage => false;
            public string MimeType => "video/mp4";
        }

        private class ViewerOptions : IFileViewerOptions
        {
            public ViewerOptions(FileViewerViewType viewType, int width)
            {
                ViewType = viewType;
                Width = width;
            }

            public FileViewerViewType ViewType { get; }
            public int? Width { get; }
            /// <summary>
            /// Only the view type and width vary; height is never set.
            /// </summary>
            public int? Height => null;
        }

        private class Configuration : IPluginConfiguration
        {
            private readonly NameValueCollection _settings;

            public Configuration(NameValueCollection settings)
            {
                _settings = settings;
            }

            /// <summary>
            /// Keys are looked up with the plugin prefix. A missing or unparsable value gives null
            /// from the typed getters.
            /// </summary>
            public string GetString(string key) => _settings[TranscoderFixture.Plugin + key];
            public int? GetInt(string key) => int.TryParse(GetString(key), out var value) ? value : (int?)null;
            public bool? GetBool(string key) => bool.TryParse(GetString(key), out var value) ? value : (bool?)null;
        }
    }
}
