/*
 * Watches centralized file storage for video files, keeps a record per source video through the
 * data service so it can be transcoded, removes transcoded output when a source changes or is
 * deleted, and renders videos through a scripted content fragment. Initialize subscribes to file
 * create, update and delete events and to user deletion, then moves videos left in the Converting
 * status back to NotConverted. The create, update and render paths all go through
 * ScheduleTranscode, which filters out transcoder stores, unsupported extensions and temporary
 * stores before the record is created. Update must run before Configuration is read, and Register
 * must run before Render or GetViewHtml, because both use the controller it stores. Install
 * unpacks embedded resources into factory default widget files.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Valbeto.Evolution.Extensibility.Api.Entities.Version1;
using Valbeto.Evolution.Extensibility.Api.Version1;
using Valbeto.Evolution.Extensibility.Configuration.Version1;
using Valbeto.Evolution.Extensibility.Sockets.Version1;
using Valbeto.Evolution.Extensibility.Storage.Version1;
using Valbeto.Evolution.Extensibility.UI.Version1;
using Valbeto.Evolution.Extensibility.Version1;
using Valbeto.Evolution.Extensibility.Version2;

namespace Valbeto.Evolution.VideoTranscoding
{
	/// <summary>
	/// Shared state is the injected services, the Configuration built by Update and the content
	/// fragment controller stored by Register; the many interfaces all read or write these same
	/// fields.
	/// </summary>
	public class VideoTranscoderPlugin :
        IFileViewer,
        IPlugin,
        IConfigurablePlugin,
        IInstallablePlugin,
        IPluginGroup,
        IScriptablePlugin,
        IScriptedContentFragmentFactoryDefaultProvider,
        IPluginTypesEditor,
        ISocket,
        IRequiredConfigurationPlugin,
        IAdminPanelViewProvider
    {
        /// <summary>
        /// Entries are lowercase and have no dot, because they are compared with the result of
        /// GetExtension; for example "Clip.MP4" yields "mp4", which matches.
        /// </summary>
        public string[] SupportedFileExtensions { get; } = new [] {"3gp", "avi", "flv", "m4v", "mkv", "mov", "mp2", "mp4", "mpeg", "mpg", "ogv", "webm", "wmv"};

        /// <summary>
        /// Both keys are compared after lowercasing and trimming in IsTemporaryStorage; files in
        /// these stores are never scheduled and render as an empty string.
        /// </summary>
        private const string TEMPORARY_UPLOAD_STORAGE_KEY = "CommunityServer.Components.MultipleUploadFileManager";
        private const string TEMPORARY_ATTACHMENT_STORAGE_KEY = "Valbeto.Evolution.Components.Attachments.Temporary";

        private IFileService _fileService;
        private IDataService _dataService;
        private IRenderingService _renderingService;
        private ITranscodingService _transcodingService;
        /// <summary>
        /// Returned as ScriptedContentFragmentFactoryDefaultIdentifier and matched by Install
        /// against the third segment of each embedded resource name.
        /// </summary>
        private readonly Guid _factoryDefaultProviderId = new Guid("bcb0ec51-8c65-408c-8780-4b23fb4b1468");
        /// <summary>
        /// Registered as the admin panel fragment in Register and rendered by GetViewHtml.
        /// </summary>
        private readonly Guid _adminPanelContentFragmentId = new Guid("adcd1062-fb67-4d30-b191-c24cddf41fbe");
        private IAdminPanelContextualScriptedContentFragmentExtension _adminPanelContextualScriptedContentFragmentExtension;
        private IViewerContextualScriptedContentFragmentExtension _viewerContextualScriptedContentFragmentExtension;
        /// <summary>
        /// Registered as the viewer fragment in Register and rendered by Render for every file
        /// view.
        /// </summary>
        private readonly Guid _viewerContentFragmentId = new Guid("955b2fad-95b9-463d-9256-c7e480077c94");
        private INotificationService _notificationService;
        private IUsers _communityUsersApi;
        /// <summary>
        /// Both flags are fixed at construction and read only by RequeueCurrentlyConvertingVideos.
        /// </summary>
        private readonly bool _isWeb;
        private readonly bool _runAllJobsLocally;

        /// <summary>
        /// Loads the module into the service locator once per type, before any instance exists, so
        /// the parameterless constructor can resolve its services from it.
        /// </summary>
        static VideoTranscoderPlugin()
        {
            ServiceLocator.Services.Load(new VideoTranscodingModule());
        }

        public VideoTranscoderPlugin(IFileService fileService, IDataService dataService, IRenderingService renderingService, ITranscodingService transcodingService, IAdminPanelContextualScriptedContentFragmentExtension adminPanelContextualScriptedContentFragmentExtension, IViewerContextualScriptedContentFragmentExtension viewerContextualScriptedContentFragmentExtension, INotificationService notificationService)
        {
            _fileService = fileService;
            _dataService = dataService;
            _renderingService = renderingService;
            _transcodingService = transcodingService;
            _adminPanelContextualScriptedContentFragmentExtension = adminPanelContextualScriptedContentFragmentExtension;
            _viewerContextualScriptedContentFragmentExtension = viewerContextualScriptedContentFragmentExtension;
            _notificationService = notificationService;
            _isWeb = System.Web.Hosting.HostingEnvironment.IsHosted;
            // A missing setting gives null, which is not equal to "true", so the flag is false;
            // the lowercasing makes "True" and "TRUE" count as well.
            _runAllJobsLocally = System.Configuration.ConfigurationManager.AppSettings["RunJobsInternally"]?.ToLower() == "true";
        }

        /// <summary>
        /// Resolves each dependency from the service locator that the static constructor filled,
        /// then defers to the main constructor.
        /// </summary>
        public VideoTranscoderPlugin()
            : this(ServiceLocator.Services.Get<IFileService>(), ServiceLocator.Services.Get<IDataService>(), ServiceLocator.Services.Get<IRenderingService>(), ServiceLocator.Services.Get<ITranscodingService>(), ServiceLocator.Services.Get<IAdminPanelContextualScriptedContentFragmentExtension>(), ServiceLocator.Services.Get<IViewerContextualScriptedContentFragmentExtension>(), ServiceLocator.Services.Get<INotificationService>())
        {
        }

        #region IPlugin Members
        public string Name
        {
            get
            {
                return "Video Transcoder";
            }
        }

        public string Description
        {
            get
            {
                return "Automatically prepares uploaded videos for streaming";
            }
        }

        /// <summary>
        /// The storage events drive scheduling and cleanup; subscribing here means files created
        /// before Initialize runs are only picked up later, when Render schedules them.
        /// </summary>
        public void Initialize()
        {
            CentralizedFileStorage.Events.AfterDelete += Events_AfterDelete;
            CentralizedFileStorage.Events.AfterUpdate += Events_AfterUpdate;
            CentralizedFileStorage.Events.AfterCreate += Events_AfterCreate;

            // The users API may be unavailable; the user delete handler is attached only when it
            // is present, and the same field is later used by that handler.
            _communityUsersApi = Valbeto.Evolution.Extensibility.Apis.Get<IUsers>();
            if (_communityUsersApi!= null)
            {
                _communityUsersApi.Events.BeforeDelete += UserEvents_BeforeDelete;
            }

            RequeueCurrentlyConvertingVideos();
        }

        /// <summary>
        /// Resets videos stuck in Converting in batches of 100, always reading the first page
        /// again. Each updated video leaves the Converting status, so the next read returns the
        /// next batch: with 250 stuck videos the batches are 100, 100 and 50, then an empty list
        /// ends the loop. A null list also ends it, because a null Count does not compare greater
        /// than 0.
        /// </summary>
        private void RequeueCurrentlyConvertingVideos()
        {
            // In a hosted web process the reset is skipped unless the RunJobsInternally setting is
            // "true".
            if (_isWeb && !_runAllJobsLocally) return;

            var list = _dataService.List(FileStatus.Converting, 0, 100, SortOrder.Ascending);

            while (list?.Count > 0)
            {
                foreach (var video in list)
                {
                    video.Status = FileStatus.NotConverted;
                    _dataService.Update(video);
                }

                list = _dataService.List(FileStatus.Converting, 0, 100, SortOrder.Ascending);
            }
        }
        #endregion

        #region IPluginGroup

        /// <summary>
        /// Lists the four plugin types grouped with this one.
        /// </summary>
        public IEnumerable<Type> Plugins
        {
            get
            {
                return new Type[] { typeof(VideoTranscodingSecureFileStore), typeof(VideoTranscodingUnsecureFileStore), typeof(TranscodingJob), typeof(VideoTranscodingNotification)};
            }
        }

        #endregion

        #region file store event handlers
        /// <summary>
        /// New files are scheduled with the accessing user as owner, or with no owner for a system
        /// account.
        /// </summary>
        private void Events_AfterCreate(CentralizedFileAfterCreateEventArgs e)
        {
            ScheduleTranscode(e.FileStoreKey, e.Path, e.FileName, GetAccessingUserId());
        }

        /// <summary>
        /// Existing transcoded output is removed first, so the source is scheduled again without
        /// its older output left in place.
        /// </summary>
        private void Events_AfterUpdate(CentralizedFileAfterUpdateEventArgs e)
        {
            DeleteTranscodedFiles(e.FileStoreKey, e.Path, e.FileName);
            ScheduleTranscode(e.FileStoreKey, e.Path, e.FileName, GetAccessingUserId());
        }

        private void Events_AfterDelete(CentralizedFileAfterDeleteEventArgs e)
        {
            DeleteTranscodedFiles(e.FileStoreKey, e.Path, e.FileName);
        }

        /// <summary>
        /// Filters run in order: transcoder stores, unsupported extensions, then temporary stores;
        /// a file passing all three is recorded through FindOrCreate. With force set, the existing
        /// record and its notification are removed first, so a new record is created. Render passes
        /// no user id, so records created from a view have a null owner.
        /// </summary>
        private void ScheduleTranscode(string fileStoreKey, string path, string fileName, int? userId = null, bool force = false)
        {
            // Files in the transcoder's own stores are never treated as sources.
            if (_fileService.IsTranscoderFileStorage(fileStoreKey))
                return;

            // A name without a dot yields the whole name as its extension, so "video" is not in
            // the list and is skipped.
            if (!SupportedFileExtensions.Contains(GetExtension(fileName)))
                return;

            if (IsTemporaryStorage(fileStoreKey))
                return;
            
            // Only Render passes force, when a video marked Converted has no outputs.
            if (force)
            {
                var existingQuery = new VideoQuery()
                {
                    SourceFileStoreKey = fileStoreKey,
                    SourcePath = path,
                    FileName = fileName
                };
                // The record is read before it is deleted so its notification can still be
                // removed.
                var existingVideo = _dataService.Get(existingQuery);

                if (existingVideo != null)
                    _notificationService.RemoveNotification(existingVideo);

                _dataService.Delete(existingQuery);
            }

            _dataService.FindOrCreate(new Video()
            {
                FileStoreKey = fileStoreKey,
                FileName = fileName,
                Path = path,
                UserId = userId
            });
        }

        /// <summary>
        /// Works in two directions. When the key is a transcoder store, a transcoded file was
        /// removed, so the record matching that transcoded path and file name is deleted along with
        /// its notification. Otherwise the key is a source store, and the transcoded output for
        /// that source is deleted through the file service.
        /// </summary>
        private void DeleteTranscodedFiles(string fileStoreKey, string path, string fileName)
        {
            // if empty assume it was the parent file deletion
            // remove all transcoded media for that file
            if (_fileService.IsTranscoderFileStorage(fileStoreKey))
            {
                var query = new VideoQuery()
                {
                    TranscodedFilePath = path,
                    FileName = fileName
                };

                var transcodedVideo = _dataService.Get(query);
                if (transcodedVideo != null)
                    _notificationService.RemoveNotification(transcodedVideo);

                _dataService.Delete(query);
            }
            else
            {
                // Returns when there is no store key, or when a file name is given but its
                // extension is unsupported; an empty file name is let through to the delete below.
                if (string.IsNullOrEmpty(fileStoreKey)
                    || (!string.IsNullOrEmpty(fileName) && !SupportedFileExtensions.Contains(GetExtension(fileName))))
                    return;

                var fullFileStore = fileStoreKey;

                // With an empty path the store key alone identifies the output location; otherwise
                // the key and path are joined by MakePath.
                if (!string.IsNullOrEmpty(path))
                    fullFileStore = CentralizedFileStorage.MakePath(new[] {fullFileStore, path});

                _fileService.Delete(fullFileStore, fileName);
            }
        }

        /// <summary>
        /// Lowercases the name, splits on dots and keeps the last piece: "movie.Final.MOV" yields
        /// "mov", "video" yields "video" and "video." yields an empty string.
        /// </summary>
        private string GetExtension(string fileName)
        {
            return fileName.ToLowerInvariant().Split('.').LastOrDefault();
        }

        /// <summary>
        /// A null or empty key is never temporary. Both sides are lowercased and trimmed, so a key
        /// differing only in case or surrounding spaces still matches.
        /// </summary>
        private bool IsTemporaryStorage(string fileStorageKey)
        {
            if (string.IsNullOrEmpty(fileStorageKey))
                return false;

            var storageKey = fileStorageKey.ToLowerInvariant().Trim();

            return storageKey == TEMPORARY_UPLOAD_STORAGE_KEY.ToLowerInvariant().Trim()
                || storageKey == TEMPORARY_ATTACHMENT_STORAGE_KEY.ToLowerInvariant().Trim();
        }

        /// <summary>
        /// Returns null when there is no accessing user or it is a system account, so such files
        /// are recorded with no owner.
        /// </summary>
        private int? GetAccessingUserId()
        {
            var accessingUser = Valbeto.Evolution.Extensibility.Apis.Get<IUsers>().AccessingUser;

            // Comparing with true handles a nullable flag: a null IsSystemAccount counts as not a
            // system account.
            if (accessingUser == null || accessingUser.IsSystemAccount == true)
                return null;

            return accessingUser.Id;
        }

        /// <summary>
        /// Before a user is deleted, that user's video records are either moved to another user or
        /// deleted. Nothing happens when the event carries no user id.
        /// </summary>
        private void UserEvents_BeforeDelete(UserBeforeDeleteEventArgs e)
        {
            if (!e.Id.HasValue) return;

            User userToReassignTo = null;

            if (e.ReassignedUserId.HasValue)
            {
                userToReassignTo = _communityUsersApi.Get(new UsersGetOptions { Id = e.ReassignedUserId.Value });

                // Falls back to the former member account when the requested user cannot be
                // fetched, reports errors, or comes back with a different id.
                if (userToReassignTo == null || userToReassignTo.HasErrors() || userToReassignTo.Id != e.ReassignedUserId)
                    userToReassignTo = _communityUsersApi.Get(new UsersGetOptions { Username = _communityUsersApi.FormerMemberName });

                _dataService.ReassignUserContent(e.Id.Value, userToReassignTo.Id.Value);
            }
            else
            {
                // Without a reassignment target the user's video records are deleted.
                _dataService.DeleteUserContent(e.Id.Value);
            }
        }
        #endregion

        #region IConfigurablePlugin Members

        /// <summary>
        /// Null until Update runs; IsConfigured tolerates that by treating a null value as not
        /// configured.
        /// </summary>
        public Configuration Configuration { get; private set; }

        /// <summary>
        /// Builds a new group on each read. Each property Id is a key read by Update, and each
        /// DefaultValue matches the fallback there; "EncodingTimeout" feeds the TranscodingTimeout
        /// setting.
        /// </summary>
        public PropertyGroup[] ConfigurationOptions
        {
            get
            {
                var optionsPropertyGroup = new PropertyGroup()
                {
                    Id = "options",
                    LabelText = "Options",
                    OrderNumber = 0
                };

                optionsPropertyGroup.Properties.Add(new Property()
                {
                    Id = "MaxWidth",
                    LabelText = "Maximum Width (px)",
                    DataType = "Int",
                    OrderNumber = 0,
                    DefaultValue = "1280",
                    DescriptionText = "The maximum width (in pixels) at which the video will be transcoded from its source.  If the source video is wider, it will be scaled down retaining its original aspect ratio. If the source video is narrower, it will not be up-scaled. This does not influence the playback size, which is still governed by the theme. default: 1280"
                });

                optionsPropertyGroup.Properties.Add(new Property()
                {
                    Id = "MaxHeight",
                    LabelText = "Maximum Height (px)",
                    DataType = "Int",
                    OrderNumber = 1,
                    DefaultValue = "720",
                    DescriptionText = "The maximum height (in pixels) at which the video will be transcoded from its source. If the source video is taller, it will be scaled down retaining its original aspect ratio. If the source video is shorter, it will not be up-scaled. This does not influence the playback size, which is still governed by the theme. default: 720"
                });

                optionsPropertyGroup.Properties.Add(new Property()
                {
                    Id = "VideoBitrate",
                    LabelText = "Video Bitrate (kbps)",
                    DataType = "Int",
                    OrderNumber = 2,
                    DefaultValue = "1280",
                    DescriptionText = "The maximum video bitrate (in kbps) at which the source video will be transcoded.  default: 1280"
                });

                optionsPropertyGroup.Properties.Add(new Property()
                {
                    Id = "AudioBitrate",
                    LabelText = "Audio Bitrate (kbps)",
                    DataType = "Int",
                    OrderNumber = 3,
                    DefaultValue = "256",
                    DescriptionText = "The maximum audio bitrate (for both channels combined, in kbps) at which the source video's audio will be transcoded. default: 256"
                });

                optionsPropertyGroup.Properties.Add(new Property()
                {
                    Id = "Stereo",
                    LabelText = "Stereo",
                    DataType = "Bool",
                    OrderNumber = 4,
                    DefaultValue = "True",
                    DescriptionText = "Determines whether the transcoded video will retain both audio channels (if it has two) or just one. default: checked"
                });

                optionsPropertyGroup.Properties.Add(new Property()
                {
                    Id = "PosterSecond",
                    LabelText = "Poster Second",
                    DataType = "Int",
                    OrderNumber = 5,
                    DefaultValue = "5",
                    DescriptionText = "The point in the video's playback (at that second) where it takes a screenshot for displaying as the video's preview and thumbnail. default: 5"
                });

                optionsPropertyGroup.Properties.Add(new Property()
                {
                    Id = "SupportMp4",
                    LabelText = "Support MP4",
                    DataType = "Bool",
                    OrderNumber = 4,
                    DefaultValue = "True",
                    DescriptionText = "Transcode to MP4 (H.264, AAC). Most browsers support MP4. default: true"
                });

                optionsPropertyGroup.Properties.Add(new Property()
                {
                    Id = "SupportWebM",
                    LabelText = "Support WebM",
                    DataType = "Bool",
                    OrderNumber = 4,
                    DefaultValue = "False",
                    DescriptionText = "Transcode to WebM (VP9, Opus). default: false"
                });

                optionsPropertyGroup.Properties.Add(new Property()
                {
                    Id = "ShowBasicViewerWhileQueued",
                    LabelText = "Show Basic Viewer while Queued",
                    DataType = "Bool",
                    OrderNumber = 6,
                    DefaultValue = "False",
                    DescriptionText = "When selected, videos that have been uploaded and scheduled to transcode but have not yet begun to transcode will render via the classic, default, video file viewer included with Evolution.  This is useful when a large backlog of videos is expected.  default: false"
                });

                optionsPropertyGroup.Properties.Add(new Property()
                {
                    Id = "EncodingTimeout",
                    LabelText = "Encoding Timeout (seconds)",
                    DataType = "Int",
                    OrderNumber = 7,
                    DefaultValue = "1800",
                    DescriptionText = "The timeout (in seconds) at which the video transcoder should quit if it has not completed transcoding a given video. default: 1800"
                });

                optionsPropertyGroup.Properties.Add(new Property()
                {
                    Id = "OrderNumber",
                    LabelText = "Order Number",
                    DataType = "Int",
                    OrderNumber = 1,
                    DefaultValue = "0",
                    DescriptionText = "Sets the priority when multiple file viewers can display the same file or URL (lower number takes priority)."
                });

                // The value 0 is labelled Auto; the choices run from 0 to 8 threads.
                Property threadsProperty = new Property()
                {
                    Id = "Threads",
                    LabelText = "Transcoding Threads",
                    DataType = "Int",
                    OrderNumber = 2,
                    DefaultValue = "0",
                    DescriptionText = "Number of CPU threads to use when transcoding. default: Auto"
                };
                threadsProperty.SelectableValues.Add(new PropertyValue()
                {
                    Value = "0",
                    LabelText = "Auto",
                    OrderNumber = 0
                });
                threadsProperty.SelectableValues.Add(new PropertyValue()
                {
                    Value = "1",
                    LabelText = "1",
                    OrderNumber = 1
                });
                threadsProperty.SelectableValues.Add(new PropertyValue()
                {
                    Value = "2",
                    LabelText = "2",
                    OrderNumber = 2
                });
                threadsProperty.SelectableValues.Add(new PropertyValue()
                {
                    Value = "3",
                    LabelText = "3",
                    OrderNumber = 3
                });
                threadsProperty.SelectableValues.Add(new PropertyValue()
                {
                    Value = "4",
                    LabelText = "4",
                    OrderNumber = 4
                });
                threadsProperty.SelectableValues.Add(new PropertyValue()
                {
                    Value = "5",
                    LabelText = "5",
                    OrderNumber = 5
                });
                threadsProperty.SelectableValues.Add(new PropertyValue()
                {
                    Value = "6",
                    LabelText = "6",
                    OrderNumber = 6
                });
                threadsProperty.SelectableValues.Add(new PropertyValue()
                {
                    Value = "7",
                    LabelText = "7",
                    OrderNumber = 7
                });
                threadsProperty.SelectableValues.Add(new PropertyValue()
                {
                    Value = "8",
                    LabelText = "8",
                    OrderNumber = 8
                });
                optionsPropertyGroup.Properties.Add(threadsProperty);

                return new PropertyGroup[] {optionsPropertyGroup};
            }
        }

        /// <summary>
        /// Each missing value falls back to the same default declared in ConfigurationOptions, for
        /// example an unset EncodingTimeout gives 1800 seconds. The settings are built as a new
        /// object and assigned in one step, so readers see either the old or the new settings,
        /// never a mix.
        /// </summary>
        public void Update(IPluginConfiguration configuration)
        {
            Configuration = new Configuration
            {
                MaxAudioBitrate = configuration.GetInt("AudioBitrate") ?? 256,
                MaxVideoBitrate = configuration.GetInt("VideoBitrate") ?? 1280,
                Threads = configuration.GetInt("Threads") ?? 0,
                MaxHeight = configuration.GetInt("MaxHeight") ?? 720,
                MaxWidth = configuration.GetInt("MaxWidth") ?? 1280,
                PosterSecond = configuration.GetInt("PosterSecond") ?? 5,
                Stereo = configuration.GetBool("Stereo") ?? true,
                TranscodingTimeout = configuration.GetInt("EncodingTimeout") ?? 1800,
                ShowBasicViewerWhileQueued = configuration.GetBool("ShowBasicViewerWhileQueued") ?? false,
                SupportMp4 = configuration.GetBool("SupportMp4") ?? true,
                SupportWebM = configuration.GetBool("SupportWebM") ?? false,
                OrderNumber = configuration.GetInt("OrderNumber") ?? 0
            };
        }
        #endregion

        #region IFileViewer Members

        /// <summary>
        /// Read from the current Configuration, so it reflects the "OrderNumber" option after
        /// Update.
        /// </summary>
        public int DefaultOrderNumber
        {
            get
            {
                return Configuration.OrderNumber;
            }
        }
        /// <summary>
        /// Both URL overloads return defaults, and SupportedUrlPattern is null, so only centralized
        /// files are handled by this viewer.
        /// </summary>
        public FileViewerMediaType GetMediaType(Uri url, IFileViewerOptions options)
        {
            return default(FileViewerMediaType);
        }

        /// <summary>
        /// Wraps the file in a Video and lets the rendering service choose the media type for the
        /// requested view type.
        /// </summary>
        public FileViewerMediaType GetMediaType(ICentralizedFile file, IFileViewerOptions options)
        {
            return _renderingService.GetMediaType(new Video(file), options.ViewType);
        }

        public string Render(Uri url, IFileViewerOptions options)
        {
            return string.Empty;
        }

        /// <summary>
        /// Returns an empty string for temporary stores. Otherwise each view schedules the file,
        /// which records it on first view even when no storage event was seen. For a thumbnail of a
        /// converted video with no outputs, the record is forced back into the queue. The viewer
        /// fragment then renders with the file's identity and view options as string parameters.
        /// </summary>
        public string Render(ICentralizedFile file, IFileViewerOptions options)
        {
            if (IsTemporaryStorage(file.FileStoreKey))
                return string.Empty;
            
            ScheduleTranscode(file.FileStoreKey, file.Path, file.FileName);

            if (options.ViewType == FileViewerViewType.Thumbnail)
            {
                // Fetches the record that the scheduling call above created or found, so its
                // status can be checked.
                var v = _dataService.FindOrCreate(new Video()
                {
                    FileStoreKey = file.FileStoreKey,
                    Path = file.Path,
                    FileName = file.FileName
                });

                if (v?.Status == FileStatus.Converted)
                {
                    // A missing width or height is passed as 0. The stream view is asked for, as
                    // only it lists the video outputs.
                    var renderableVideo = _renderingService.GetRenderableVideo(v, FileViewerViewType.Stream, options.Width.GetValueOrDefault(), options.Height.GetValueOrDefault());

                    /* If for whatever reason a video has the status FileStatus.Converted but no video files could be obtained
                     * from the videos directory, then we want to requeue it for transcoding.
                     */
                    if (renderableVideo.Videos == null || renderableVideo.Videos.Count == 0)
                    {
                        // Forcing deletes the stale record and its notification, and a new record
                        // is created for the same file.
                        ScheduleTranscode(file.FileStoreKey, file.Path, file.FileName, null, true);
                    }
                }
            }

            // Uses the controller stored by Register. A null Width or Height becomes an empty
            // string here, and CanDownload is "True" only when storage returns a non-empty
            // download URL.
            return _contentFragmentController.RenderContent(_viewerContentFragmentId, new NameValueCollection
            {
                {"FileStoreKey", file.FileStoreKey},
                {"Path", file.Path},
                {"FileName", file.FileName},
                {"Width", options.Width.ToString()},
                {"Height", options.Height.ToString()},
                {"ViewType", options.ViewType.ToString()},
                {"CanDownload", (!string.IsNullOrEmpty(CentralizedFileStorage.GetClientDownloadUrl(file))).ToString() }
            });
        }

        public string SupportedUrlPattern
        {
            get
            {
                return null;
            }
        }
        #endregion

        #region IInstallablePlugin Members

        /// <summary>
        /// Installs the data store, then scans embedded resources. Each name has the assembly name
        /// and a dot removed and is split on dots; only names under filestorage.defaultwidgets
        /// followed by this provider's identifier are used. The remaining segments decide whether a
        /// resource is a file in a fragment subfolder, a file at the fragment root, or a definition
        /// file.
        /// </summary>
        public void Install(Version lastInstalledVersion)
        {
            _dataService.Install();

            // Strips one leading underscore before parsing, so "_" followed by a GUID string
            // parses; anything that is not a GUID gives Guid.Empty.
            Func<string, Guid> getGuidFromFileName = (inGuid) => Guid.TryParse(inGuid.StartsWith("_") ? inGuid.Substring(1) : inGuid, out var outGuid) ? outGuid : Guid.Empty;

            var assembly = GetType().Assembly;

            // For an assembly named "A.B" this is 4, which removes the "A.B." prefix from each
            // resource name.
            var segment = assembly.GetName().Name.Length + 1; // namespace + a dot

            foreach (var resource in assembly.GetManifestResourceNames())
            {
                var resourceParts = resource.Substring(segment).Split('.');

                //Guid.Empty represents we're going to gather the Scripted Content Fragment Factory Default Package file for the current plugin
                if (resourceParts.Length <= 3 || string.Compare(resourceParts[0], "filestorage", true) != 0 || string.Compare(resourceParts[1], "defaultwidgets", true) != 0 || getGuidFromFileName(resourceParts[2]) != ScriptedContentFragmentFactoryDefaultIdentifier)
                    continue;

                // The fourth segment names the fragment, and the fifth, when it parses, names a
                // subfolder inside that fragment.
                var fragmentId = getGuidFromFileName(resourceParts[3]);
                var containingFolderGuid = getGuidFromFileName(resourceParts[4]);

                //Adds Support Files
                if (resourceParts.Length > 5 && containingFolderGuid != Guid.Empty && fragmentId != Guid.Empty)
                {
                    if (string.Compare(resourceParts[4], "xml", true) == 0 && resourceParts.Length <= 5)
                        continue;

                    // The file name is every segment after the subfolder rejoined with dots, and
                    // the folder is written in the "N" GUID format without hyphens.
                    FactoryDefaultScriptedContentFragmentProviderFiles.AddUpdateSupplementaryFile(this, fragmentId, containingFolderGuid.ToString("N"), string.Join(".", resourceParts.ToList().GetRange(5, resourceParts.Length -5)), assembly.GetManifestResourceStream(resource));
                    continue;
                }
                //Adds Files that will exist in the root for the thing (Template/Definition Files)
                if (resourceParts.Length > 4 && fragmentId != Guid.Empty)
                {
                    // For a resource named with the fragment id, then "ui" and "js", the fifth
                    // segment is not a GUID, so this branch stores it at the fragment root as
                    // "ui.js". A bare fragment id followed only by "xml" skips this and is handled
                    // as a definition below.
                    if (string.Compare(resourceParts[4], "xml", true) != 0 || resourceParts.Length > 5)
                    {
                        FactoryDefaultScriptedContentFragmentProviderFiles.AddUpdateSupplementaryFile(this, fragmentId, string.Join(".", resourceParts.ToList().GetRange(4, resourceParts.Length - 4)), assembly.GetManifestResourceStream(resource));
                        continue;
                    }
                }
                //Adds in the appropriate Definition Files
                if (string.Compare(resourceParts[resourceParts.Length - 1], "xml", true) == 0)
                {
                    // The definition is stored under the fragment id and extension, for example
                    // the fragment id followed by ".xml".
                    FactoryDefaultScriptedContentFragmentProviderFiles.AddUpdateDefinitionFile(this, string.Join(".", resourceParts.ToList().GetRange(3, resourceParts.Length - 3)), assembly.GetManifestResourceStream(resource));
                }
            }
        }

        /// <summary>
        /// Removes the unpacked fragment files, then the transcoder file stores, then the data
        /// store.
        /// </summary>
        public void Uninstall()
        {
            FactoryDefaultScriptedContentFragmentProviderFiles.DeleteAllFiles(this);
            _fileService.DeleteFileStores();
            _dataService.Uninstall();
        }
        #endregion

        #region IPlugin Members
        public Version Version
        {
            get
            {
                // Reports the version of the assembly that contains this plugin.
                return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            }
        }
        #endregion

        #region IScriptablePlugin Members

        private IScriptedContentFragmentController _contentFragmentController;
        /// <summary>
        /// Stores the controller for Render and GetViewHtml, then registers both fragments, each
        /// with its contextual extension. The admin panel fragment is fixed and access-checked; the
        /// viewer fragment can be edited and versioned per theme.
        /// </summary>
        public void Register(IScriptedContentFragmentController controller)
        {
            _contentFragmentController = controller;
            var adminPanelContentFragmentOptions = new ScriptedContentFragmentOptions(_adminPanelContentFragmentId)
            {
                IsEditable = false,
                CanBeThemeVersioned = false,
                CanHaveHeader = false,
                CanHaveWrapperCss = false,
                CanReadPluginConfiguration = false,
                HasAccess = (userId, pageContext) => Valbeto.Evolution.Extensibility.Apis.Get<INodePermissions>().Get(Components.SitePermission.ManageSettings).IsAllowed
            };
            adminPanelContentFragmentOptions.Extensions.Add(_adminPanelContextualScriptedContentFragmentExtension);
            _contentFragmentController.Register(adminPanelContentFragmentOptions);

            var viewerContentFragmentOptions = new ScriptedContentFragmentOptions(_viewerContentFragmentId)
            {
                IsEditable = true,
                CanBeThemeVersioned = true,
                CanHaveHeader = false,
                CanHaveWrapperCss = false,
                CanReadPluginConfiguration = false
            };
            viewerContentFragmentOptions.Extensions.Add(_viewerContextualScriptedContentFragmentExtension);
            _contentFragmentController.Register(viewerContentFragmentOptions);
        }
        #endregion

        #region IScriptedContentFragmentFactoryDefaultProvider Members
        public Guid ScriptedContentFragmentFactoryDefaultIdentifier
        {
            get { return _factoryDefaultProviderId; }
        }
        #endregion

        #region IPluginTypesEditor Members
        /// <summary>
        /// Only this plugin type is listed.
        /// </summary>
        public IEnumerable<Type> PluginTypes
        {
            get
            {
                return new Type[1]
                {
                    typeof (VideoTranscoderPlugin)
                };
            }
        }
        #endregion

        #region IRequiredConfigurationPlugin Members
        /// <summary>
        /// True when at least one output format is enabled; a null Configuration gives false for
        /// both checks, and so does having both formats switched off.
        /// </summary>
        public bool IsConfigured
        {
            get
            {
                return (Configuration?.SupportWebM).GetValueOrDefault()
                       || (Configuration?.SupportMp4).GetValueOrDefault();
            }
        }
        #endregion

        #region IAdminPanelViewProvider
        /// <summary>
        /// Renders the admin fragment with the API JSON and a type string made of the plugin's full
        /// type name, a comma and its assembly name.
        /// </summary>
        public string GetViewHtml(IPlugin plugin, string apiJson)
        {
            return _contentFragmentController.RenderContent(_adminPanelContentFragmentId, new NameValueCollection
            {
                {"jsonapi", apiJson},
                {"plugintype", $"{plugin.GetType().FullName}, {plugin.GetType().Assembly.GetName().Name}"}
            });
        }
        #endregion

        #region ISocket Members
        public string SocketName
        {
            get { return "transcoder"; }
        }

        /// <summary>
        /// The transcoding service keeps the socket controller; this plugin does not use it
        /// directly.
        /// </summary>
        public void SetController(ISocketController controller)
        {
            _transcodingService.RegisterSocketController(controller);
        }
        #endregion
    }
}
