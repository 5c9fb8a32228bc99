using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Azure.Messaging.ServiceBus;
using Azure.Messaging.ServiceBus.Administration;
using Valbeto.Evolution.Extensibility.Api.Version1;
using Valbeto.Evolution.Extensibility.Sockets.Version2;
using AzureServiceBusClient = Azure.Messaging.ServiceBus.ServiceBusClient;

namespace Valbeto.Evolution.ServiceBus
{
    /// <summary>
    /// One process's connection to a topic: its own subscription receives every message on the
    /// topic, and sends go out in batches. Connection events pass through a MessageBusController,
    /// whose callbacks drive the MessageBusOrchestrator and the platform's controller, one at a
    /// time and in order.
    /// </summary>
    internal class ServiceBusClient : IServiceBusClient
    {
        /// <summary>How long one receive call waits for a message before it returns none.</summary>
        private static readonly TimeSpan ReceiveWaitTime = TimeSpan.FromSeconds(5);
        /// <summary>The wait before reconnecting after a fault.</summary>
        private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(2);
        /// <summary>How long Dispose waits for receiving to stop and the last callbacks to run.</summary>
        private static readonly TimeSpan DisposeTimeout = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Each process has its own subscription, so one left by a stopped process is deleted once
        /// nothing has received from it for this long.
        /// </summary>
        private static readonly TimeSpan SubscriptionAutoDeleteOnIdle = TimeSpan.FromMinutes(5);

        private readonly string _connectionString;
        private readonly string _topicName;
        private readonly string _subscriptionName;
        private readonly int _prefetch;
        private readonly IExceptions _exceptions;
        private readonly AzureServiceBusClient _client;
        private readonly ServiceBusSender _sender;
        private readonly BatchedQueue _batchedQueue;
        private readonly MessageBusOrchestrator _orchestrator;
        private readonly TaskQueue _callbacks = new TaskQueue();
        private readonly CancellationTokenSource _disconnect = new CancellationTokenSource();
        private MessageBusController _messageBusController;
        private Task _receiving;
        private bool _disposed;

        public ServiceBusClient(string connectionString, string topicName, string subscriptionName, int batchInterval, int prefetch, IExceptions exceptions, IEventLog eventLog)
        {
            _connectionString = connectionString;
            _topicName = topicName;
            _subscriptionName = subscriptionName;
            _prefetch = prefetch;
            _exceptions = exceptions;
            _client = new AzureServiceBusClient(connectionString);
            _sender = _client.CreateSender(topicName);
            _batchedQueue = new BatchedQueue(TimeSpan.FromMilliseconds(batchInterval), SendAsync);
            _orchestrator = new MessageBusOrchestrator(topicName, subscriptionName, AzureServiceBusServiceLocator.Services.Get<IUnsafeApis>(), eventLog);
        }

        /// <summary>
        /// Receives until the token is cancelled or the client is disposed, reconnecting after each
        /// fault.
        /// </summary>
        public Task ConnectAsync(IMessageBusController messageBusController, CancellationToken cancellationToken)
        {
            _messageBusController = new MessageBusController(
                () =>
                {
                    _orchestrator.Connecting();
                    messageBusController?.Connecting();
                },
                () =>
                {
                    _orchestrator.Connected();
                    messageBusController?.Connected();
                },
                () =>
                {
                    _orchestrator.Disconnecting();
                    messageBusController?.Disconnecting();
                },
                () =>
                {
                    _orchestrator.Disconnected();
                    messageBusController?.Disconnected();
                },
                data => _orchestrator.Received(data, received => messageBusController?.Received(received)),
                ex =>
                {
                    _orchestrator.Faulted(ex);
                    messageBusController?.Faulted(ex);
                });

            var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _disconnect.Token);
            _receiving = ReceiveAsync(linked.Token);
            return _receiving;
        }

        public Task PublishAsync(string data, CancellationToken cancellationToken)
        {
            return _batchedQueue.EnqueueAsync(Encoding.UTF8.GetBytes(data));
        }

        /// <summary>
        /// Stops sending and receiving, then reports Disconnecting, closes the connection and
        /// reports Disconnected.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;

            _batchedQueue.Dispose();
            _disconnect.Cancel();
            TaskHelper.RunSync(async cancellationToken =>
            {
                await (_receiving ?? Task.CompletedTask).ConfigureAwait(false);
                await Signal(controller => controller.Disconnecting()).ConfigureAwait(false);
                await _client.DisposeAsync().ConfigureAwait(false);
                await Signal(controller => controller.Disconnected()).ConfigureAwait(false);
                return true;
            }, DisposeTimeout);
            _orchestrator.Dispose();
        }

        private async Task ReceiveAsync(CancellationToken cancellationToken)
        {
            // Only the first exception of an outage is logged; every failed attempt is reported as
            // a fault, which advances the orchestrator's outage timer.
            var faulted = false;
            while (!cancellationToken.IsCancellationRequested)
            {
                ServiceBusReceiver receiver = null;
                try
                {
                    Signal(controller => controller.Connecting());
                    await EnsureSubscriptionAsync(cancellationToken).ConfigureAwait(false);
                    receiver = _client.CreateReceiver(_topicName, _subscriptionName, new ServiceBusReceiverOptions
                    {
                        PrefetchCount = _prefetch,
                        ReceiveMode = ServiceBusReceiveMode.ReceiveAndDelete
                    });
                    Signal(controller => controller.Connected());
                    faulted = false;

                    while (true)
                    {
                        var messages = await receiver.ReceiveMessagesAsync(Math.Max(_prefetch, 1), ReceiveWaitTime, cancellationToken).ConfigureAwait(false);
                        foreach (var message in messages)
                        {
                            var data = message.Body.ToString();
                            Signal(controller => controller.Received(data));
                        }
                    }
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    if (!faulted)
                    {
                        _exceptions?.Log(ex);
                    }
                    faulted = true;
                    Signal(controller => controller.Faulted(ex));
                }
                finally
                {
                    if (receiver != null)
                    {
                        await receiver.CloseAsync().ConfigureAwait(false);
                    }
                }

                try
                {
                    await Task.Delay(RetryDelay, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        /// <summary>Creates the topic and this process's subscription when they are missing.</summary>
        private async Task EnsureSubscriptionAsync(CancellationToken cancellationToken)
        {
            var administration = new ServiceBusAdministrationClient(_connectionString);
            if (!(await administration.TopicExistsAsync(_topicName, cancellationToken).ConfigureAwait(false)).Value)
            {
                await administration.CreateTopicAsync(_topicName, cancellationToken).ConfigureAwait(false);
            }
            if (!(await administration.SubscriptionExistsAsync(_topicName, _subscriptionName, cancellationToken).ConfigureAwait(false)).Value)
            {
                await administration.CreateSubscriptionAsync(new CreateSubscriptionOptions(_topicName, _subscriptionName)
                {
                    AutoDeleteOnIdle = SubscriptionAutoDeleteOnIdle
                }, cancellationToken).ConfigureAwait(false);
            }
        }

        private Task SendAsync(IList<byte[]> batch, CancellationToken cancellationToken)
        {
            return _sender.SendMessagesAsync(batch.Select(data => new ServiceBusMessage(new BinaryData(data))), cancellationToken);
        }

        /// <summary>
        /// Queues a call on the controller behind the earlier ones. A callback that throws is
        /// logged, so the queue keeps running.
        /// </summary>
        private Task Signal(Action<MessageBusController> call)
        {
            return _callbacks.EnqueueAsync(() =>
            {
                try
                {
                    if (_messageBusController != null)
                    {
                        call(_messageBusController);
                    }
                }
                catch (Exception ex)
                {
                    _exceptions?.Log(ex);
                }
                return Task.CompletedTask;
            });
        }
    }
}
