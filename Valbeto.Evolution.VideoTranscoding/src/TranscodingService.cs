/*
 * Reads a video's metadata and runs every available transcoder in turn on one local input, adding
 * each output to the context. While a run is under way it listens on the socket message bus for
 * "cancel" messages. When a message names the same store key, path and file name as the run's
 * video, it stops the transcoders and marks the run canceled. Cancel publishes such messages, so
 * any holder of the bus can stop a run. RegisterSocketController supplies the bus that both
 * TranscodeAsync and Cancel use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Valbeto.Evolution.Extensibility.Content.Version1;
using Valbeto.Evolution.Extensibility.Sockets.Version1;
using Valbeto.Evolution.Extensibility.Storage.Version1;
using Valbeto.Evolution.Extensibility.Version1;
using Valbeto.Evolution.VideoTranscoding;

namespace Valbeto.Evolution.VideoTranscoding
{
    public class TranscodingService : ITranscodingService
    {
        ILoggingService _loggingService;
        ITranscoderRegistrar _transcoderRegistrar;

        static readonly string MESSAGE_CANCEL = "cancel";

        ISocketController _socketController;
        INotificationController _notificationController;

        public TranscodingService(
            ITranscoderRegistrar transcoderRegistrar,
            ILoggingService loggingService
            )
        {
            _transcoderRegistrar = transcoderRegistrar;
            _loggingService = loggingService;
        }

        public async Task<MetaData> ReadMetaDataAsync(
            LocalFile sourceVideo, 
            int timeoutSeconds,
            CancellationToken cancellationToken = default(CancellationToken)
            )
        {
            // Reading FilePath here may first write a stream-backed input to a temporary file.
            var result = await MetaData.GetAsync(
                sourceVideo.FilePath,
                timeoutSeconds,
                cancellationToken
            ).ConfigureAwait(false);

            // Without a frame size, for example for audio alone or output ffmpeg could not read,
            // the video can't be scaled, so it is rejected here.
            if (result?.Dimensions == null)
            {
                throw new Exception($"Could not process the source video: {sourceVideo.FileName}.  This can be caused by an unknown format or corrupt source video file or by a missing or misconfigured installation of the transcoder and its 'ffmpeg' deployment.");
            }

            return result;
        }

        public async Task<TranscodeResult> TranscodeAsync(
            TranscodingContext context,
            Action<TranscodingProcessContext> encodingProgress,
            CancellationToken cancellationToken = default(CancellationToken)
            )
        {
            string inputPath = context.Input.FilePath;
            int completedPasses = 0;
            // The outputs go beside the input under one random name; GetRandomFileName gives e.g.
            // "ab12cd34.x3z", and ChangeExtension below swaps its extension, giving "ab12cd34.mp4"
            // for the MP4 pass.
            string outputPathBase = Path.Combine(
                new FileInfo(inputPath).Directory.FullName,
                Path.GetRandomFileName()
            );

            var transcoders = _transcoderRegistrar.GetAvailable();

            // Only these passes count towards progress; the query is run again at each Count call.
            var nonImageTranscoders = transcoders.Where(t => t.IsImage == false);
            
            var userInterrupted = false;
            var result = new TranscodeResult();

            EventHandler<BusMessageReceivedEventArgs> handler = null;

            // The handler unsubscribes itself once a cancel for this video arrives; other
            // messages leave it listening.
            handler = (sender, e) =>
            {
                if (e.MessageName != MESSAGE_CANCEL) return;

                var cancelquery = ParseCancellationQuery(e.MessageData);

                if (cancelquery == null) return;

                // All three parts must match, so a cancel for another video on the same bus is
                // ignored.
                if (cancelquery.FileStoreKey == context?.Video?.FileStoreKey
                    && cancelquery.Path == context?.Video?.Path
                    && cancelquery.FileName == context?.Video?.FileName)
                {
                    (_socketController?.MessageBus).Received -= handler;

                    foreach (var transcoder in transcoders)
                    {
                        transcoder?.ForceExit();
                    }

                    result.Status = TranscodeResultStatus.UserCanceled;
                    userInterrupted = true;
                }
            };

            (_socketController?.MessageBus).Received += handler;

            foreach (var transcoder in transcoders)
            {
                // userInterrupted is set from the bus handler while a pass may be running, so it
                // is checked again before and after each await.
                if (userInterrupted) break;

                if (cancellationToken.IsCancellationRequested) break;

                var outputPath = Path.ChangeExtension(outputPathBase, transcoder.Extension);

                if (userInterrupted) break;
                _loggingService.Info($"Began transcoding {transcoder.Extension.ToUpperInvariant()} version of video.", context.Video);

                try
                {
                    if (userInterrupted) break;

                    await transcoder.TranscodeAsync(
                        inputPath,
                        outputPath,
                        context.MetaData,
                        context.Configuration,
                        (transcodingEventArgs) => {
                            // Each non-image pass gets an equal share: with two such transcoders
                            // and one pass done, a report of 0.5 gives 0.5 / 2 + 1 / 2 = 0.75.
                            var completeRatio = (transcodingEventArgs.PercentComplete / nonImageTranscoders.Count()) + (((double)completedPasses) / nonImageTranscoders.Count());

                            encodingProgress(
                                new TranscodingProcessContext()
                                {
                                    PercentComplete = completeRatio,
                                    CurrentTask = transcoder.Extension
                                }
                            );
                        },
                        cancellationToken
                    ).ConfigureAwait(false);

                    if (userInterrupted) break;

                    // Image passes don't count, matching the divisor of the progress formula.
                    if (transcoder.IsImage == false) completedPasses++;

                    // A path-backed LocalFile deletes its file when disposed, so the context's
                    // owner decides how long the output lasts.
                    context.AddOrUpdateOutput(transcoder.Extension, new LocalFile(outputPath));

                    _loggingService.Info($"Completed transcoding {transcoder.Extension.ToUpperInvariant()} version of video.", context.Video);

                    // A timeout of an earlier pass stays the result.
                    if (result.Status != TranscodeResultStatus.Timeout) result.Status = TranscodeResultStatus.Complete;
                }
                catch (Exception ee)
                {
                    // A timeout or a cancellation ends only this pass: the status is noted and the
                    // loop goes on, though after a cancellation the token check then stops it; any
                    // other error unsubscribes the handler and is thrown to the caller.
                    if (ee is RunnerTimeoutException)
                    {
                        result.Status = TranscodeResultStatus.Timeout;
                    }
                    else if (ee is OperationCanceledException)
                    {
                        result.Status = TranscodeResultStatus.JobCanceled;
                    }
                    else
                    {
                        result.Status = TranscodeResultStatus.Error;
                        result.Exception = ee;

                        (_socketController?.MessageBus).Received -= handler;
                        throw ee;
                    }

                    // ForceExit is called on the failed transcoder before the next pass starts.
                    transcoder?.ForceExit();
                }

            }

            (_socketController?.MessageBus).Received -= handler;

            // If no pass ran, Status keeps its default value.
            return result;
        }

        public Task Cancel(CancelQuery cancelQuery, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Published under the same message name the handlers in TranscodeAsync listen for.
            return _socketController?.MessageBus?.PublishAsync(
                MESSAGE_CANCEL,
                SerializeCancellationQuery(cancelQuery),
                cancellationToken
            );
        }

        public void RegisterSocketController(ISocketController socketController)
        {
            _socketController = socketController;
        }

        public void RegisterNotificationController(INotificationController notificationController)
        {
            _notificationController = notificationController;
        }

        string SerializeCancellationQuery(CancelQuery cancelQuery)
        {
            if (cancelQuery == null) return null;

            // using basic formatting here since there may not be
            // a json serializer available to both hosted jobs and sockets

            var dict = new Dictionary<string, string>
            {
                { "FileStoreKey", cancelQuery.FileStoreKey },
                { "Path", cancelQuery.Path },
                { "FileName", cancelQuery.FileName }
            };

            // Values are URL-encoded, so "&" or "=" inside them can't break the split; a Path of
            // "videos/2" is written as "Path=videos%2f2".
            return string.Join("&", dict.Select(p => $"{p.Key}={System.Web.HttpUtility.UrlEncode(p.Value)}").ToArray());
        }

        CancelQuery ParseCancellationQuery(string serialized)
        {
            if (string.IsNullOrEmpty(serialized)) return null;

            // The first part of each pair is the key and the last, decoded, is the value; a
            // repeated key makes ToDictionary throw, and a missing one makes the indexer below
            // throw.
            var dict = serialized.Split('&')
                .Select(p => p?.Split('='))
                .ToDictionary(p => p?.FirstOrDefault(), p => System.Web.HttpUtility.UrlDecode(p?.LastOrDefault()));

            return new CancelQuery()
            {
                FileStoreKey = dict["FileStoreKey"],
                Path = dict["Path"],
                FileName = dict["FileName"]
            };
        }
    }
}
