/*
 * A recurring job that, on its default 30-second schedule, takes up to 20 videos awaiting
 * conversion and transcodes them one by one. For each video it checks the configuration and the
 * stored status, copies the original file into a LocalFile and reads its metadata. It then builds
 * a TranscodingContext and runs the transcoding service while a timer saves progress every second.
 * The outputs are stored through the file service. The video's status goes from NotConverted to
 * Converting, then to Converted, Error or Timeout, or back to NotConverted on cancellation, and
 * each change is saved through the data service.
 */
using System;
using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;
using Valbeto.Evolution.Extensibility.Jobs.Version1;
using Valbeto.Evolution.Extensibility.Storage.Version1;
using Valbeto.Evolution.Extensibility.Version1;

namespace Valbeto.Evolution.VideoTranscoding
{
    public class TranscodingJob : IRecurringEvolutionJobPlugin
    {
        private readonly IDataService _dataService;
        private readonly IFileService _fileService;
        private readonly ITranscodingService _transcodingService;
        private readonly ILoggingService _loggingService;
        private readonly IConfigurationService _configurationService;
        private readonly INotificationService _notificationService;

        #region IPlugin 
        public string Name
        {
            get { return "Video Transcoder Job"; }
        }

        public string Description
        {
            get { return "Transcodes uploaded videos to HTML5 video compatible formats"; }
        }

        public void Initialize()
        {}
        #endregion

        public TranscodingJob(
            IDataService dataService,
            IFileService fileService,
            ITranscodingService transcodingService,
            ILoggingService loggingService,
            IConfigurationService configurationService,
            INotificationService notificationService)
        {
            _dataService = dataService;
            _fileService = fileService;
            _transcodingService = transcodingService;
            _loggingService = loggingService;
            _configurationService = configurationService;
            _notificationService = notificationService;
        }

        /// <summary>
        /// Resolves all six services from ServiceLocator and passes them to the main constructor.
        /// </summary>
        public TranscodingJob()
            : this(ServiceLocator.Services.Get<IDataService>(),
                ServiceLocator.Services.Get<IFileService>(),
                ServiceLocator.Services.Get<ITranscodingService>(),
                ServiceLocator.Services.Get<ILoggingService>(),
                ServiceLocator.Services.Get<IConfigurationService>(),
                ServiceLocator.Services.Get<INotificationService>())
        {}

        #region IEvolutionJob 

        public Guid JobTypeId
        {
            get { return Guid.Parse("560aad1c-330c-43c8-b4c6-44f9c43b3856"); }
        }

        public JobSchedule DefaultSchedule
        {
            get { return JobSchedule.EverySeconds(30); }
        }

        public JobContext SupportedContext
        {
            get { return JobContext.Service; }
        }

        public ITranscoderRegistrar TranscoderRegistrar { get; }

        public void Execute(JobData data)
        {
            // Takes the first page of up to 20 NotConverted videos from offset 0 in ascending
            // order. Any further videos wait for a later run.
            _dataService.List(FileStatus.NotConverted, 0, 20, SortOrder.Ascending).ForEach(video =>
            {
                // Each video is handed to ProcessVideo through TaskHelper.RunSync in turn.
                // ProcessVideo catches exceptions raised after the configuration is read, so a
                // failing video does not stop the rest of the batch.
                TaskHelper.RunSync(() => ProcessVideo(video, data));
            });
        }

        private async Task ProcessVideo(Video video, JobData data)
        {
            // The configuration is read for each video. Without one, the video is skipped
            // untouched and stays NotConverted, so it is listed again on the next run.
            var config = _configurationService.GetConfiguration();
            if (config == null)
                return;
            try
            {
                // Looks up or creates the stored record, and goes on only if the stored status is
                // still NotConverted.
                var savedVideo = _dataService.FindOrCreate(video);
                if (savedVideo == null || savedVideo.Status != FileStatus.NotConverted)
                    return;

                /****** Set up source for transcoding job ******/
                var source = _fileService.GetOriginalFile(video);
                // A null source gives null ?? 0 = 0, so missing files and empty files are both
                // marked Error by LogInvalidVideo.
                if ((source?.ContentLength ?? 0) == 0)
                {
                    LogInvalidVideo(video);
                    return;
                }

                // Converting is saved before the long work starts. The stored-status check above
                // then turns away this video on later runs.
                video.Status = FileStatus.Converting;
                _dataService.Update(video);
                _loggingService.Info("Began transcoding of video.", video);

                _loggingService.Info("Began gathering metadata on video.", video);
                // !!!!! Using keyword WILL cause file.Dispose method to be called !!!!!
                using (var localFile = new LocalFile(source.OpenReadStream(), source.FileName))
                {
                    //Get metadata
                    var meta = await _transcodingService.ReadMetaDataAsync(localFile, config.TranscodingTimeout, default(System.Threading.CancellationToken));
                    // !!!!! Using keyword WILL cause ctx.Dispose method to be called !!!!!
                    using (var context = new TranscodingContext(localFile, config, meta, video))
                    {
                        _loggingService.Info("Completed gathering metadata on video.", video);
                        //Save temporary transcoding metadata
                        video.Height = context.ScaledDimensions.Height;
                        video.Width = context.ScaledDimensions.Width;
                        // The stored bit rate is the sum of the configured maximums, for example
                        // 128 + 2000 = 2128, not a measured value.
                        video.BitRate = context.Configuration.MaxAudioBitrate + context.Configuration.MaxVideoBitrate;
                        _dataService.Update(video);

                        // The progress callback below changes only the in-memory video. This timer
                        // saves it every 1000 ms, so progress reaches the data store while
                        // transcoding runs.
                        var timer = new Timer(1000);
                        try
                        {
                            timer.Elapsed += (sender, e) => {_dataService.Update(video);};
                            timer.Enabled = true;
                            
                            //Begin transcoding, send file, progress, and cancellation token
                            var result =
                                await _transcodingService.TranscodeAsync(context,
                                    progress => { video.TranscodingProgress = Math.Round(progress.PercentComplete, 2); }, data.CancellationToken);

                            // Only the two cancel outcomes and Timeout return here. Any other
                            // status falls through to collecting outputs once the timer is
                            // disposed.
                            switch (result.Status)
                            {
                                // Job cancellation puts the video back to NotConverted, so a later
                                // run lists it again.
                                case TranscodeResultStatus.JobCanceled:
                                    video.Status = FileStatus.NotConverted;
                                    _dataService.Update(video);
                                    _loggingService.Info("Transcoding canceled by job service shutdown. Requeueing video for conversion.", video);
                                    return;

                                // User cancellation also goes back to NotConverted rather than to
                                // a final status.
                                case TranscodeResultStatus.UserCanceled:
                                    video.Status = FileStatus.NotConverted;
                                    _dataService.Update(video);
                                    _loggingService.Info("Transcoding canceled by user request.", video);
                                    return;

                                // Timeout is its own final status, so the video is not listed
                                // again as NotConverted.
                                case TranscodeResultStatus.Timeout:
                                    video.Status = FileStatus.Timeout;
                                    _dataService.Update(video);
                                    _loggingService.Info($"Transcoding canceled due to exceeding configured timeout of {config.TranscodingTimeout} seconds.", video);
                                    return;
                            }
                        }
                        finally
                        {
                            // The finally block stops the periodic saves on every path, including
                            // the early returns and exceptions.
                            timer?.Dispose();
                        }

                        // A snapshot of the outputs registered on the context. Their streams stay
                        // open until the context's using block ends, which is after they are
                        // stored below.
                        var results = context.Outputs;
                        // With no outputs the video is marked Error and no notification is raised.
                        if (results.Count > 0)
                        {
                            //Add all transcoded file results
                            foreach (var output in results)
                            {
                                // Each output stream is stored against the original source file
                                // under its lower-cased extension.
                                _fileService.AddUpdateTranscodedFile(
                                    source,
                                    output.Item2.Stream,
                                    output.Item1.ToLowerInvariant()
                                );
                            }

                            // Converted is saved only after every output is stored. An exception
                            // while storing goes to the catch below and marks the video Error.
                            video.Status = FileStatus.Converted;
                            _dataService.Update(video);
                        }
                        else
                        {
                            // With no outputs the run ends as Error, before the completion log and
                            // the notification.
                            video.Status = FileStatus.Error;
                            _dataService.Update(video);
                            return;
                        }

                        _loggingService.Info("Completed transcoding of video.", video);
                        // The notification is raised only on the success path.
                        _notificationService.RaiseNotification(video);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception after the configuration is read, including during metadata reading
                // or transcoding, marks the video Error. A video caught mid-run in Converting
                // therefore ends as Error, not requeued.
                video.Status = FileStatus.Error;
                _dataService.Update(video);

                _loggingService.Info("Failed to transcode video, exception logged.", video);
                _loggingService.Error(ex.Message, ex, video);
            }
        }

        /// <summary>
        /// Sets the video as Error type and logs the message.
        /// </summary>
        /// <param name="video"></param>
        /// <param name="ex"></param>
        private void LogInvalidVideo(Video video, Exception ex = null)
        {
            if (video != null)
            {
                // mark it as an error
                video.Status = FileStatus.Error;
                _dataService.Update(video);

                // The log entry carries no exception object or video context. Without an
                // exception, the message names the store key, path and file name of the file that
                // could not be found.
                _loggingService.Error(
                    ex == null
                        ? $"Can not find file : STORE '{video.FileStoreKey}', PATH '{video.Path}', FILE NAME '{video.FileName}'"
                        : ex.Message,
                    null,
                    null);
            }
        }

        #endregion
    }
}
