using System;
using System.Threading.Tasks;
using Microsoft.ServiceBus;
using Microsoft.ServiceBus.Messaging;

namespace SocketBus
{
	public class MessageConstants
	{
		public static readonly string ContentType = "application//valbeto-evolution-socketbus";
	}

	/// <summary>
	/// Wraps one topic and one subscription on it; the namespace manager is built eagerly, while
	/// the topic and subscription clients are created only on first use.
	/// </summary>
	public class ServiceBusTopicConnector : IDisposable
	{
		public string TopicName { get; }

		public string SubscriptionName { get; }

		private readonly TimeSpan _timeToLive = TimeSpan.FromMinutes(10);

		private readonly RetryPolicy _retryPolicy;
		private NamespaceManager _namespaceManager;

		private TopicClient _topicClient;
		private readonly object _topicInitalisationLock = new object();
		private SubscriptionClient _subscriptionClient;

		/// <summary>
		/// Static, so every connector in the process shares one random value from 0 to int.MaxValue
		/// - 1.
		/// </summary>
		private static readonly string _instanceIdentifier = new Random().Next(int.MaxValue).ToString();

		private readonly string _connectionString;

		public ServiceBusTopicConnector(string connectionString, string topicName, string subscriptionName)
		{
			TopicName = topicName;
			SubscriptionName = subscriptionName;
			_connectionString = connectionString;
			// Three retries with backoff between 0.1 and 30 seconds, shared by the namespace
			// manager and the topic client.
			_retryPolicy = new RetryExponential(
				TimeSpan.FromSeconds(0.1),
				TimeSpan.FromSeconds(30),
				retryCount: 3);

			_namespaceManager = NamespaceManager.CreateFromConnectionString(connectionString);
			_namespaceManager.Settings.RetryPolicy = _retryPolicy;
		}

		/// <summary>
		/// Creates the topic when it is missing and caches one client for it. A create that races
		/// another instance ends in MessagingEntityAlreadyExistsException, which is treated as
		/// success.
		/// </summary>
		private async Task<TopicClient> GetTopicClientAsync()
		{
			if (_topicClient == null)
			{
				// create the topic if it doesn't exist already
				if (!await _namespaceManager.TopicExistsAsync(TopicName).ConfigureAwait(false))
				{
					try
					{
						await _namespaceManager.CreateTopicAsync(new TopicDescription(TopicName)
						{
							DefaultMessageTimeToLive = _timeToLive, // how long messages stay in the down time window, namely the topic's subscribers
							EnableExpress = true,                   // this topic is allowed to use the low latency non-persisted storage
							EnablePartitioning = true,              // we enable topic partitioning for high availability,
							EnableBatchedOperations = true
						}).ConfigureAwait(false);
					}
					catch (MessagingEntityAlreadyExistsException e)
					{
						// no-op
					}
				}

				// create the topic client, once, when concurrent first calls get here together
				lock (_topicInitalisationLock)
				{
					if (_topicClient == null)
					{
						var topicClient = TopicClient.CreateFromConnectionString(_connectionString, TopicName);

						// set the client retry policy
						topicClient.RetryPolicy = _retryPolicy;
						_topicClient = topicClient;
					}
				}
			}

			// return the client
			return _topicClient;
		}

		/// <summary>
		/// Awaiting the topic client first ensures the topic exists before the subscription is
		/// created under it.
		/// </summary>
		public async Task Subscribe(Func<BrokeredMessage, Task> messageHandler)
		{
			await GetTopicClientAsync();

			// create the subscription if it doesn't exist already
			if (!await _namespaceManager.SubscriptionExistsAsync(TopicName, SubscriptionName).ConfigureAwait(false))
			{
				try
				{
					_namespaceManager.CreateSubscription(new SubscriptionDescription(TopicName, SubscriptionName)
					{
						DefaultMessageTimeToLive = _timeToLive, // how long messages stay in the down time window, namely the topic's subscribers
						AutoDeleteOnIdle = TimeSpan.FromMinutes(5)
					});
				}
				catch (MessagingEntityAlreadyExistsException e)
				{
					// no-op
				}
			}

			// create the subscription client
			_subscriptionClient = SubscriptionClient.CreateFromConnectionString(
				_connectionString,
				TopicName,
				SubscriptionName);

			// listen to the topic subscription
			_subscriptionClient.OnMessageAsync(messageHandler, new OnMessageOptions
			{
				AutoComplete = false,
				AutoRenewTimeout = TimeSpan.FromMinutes(1)
			});
		}

		/// <summary>
		/// The first call also creates the topic when it does not exist yet.
		/// </summary>
		public async Task Publish(BrokeredMessage message)
		{
			// get the client
			var client = await GetTopicClientAsync().ConfigureAwait(false);

			// send to the topic
			await client.SendAsync(message).ConfigureAwait(false);
		}

		/// <summary>
		/// Either client may still be null if Subscribe or Publish was never called.
		/// </summary>
		public void Dispose()
		{
			_subscriptionClient?.Close();
			_topicClient?.Close();
		}
	}
}
