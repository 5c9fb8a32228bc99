/*
 * Connects the application's message bus to Azure Service Bus through a plugin that the host
 * configures with Update, initializes and disposes. Initialize builds a client from two named
 * connection strings, a per-process subscription name and the configured batch interval and
 * prefetch count. It then connects that client in the background when the plugin manager raises
 * AfterInitialization, passing the controller stored by SetController. Publish hands outbound
 * strings to that client. BatchedQueue passes byte arrays to a callback in timed batches,
 * TaskHelper runs async work synchronously with an optional timeout, and TaskQueue chains async
 * work so each item starts after the previous one ends.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Azure.Messaging.ServiceBus;
using Valbeto.Evolution.Extensibility;
using Valbeto.Evolution.Extensibility.Api.Version1;
using Valbeto.Evolution.Extensibility.Configuration.Version1;
using Valbeto.Evolution.Extensibility.Sockets.Version2;
using Valbeto.Evolution.Extensibility.Version1;
using Valbeto.Evolution.Extensibility.Version2;

namespace Valbeto.Evolution.ServiceBus
{
    public class AzureServiceBusPlugin : IMessageBus, IPlugin, ISingletonPlugin, IConfigurablePlugin, IDisposable
    {
        /// <summary>
        /// Names of entries in the application's connectionStrings section; the topic is read
        /// through LoadConnectionString too, so it is stored as a connection string.
        /// </summary>
        private const string Config_Endpoint = "AzureServiceBus";
        private const string Config_Topic = "AzureServiceBusTopic";

        private IServiceBusClient _serviceBusClient;
        private IMessageBusController _messageBusController;
        /// <summary>
        /// These defaults match the fallbacks in Update and the DefaultValue of each configuration
        /// option.
        /// </summary>
        private int _batchInterval = 50;
        private int _prefetch = 20;

        public string Name => "Azure Message Bus";
        public string Description => "Enables communication across multiple app and job server nodes via the Azure Service Bus";

        public void Initialize()
        {
            // The batch interval and prefetch count are read at this point, so an Update after
            // Initialize does not change the client already built. A missing or blank connection
            // string throws from here.
            _serviceBusClient = new ServiceBusClient(
                LoadConnectionString(Config_Endpoint),
                LoadConnectionString(Config_Topic),
                GenerateSubscriptionName(),
                _batchInterval,
                _prefetch,
                Apis.Get<IExceptions>(),
                Apis.Get<IEventLog>());
            
            // Connecting waits for AfterInitialization and runs as background work, so Initialize
            // does not block on it; the controller passed is whatever SetController stored by the
            // time the handler runs.
            PluginManager.AfterInitialization += (sender, e) =>
            {
                TaskUtility.QueueBackgroundWorkItem(cancellationToken => _serviceBusClient.ConnectAsync(_messageBusController, cancellationToken));
            };
        }

        /// <summary>
        /// Reads the topic connection string on every access, so this throws the same configuration
        /// errors as Initialize when that entry is missing or blank.
        /// </summary>
        public string Identity => $"Azure Service Bus: {LoadConnectionString(Config_Topic)} / {GenerateSubscriptionName()}";

        public Task Publish(string data, CancellationToken cancellationToken)
        {
            // Before Initialize has created the client, this returns null rather than a task.
            return _serviceBusClient?.PublishAsync(data, cancellationToken);
        }

        public void SetController(IMessageBusController controller)
        {
            _messageBusController = controller;
        }

        public void Update(IPluginConfiguration configuration)
        {
            // A missing key falls back to the default. A present value is used as is: the 0 to 500
            // range is only a rule declared in ConfigurationOptions and is not checked here.
            _batchInterval = configuration.GetInt("batchInterval") ?? 50;
            _prefetch = configuration.GetInt("prefetch") ?? 20;
        }

        public PropertyGroup[] ConfigurationOptions =>
            new[]
            {
                new PropertyGroup
                {
                    Id = "options",
                    LabelText = "Options",
                    OrderNumber = 0,
                    Properties =
                    {
                        new Property
                        {
                            Id = "batchInterval",
                            LabelText = "Batch Interval",
                            DescriptionText = "Duration, in milliseconds, between batched outbound message sends. (default: 50)",
                            DataType = "Int",
                            OrderNumber = 0,
                            DefaultValue = "50",
                            Rules =
                            {
                                new PropertyRule { Name = "minmax", Options = { { "min", "0" }, { "max", "500" } } }
                            }
                        },
                        new Property
                        {
                            Id = "prefetch",
                            LabelText = "Prefetch Count",
                            DescriptionText = "Number of inbound messages to receive at a time. (default: 20)",
                            DataType = "Int",
                            OrderNumber = 0,
                            DefaultValue = "20",
                            Rules =
                            {
                                new PropertyRule { Name = "minmax", Options = { { "min", "0" }, { "max", "500" } } }
                            }
                        }
                    }
                }
            };


        public void Dispose()
        {
            // The client is null before Initialize, so disposing an uninitialized plugin does
            // nothing.
            _serviceBusClient?.Dispose();
        }

        private string LoadConnectionString(string name)
        {
            // A missing entry and an entry with a blank value give different messages, so the two
            // cases can be told apart.
            var connection = ConfigurationManager.ConnectionStrings[name];
            if (connection == null)
            {
                throw new ConfigurationErrorsException($"The '{name}' connection string is missing.");
            }
            var connectionString = connection.ConnectionString;
            if (String.IsNullOrWhiteSpace(connectionString))
            {
                throw new ConfigurationErrorsException($"The '{name}' connection string is empty.");
            }
            return connectionString;
        }

        private string GenerateSubscriptionName()
        {
            // Machine name plus process id gives each process on each node its own subscription;
            // machine WEB01 running process 4312 gives "WEB01_4312". The Process object is
            // disposed once its id is read.
            using (var process = Process.GetCurrentProcess())
            {
                return $"{Environment.MachineName}_{process.Id}";
            }
        }
    }

    /// <summary>
    /// The connect and publish operations the plugin calls on its client, which it also disposes.
    /// </summary>
    internal interface IServiceBusClient : IDisposable
    {
        Task ConnectAsync(IMessageBusController messageBusController, CancellationToken cancellationToken);
        Task PublishAsync(string data, CancellationToken cancellationToken);
    }

    /// <summary>
    /// Collects byte arrays and passes them to a callback in batches on a repeating timer; each
    /// caller's task completes when its batch has been processed, or faults with the callback's
    /// exception.
    /// </summary>
    internal class BatchedQueue : IDisposable
    {
        private readonly ConcurrentQueue<QueuedItem> _queue;
        private readonly System.Timers.Timer _timer;
        private readonly Func<IList<byte[]>, CancellationToken, Task> _onProcessBatch;

        public BatchedQueue(TimeSpan batchInterval, Func<IList<byte[]>, CancellationToken, Task> onProcessBatch)
        {
            _onProcessBatch = onProcessBatch;
            _queue = new ConcurrentQueue<QueuedItem>();
            // A System.Timers.Timer repeats by default and raises Elapsed on a thread-pool thread;
            // with a 50 ms interval the queue is drained up to twenty times a second.
            _timer = new System.Timers.Timer(batchInterval.TotalMilliseconds);
            _timer.Elapsed += async (sender, e) =>
            {
                await DequeueAsync(default(CancellationToken)).ConfigureAwait(false);
            };
            _timer.Enabled = true;
        }

        public Task EnqueueAsync(byte[] data)
        {
            // Dispose turns the timer off, so Enabled also serves as the disposed flag.
            if (!_timer.Enabled)
            {
                throw new ObjectDisposedException("Cannot enqueue disposed queue.");
            }
            var completionSource = new TaskCompletionSource<bool>();
            _queue.Enqueue(new QueuedItem
            {
                Data = data,
                CompletionSource = completionSource
            });
            return completionSource.Task;
        }

        public void Dispose()
        {
            if (_timer != null)
            {
                _timer.Stop();
                _timer.Enabled = false;
            }
            // Items still queued are never sent; their callers see the send canceled.
            while (_queue.TryDequeue(out var item))
            {
                item.CompletionSource?.TrySetCanceled();
            }
        }

        private async Task DequeueAsync(CancellationToken cancellationToken)
        {
            if (_queue.Count > 0)
            {
                // The count is taken first, so items that arrive while draining wait for the next
                // tick. For example, with 3 items queued and 2 more arriving mid-drain, this batch
                // sends 3 and the next tick sends 2.
                var dequeueCount = _queue.Count;
                var dequeuedItems = new List<QueuedItem>();
                var completionSources = new List<TaskCompletionSource<bool>>();
                for(var i = 0; i < dequeueCount; i++)
                {
                    // TryDequeue can fail if another drain or Dispose took items first; the batch
                    // then holds only what was taken.
                    if (!_queue.TryDequeue(out var next))
                    {
                        break;
                    }
                    dequeuedItems.Add(next);
                    if (next.CompletionSource != null)
                    {
                        completionSources.Add(next.CompletionSource);
                    }
                }
                if (dequeuedItems.Count > 0)
                {
                    try
                    {
                        // A single callback call receives every payload in enqueue order, and all
                        // waiters in the batch get the same outcome.
                        await _onProcessBatch(dequeuedItems.Select(m => m.Data).ToArray(), cancellationToken).ConfigureAwait(false);
                        completionSources?.ForEach(t => t.SetResult(true));
                    }
                    catch (Exception ex)
                    {
                        completionSources?.ForEach(t => t.SetException(ex));
                    }
                }
            }
        }

        /// <summary>
        /// Pairs a payload with the source completed when its batch is processed.
        /// </summary>
        private class QueuedItem
        {
            public byte[] Data { get; set; }

            public TaskCompletionSource<bool> CompletionSource { get; set; }
        }
    }

    public static class TaskHelper
    {
        private static readonly TaskFactory _taskFactory;

        static TaskHelper()
        {
            // Using the default scheduler keeps the started work off the caller's synchronization
            // context, where blocking on GetResult could otherwise deadlock.
            _taskFactory = new TaskFactory(CancellationToken.None,
                                           TaskCreationOptions.None,
                                           TaskContinuationOptions.None,
                                           TaskScheduler.Default);
        }

        /// <summary>
        /// Blocks the caller until func finishes. Without a timeout, the caller's token is passed
        /// straight to func.
        /// </summary>
        public static T RunSync<T>(Func<CancellationToken, Task<T>> func, TimeSpan? timeout = null, CancellationToken cancellationToken = default)
        {
            if (!timeout.HasValue)
            { 
                return _taskFactory
                    .StartNew(() => func(cancellationToken), cancellationToken)
                    .Unwrap()
                    .GetAwaiter()
                    .GetResult();
            }

            // With a timeout, func's token is canceled when either the timeout elapses or the
            // caller cancels. If func has not finished by then, default(T) is returned: a 2 s
            // timeout on work taking 5 s returns default(T) after about 2 s, which is null for a
            // reference type or 0 for int.
            using (var timeoutCancellationTokenSource = new CancellationTokenSource(timeout.Value))
            {
                using (var linkedCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(timeoutCancellationTokenSource.Token, cancellationToken))
                {
                    return _taskFactory
                        .StartNew(() => func(linkedCancellationTokenSource.Token).TimeoutAsync(timeout.Value, linkedCancellationTokenSource.Token))
                        .Unwrap()
                        .GetAwaiter()
                        .GetResult();
                }
            }
        }

        /// <summary>
        /// Races the task against a delay. If the delay ends first, by elapsing or by cancellation,
        /// this returns default(T) and leaves the task running. The task's exception propagates
        /// only when the task wins the race.
        /// </summary>
        public static async Task<T> TimeoutAsync<T>(this Task<T> task, TimeSpan timeout, CancellationToken cancellationToken)
        {
            using (var dependentCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                if (await Task.WhenAny(task, Task.Delay(timeout, dependentCancellationTokenSource.Token)).ConfigureAwait(false) == task)
                {
                    // Cancels the pending delay so its timer is released once the task has won.
                    dependentCancellationTokenSource.Cancel();
                    return await task.ConfigureAwait(false);
                }
                return default(T);
            }
        }
    }

    /// <summary>
    /// Runs async work one after another per instance: each call's function starts only after the
    /// task returned by the previous call has ended.
    /// </summary>
    internal class TaskQueue
    {
        /// <summary>
        /// The lock object is static, so all instances share it, though each instance keeps its own
        /// chain.
        /// </summary>
        private static readonly object _lockObj = new object();
        private Task _lastQueuedTask = Task.CompletedTask;

        public Task EnqueueAsync(Func<Task> taskFunc)
        {
            lock (_lockObj)
            {
                // taskFunc runs once the previous task has ended, whether it completed, faulted or
                // was canceled, so one failed task does not stop the ones queued after it.
                var resultTask = _lastQueuedTask.ContinueWith(_ => taskFunc()).Unwrap();
                // Storing the unwrapped task makes the next function wait until this function's
                // returned task has finished, not merely until it has started.
                _lastQueuedTask = resultTask;
                return resultTask;
            }
        }
    }
}
