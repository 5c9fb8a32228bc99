// Stand-in for Azure.Messaging.ServiceBus.Administration's ServiceBusAdministrationClient and the
// types its calls take and return: only the members the bus's client calls. A topic is a folder in
// the namespace folder, a subscription a folder in its topic (see ServiceBusNamespace.cs).
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Azure.Messaging.ServiceBus.Administration
{
    public class ServiceBusAdministrationClient
    {
        private readonly string _folder;

        public ServiceBusAdministrationClient(string connectionString)
        {
            _folder = ServiceBusNamespace.GetFolder(connectionString);
        }

        public virtual Task<Response<bool>> TopicExistsAsync(string name, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.FromResult<Response<bool>>(new ValueResponse<bool>(Directory.Exists(Path.Combine(_folder, name))));
        }

        /// <summary>
        /// Creating a topic that already exists simply succeeds in this stub, unlike the Azure
        /// client, which throws a ServiceBusException with reason MessagingEntityAlreadyExists; the
        /// returned properties are also empty here.
        /// </summary>
        public virtual Task<Response<TopicProperties>> CreateTopicAsync(string name, CancellationToken cancellationToken = default(CancellationToken))
        {
            Directory.CreateDirectory(Path.Combine(_folder, name));
            return Task.FromResult<Response<TopicProperties>>(new ValueResponse<TopicProperties>(new TopicProperties()));
        }

        public virtual Task<Response<bool>> SubscriptionExistsAsync(string topicName, string subscriptionName, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.FromResult<Response<bool>>(new ValueResponse<bool>(Directory.Exists(Path.Combine(_folder, topicName, subscriptionName))));
        }

        /// <summary>The topic must exist.</summary>
        public virtual Task<Response<SubscriptionProperties>> CreateSubscriptionAsync(CreateSubscriptionOptions options, CancellationToken cancellationToken = default(CancellationToken))
        {
            var topicFolder = Path.Combine(_folder, options.TopicName);
            // A missing topic gives a DirectoryNotFoundException in this stub, where the Azure
            // client throws a ServiceBusException with reason MessagingEntityNotFound.
            if (!Directory.Exists(topicFolder))
            {
                throw new DirectoryNotFoundException($"The topic '{topicFolder}' does not exist.");
            }
            var subscriptionFolder = Directory.CreateDirectory(Path.Combine(topicFolder, options.SubscriptionName)).FullName;
            if (options.AutoDeleteOnIdle != TimeSpan.MaxValue)
            {
                var marker = Path.Combine(subscriptionFolder, ServiceBusNamespace.IdleMarker);
                File.WriteAllText(marker + ".tmp", options.AutoDeleteOnIdle.Ticks.ToString());
                File.Move(marker + ".tmp", marker);
            }
            return Task.FromResult<Response<SubscriptionProperties>>(new ValueResponse<SubscriptionProperties>(new SubscriptionProperties()));
        }
    }

    public class CreateSubscriptionOptions
    {
        public CreateSubscriptionOptions(string topicName, string subscriptionName)
        {
            TopicName = topicName;
            SubscriptionName = subscriptionName;
        }

        public string TopicName { get; }

        public string SubscriptionName { get; }

        /// <summary>A subscription not received from for this long is deleted; never by default.</summary>
        public TimeSpan AutoDeleteOnIdle { get; set; } = TimeSpan.MaxValue;
    }

    public class TopicProperties
    {
        internal TopicProperties()
        {
        }
    }

    public class SubscriptionProperties
    {
        internal SubscriptionProperties()
        {
        }
    }
}
