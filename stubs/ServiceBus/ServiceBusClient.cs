// Stand-in for Azure.Messaging.ServiceBus's ServiceBusClient, ServiceBusSender, ServiceBusReceiver
// and their options and messages: only the members the bus's client calls. Sending writes one file
// per message into every subscription folder of the topic; receiving polls the subscription folder
// and deletes what it takes (see ServiceBusNamespace.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Azure.Messaging.ServiceBus
{
    public class ServiceBusClient
    {
        private readonly string _folder;

        public ServiceBusClient(string connectionString)
        {
            _folder = ServiceBusNamespace.GetFolder(connectionString);
        }

        internal bool IsClosed { get; private set; }

        public virtual ServiceBusSender CreateSender(string queueOrTopicName)
        {
            return new ServiceBusSender(this, Path.Combine(_folder, queueOrTopicName));
        }

        public virtual ServiceBusReceiver CreateReceiver(string topicName, string subscriptionName, ServiceBusReceiverOptions options)
        {
            return new ServiceBusReceiver(this, Path.Combine(_folder, topicName, subscriptionName), options ?? new ServiceBusReceiverOptions());
        }

        /// <summary>Closes the senders and receivers it created.</summary>
        public virtual ValueTask DisposeAsync()
        {
            IsClosed = true;
            return default(ValueTask);
        }
    }

    public class ServiceBusSender
    {
        private static long _sequence;
        private readonly ServiceBusClient _client;
        private readonly string _topicFolder;
        private bool _closed;

        internal ServiceBusSender(ServiceBusClient client, string topicFolder)
        {
            _client = client;
            _topicFolder = topicFolder;
        }

        /// <summary>
        /// Writes each message into every subscription folder of the topic, under a name that
        /// sorts in sending order; a subscription idle past its AutoDeleteOnIdle is deleted instead.
        /// </summary>
        public virtual Task SendMessagesAsync(IEnumerable<ServiceBusMessage> messages, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (_closed || _client.IsClosed)
            {
                throw new ObjectDisposedException(nameof(ServiceBusSender));
            }
            // A missing topic gives a DirectoryNotFoundException here, where the Azure sender
            // throws a ServiceBusException with reason MessagingEntityNotFound.
            if (!Directory.Exists(_topicFolder))
            {
                throw new DirectoryNotFoundException($"The topic '{_topicFolder}' does not exist.");
            }
            var bodies = messages.Select(message => message.Body.ToArray()).ToList();
            foreach (var subscriptionFolder in Directory.GetDirectories(_topicFolder))
            {
                var marker = Path.Combine(subscriptionFolder, ServiceBusNamespace.IdleMarker);
                try
                {
                    // This stub removes an idle subscription only when a message is sent to its
                    // topic, whereas Service Bus deletes it on its own once the idle time passes.
                    // The idle time is counted from the marker's last write time, which each Fetch
                    // refreshes.
                    if (File.Exists(marker) && DateTime.UtcNow - File.GetLastWriteTimeUtc(marker) > TimeSpan.FromTicks(long.Parse(File.ReadAllText(marker))))
                    {
                        Directory.Delete(subscriptionFolder, true);
                        continue;
                    }
                    foreach (var body in bodies)
                    {
                        var name = $"{DateTime.UtcNow.Ticks:D19}-{Interlocked.Increment(ref _sequence):D10}-{Guid.NewGuid():N}";
                        var temporary = Path.Combine(subscriptionFolder, "." + name + ".tmp");
                        File.WriteAllBytes(temporary, body);
                        File.Move(temporary, Path.Combine(subscriptionFolder, name + ".msg"));
                    }
                }
                catch (DirectoryNotFoundException)
                {
                    // The subscription was deleted meanwhile.
                }
            }
            return Task.CompletedTask;
        }

        public virtual Task CloseAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            _closed = true;
            return Task.CompletedTask;
        }
    }

    public class ServiceBusReceiver
    {
        private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(25);
        private readonly ServiceBusClient _client;
        private readonly string _subscriptionFolder;
        private readonly ServiceBusReceiverOptions _options;
        private readonly Queue<ServiceBusReceivedMessage> _prefetched = new Queue<ServiceBusReceivedMessage>();
        private bool _closed;

        internal ServiceBusReceiver(ServiceBusClient client, string subscriptionFolder, ServiceBusReceiverOptions options)
        {
            _client = client;
            _subscriptionFolder = subscriptionFolder;
            _options = options;
        }

        /// <summary>
        /// Polls the subscription folder until a message is there or maxWaitTime has passed (then
        /// returns none). Each poll takes and deletes up to the larger of maxMessages and the
        /// prefetch count, oldest first; what is not returned yet is kept for the next call.
        /// </summary>
        public virtual async Task<IReadOnlyList<ServiceBusReceivedMessage>> ReceiveMessagesAsync(int maxMessages, TimeSpan? maxWaitTime = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Azure rejects a maxMessages below one with an ArgumentOutOfRangeException. This stub
            // accepts it: with zero it returns an empty list, after possibly moving up to the
            // prefetch count of files into the queue.
            var deadline = DateTime.UtcNow + (maxWaitTime ?? TimeSpan.FromMinutes(1));
            while (true)
            {
                if (_closed || _client.IsClosed)
                {
                    throw new ObjectDisposedException(nameof(ServiceBusReceiver));
                }
                if (_prefetched.Count == 0)
                {
                    Fetch(Math.Max(maxMessages, _options.PrefetchCount));
                }
                if (_prefetched.Count > 0 || DateTime.UtcNow >= deadline)
                {
                    var messages = new List<ServiceBusReceivedMessage>();
                    while (messages.Count < maxMessages && _prefetched.Count > 0)
                    {
                        messages.Add(_prefetched.Dequeue());
                    }
                    return messages;
                }
                await Task.Delay(PollInterval, cancellationToken).ConfigureAwait(false);
            }
        }

        public virtual Task CloseAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            _closed = true;
            return Task.CompletedTask;
        }

        private void Fetch(int count)
        {
            if (!Directory.Exists(_subscriptionFolder))
            {
                throw new DirectoryNotFoundException($"The subscription '{_subscriptionFolder}' does not exist.");
            }
            var marker = Path.Combine(_subscriptionFolder, ServiceBusNamespace.IdleMarker);
            if (File.Exists(marker))
            {
                File.SetLastWriteTimeUtc(marker, DateTime.UtcNow);
            }
            foreach (var file in Directory.GetFiles(_subscriptionFolder, ServiceBusNamespace.MessagePattern).OrderBy(f => f, StringComparer.Ordinal).Take(count))
            {
                var body = File.ReadAllBytes(file);
                File.Delete(file);
                _prefetched.Enqueue(new ServiceBusReceivedMessage(new BinaryData(body)));
            }
        }
    }

    public class ServiceBusReceiverOptions
    {
        public int PrefetchCount { get; set; }

        /// <summary>Only ReceiveAndDelete is stood in for.</summary>
        public ServiceBusReceiveMode ReceiveMode { get; set; } = ServiceBusReceiveMode.ReceiveAndDelete;
    }

    public enum ServiceBusReceiveMode
    {
        ReceiveAndDelete = 1
    }

    public class ServiceBusMessage
    {
        public ServiceBusMessage(BinaryData body)
        {
            Body = body;
        }

        public BinaryData Body { get; }
    }

    public class ServiceBusReceivedMessage
    {
        internal ServiceBusReceivedMessage(BinaryData body)
        {
            Body = body;
        }

        public BinaryData Body { get; }
    }
}
