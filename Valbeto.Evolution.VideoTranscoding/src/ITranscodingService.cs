/*
 * Reads metadata from a LocalFile within a timeout given in seconds, and transcodes a
 * TranscodingContext while passing progress to a TranscodingProcessContext callback. It cancels
 * work matching a CancelQuery and registers socket and notification controllers. Each async call
 * takes an optional cancellation token.
 */
using Valbeto.Evolution.Extensibility.Content.Version1;
using Valbeto.Evolution.Extensibility.Sockets.Version1;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Valbeto.Evolution.VideoTranscoding
{
	public interface ITranscodingService
	{
		Task<MetaData> ReadMetaDataAsync(LocalFile video, int timeoutSeconds, CancellationToken cancellationToken = default);
		Task<TranscodeResult> TranscodeAsync(TranscodingContext context, Action<TranscodingProcessContext> encodingProgress, CancellationToken cancellationToken = default);
		Task Cancel(CancelQuery cancelQuery, CancellationToken cancellationToken = default);
		void RegisterSocketController(ISocketController socketController);
		void RegisterNotificationController(INotificationController notificationController);
	}
}
