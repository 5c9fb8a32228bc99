/*
 * Tests the Azure Service Bus message-bus plugin against a namespace kept in a temporary folder
 * named by the connection string's Folder entry. The platform tests start a platform host or bare
 * ServiceBusClient instances. Through MessageBusRecorder and the platform log they check
 * connecting, publishing, faulting, recovering and the orchestrator's outage notification. The
 * helper tests need no bus: they cover settings parsing, the MessageBusController's callback
 * ordering, TaskHelper.RunSync's timeout and TaskQueue's ordering. WaitUntil in the helper class
 * is also used by the platform tests.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Valbeto.Evolution.Components.SystemNotifications;
using Valbeto.Evolution.Extensibility.Api.Version1;
using Valbeto.Evolution.Extensibility.Configuration.Version1;
using Valbeto.Evolution.Extensibility.Sockets.Version2;
using Valbeto.Evolution.Platform;
using Valbeto.Evolution.ServiceBus;
using Xunit;

namespace Valbeto.Tests
{
    /// <summary>The plugin, the client and the orchestrator use the platform's APIs.</summary>
    [Collection("Platform")]
    public class ServiceBusPlatformTests
    {
        [Fact]
        public void Plugin_connects_after_platform_initialization_and_disconnects_when_stopped()
        {
            // tests/App.config names the topic "valbeto-tests" in the namespace {temp}/servicebus/valbeto-tests.
            var identity = $"Azure Service Bus: valbeto-tests / {Environment.MachineName}_{Process.GetCurrentProcess().Id}";
            // The MessageBus setting names the plugin type the platform should use as its bus.
            var host = PlatformHost.Start(new NameValueCollection { { "MessageBus", typeof(AzureServiceBusPlugin).FullName } }, typeof(AzureServiceBusPlugin).Assembly);
            try
            {
                Assert.Equal(identity, host.Plugins.OfType<AzureServiceBusPlugin>().Single().Identity);
                // The connection completes in the background, so the log is polled for it.
                ServiceBusHelperTests.WaitUntil(() => host.Log.Entries.Any(e => e.EndsWith("Message bus connected: " + identity)));
                Assert.Contains(host.Log.Entries, e => e.Contains($"Azure Service Bus connected ({Environment.MachineName} to {identity})"));
            }
            finally
            {
                // Disposing the host stops the plugin. The namespace folder is then removed so a
                // later run starts with an empty topic.
                host.Dispose();
                if (Directory.Exists(Path.Combine(Path.GetTempPath(), "servicebus", "valbeto-tests")))
                {
                    Directory.Delete(Path.Combine(Path.GetTempPath(), "servicebus", "valbeto-tests"), true);
                }
            }
            // Checked after disposal, because stopping the plugin is what writes this entry.
            Assert.Contains(host.Log.Entries, e => e.EndsWith("Message bus disconnected: " + identity));
        }

        [Theory]
        [InlineData(null, "valbeto-tests")]
        [InlineData("Endpoint=sb://valbeto-tests/", " ")]
        public void Initialize_without_a_connection_string_fails_and_the_platform_disables_the_plugin(string endpoint, string topic)
        {
            // The connection strings come from the configuration file, so the platform runs in an
            // application domain of its own, with this one's configuration but other connection strings.
            var config = Path.GetTempFileName();
            var document = XDocument.Load(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
            // When endpoint is null the first argument is null, and ReplaceNodes ignores null
            // content. The section then holds only the topic entry.
            document.Root.Element("connectionStrings").ReplaceNodes(
                endpoint == null ? null : new XElement("add", new XAttribute("name", "AzureServiceBus"), new XAttribute("connectionString", endpoint)),
                new XElement("add", new XAttribute("name", "AzureServiceBusTopic"), new XAttribute("connectionString", topic)));
            document.Save(config);
            // The new domain reads its configuration from the temporary file. It shares this
            // domain's base directory so the same assemblies load.
            var domain = AppDomain.CreateDomain("ServiceBusConfiguration", null, new AppDomainSetup
            {
                ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
                ConfigurationFile = config
            });
            try
            {
                // StartPlatform runs inside the other domain, and the log comes back through the
                // domain's data slot as a string array.
                domain.DoCallBack(StartPlatform);
                var log = (string[])domain.GetData("log");
                Assert.Contains(log, e => e.StartsWith("[Exception] System.Configuration.ConfigurationErrorsException"));
                Assert.Contains(log, e => e.EndsWith("Plugin disabled after its Initialize failed: Azure Message Bus"));
            }
            finally
            {
                // The domain is unloaded before the temporary configuration file is deleted.
                AppDomain.Unload(domain);
                File.Delete(config);
            }
        }

        /// <summary>
        /// Static, so the delegate given to DoCallBack carries no instance of the test class across
        /// the domain boundary.
        /// </summary>
        private static void StartPlatform()
        {
            using (var host = PlatformHost.Start(new NameValueCollection(), typeof(AzureServiceBusPlugin).Assembly))
            {
                AppDomain.CurrentDomain.SetData("log", host.Log.Entries.ToArray());
            }
        }

        [Fact]
        public void A_published_message_reaches_every_node_the_senders_included()
        {
            // Two clients with their own subscriptions stand for two nodes.
            var connectionString = NewNamespace();
            var log = new PlatformLog();
            var nodes = new[] { "node1", "node2" }
                .Select(subscription => Tuple.Create(new ServiceBusClient(connectionString, "topic", subscription, 10, 20, log, log), new MessageBusRecorder()))
                .ToList();
            // The connect tasks are not awaited; their progress is observed through the recorders
            // instead.
            nodes.ForEach(node => node.Item1.ConnectAsync(node.Item2, CancellationToken.None));
            ServiceBusHelperTests.WaitUntil(() => nodes.All(node => node.Item2.Events.Contains("Connected")));

            nodes[0].Item1.PublishAsync("hello", CancellationToken.None).Wait();

            ServiceBusHelperTests.WaitUntil(() => nodes.All(node => node.Item2.Events.Contains("Received hello")));
            nodes.ForEach(node => node.Item1.Dispose());
            // Each node, the sender included, must see exactly this sequence: a full connect, one
            // delivery, then the Disconnecting and Disconnected that Dispose raises.
            Assert.All(nodes, node => Assert.Equal(new[] { "Connecting", "Connected", "Received hello", "Disconnecting", "Disconnected" }, node.Item2.Events));
        }

        [Fact]
        public void The_client_faults_while_the_bus_is_unavailable_and_reconnects_after()
        {
            // A file where the namespace folder should be makes the bus unavailable.
            var connectionString = NewNamespace();
            // "Folder=" is 7 characters and is the last entry of the connection string, so the
            // rest of the string is the folder path.
            var folder = connectionString.Substring(connectionString.IndexOf("Folder=") + 7);
            File.WriteAllText(folder, "");
            var log = new PlatformLog();
            var recorder = new MessageBusRecorder();
            var client = new ServiceBusClient(connectionString, "topic", "node", 10, 20, log, log);
            client.ConnectAsync(recorder, CancellationToken.None);
            // Two faults show that the client kept retrying while the path was blocked.
            ServiceBusHelperTests.WaitUntil(() => recorder.Events.Count(e => e == "Faulted") >= 2);

            File.Delete(folder);

            // Once the blocking file is gone, a retry can create the folder and connect.
            ServiceBusHelperTests.WaitUntil(() => recorder.Events.Contains("Connected"));
            client.Dispose();
            // With the faults filtered out, the outage shows as a Disconnected after the first
            // Connecting, with no second Connecting before recovery. Dispose then adds
            // Disconnecting and Disconnected.
            Assert.Equal(new[] { "Connecting", "Disconnected", "Connected", "Disconnecting", "Disconnected" }, recorder.Events.Where(e => e != "Faulted"));
            // Repeated faults must log only one exception and one unavailable entry.
            Assert.Single(log.Entries, e => e.StartsWith("[Exception]"));
            Assert.Single(log.Entries, e => e.Contains("Message Bus: Azure Service Bus unavailable"));
            // The folder the recovered client created is removed here.
            Directory.Delete(folder, true);
        }

        [Theory]
        [InlineData("a message")]
        [InlineData("a reconnect")]
        public void A_lasting_outage_raises_one_notification_that_is_resolved_by(string resolution)
        {
            var host = PlatformHost.Start(new NameValueCollection());
            try
            {
                var orchestrator = new MessageBusOrchestrator("topic", "node", new UnsafeApis(), host.Log);
                // Reflection shortens the orchestrator's notification delay to 100 ms so the test
                // can pass it with a short sleep.
                typeof(MessageBusOrchestrator).GetField("_notificationDelayTimespan", BindingFlags.NonPublic | BindingFlags.Instance)
                    .SetValue(orchestrator, TimeSpan.FromMilliseconds(100));
                Func<IEnumerable<SystemNotification>> unavailable = () => host.SystemNotifications.List(new SystemNotificationListQuery { PageSize = 100 })
                    .Where(n => n.GroupingKey == "messagebus.unavailable");

                // Faults inside the delay raise no notification, even when repeated.
                orchestrator.Connecting();
                orchestrator.Connecting();
                orchestrator.Faulted();
                orchestrator.Faulted();
                Assert.Empty(unavailable());
                // After 200 ms the 100 ms delay has passed, so the next faults raise the
                // notification.
                Thread.Sleep(200);
                orchestrator.Faulted();
                orchestrator.Faulted();

                // Four faults in all still make exactly one notification, and it starts
                // unresolved.
                Assert.False(Assert.Single(unavailable()).IsResolved);
                // Two Connecting calls and four faults log one connecting entry and one
                // unavailable entry.
                Assert.Single(host.Log.Entries, e => e.Contains("Azure Service Bus connecting"));
                Assert.Single(host.Log.Entries, e => e.Contains("Message Bus: Azure Service Bus unavailable"));
                if (resolution == "a message")
                {
                    // A message arriving counts as the bus working again.
                    orchestrator.Received("data", data => { });
                }
                else
                {
                    orchestrator.Connected();
                }
                Assert.True(Assert.Single(unavailable()).IsResolved);
            }
            finally
            {
                host.Dispose();
            }
        }

        private static string NewNamespace()
        {
            // A new GUID in the folder path gives each test its own empty namespace.
            return $"Endpoint=sb://valbeto-tests/;SharedAccessKeyName=RootManageSharedAccessKey;SharedAccessKey=valbeto-tests;Folder={Path.Combine(Path.GetTempPath(), "servicebus-" + Guid.NewGuid().ToString("N"))}";
        }
    }

    public class ServiceBusHelperTests
    {
        [Theory]
        [InlineData(null, null, 50, 20)]
        [InlineData("100", "5", 100, 5)]
        public void Update_sets_batch_interval_and_prefetch(string batchInterval, string prefetch, int expectedBatchInterval, int expectedPrefetch)
        {
            var plugin = new AzureServiceBusPlugin();
            plugin.Update(new Settings { { "batchInterval", batchInterval }, { "prefetch", prefetch } });
            Assert.Equal(expectedBatchInterval, typeof(AzureServiceBusPlugin).GetField("_batchInterval", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(plugin));
            Assert.Equal(expectedPrefetch, typeof(AzureServiceBusPlugin).GetField("_prefetch", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(plugin));
        }

        /// <summary>
        /// Each case pairs the calls made with the callbacks expected. Case 1: out-of-order calls
        /// are filled in to one full cycle, and duplicates are dropped. Case 2: after a fault, a
        /// Disconnected is raised, and the Connecting and Disconnecting that follow are not passed
        /// on until the next Connected. Case 3: a message after a fault brings a full reconnect
        /// before Received.
        /// </summary>
        [Theory]
        [InlineData("Connected Connected Disconnected Disconnected", "Connecting Connected Disconnecting Disconnected")]
        [InlineData("Connecting Connected Faulted Connecting Disconnecting Disconnected Connected", "Connecting Connected Faulted Disconnected Connected")]
        [InlineData("Connected Faulted Received", "Connecting Connected Faulted Disconnected Connecting Connected Received")]
        public void Controller_callbacks_come_in_cycle_order_once_per_entry_and_held_back_after_a_fault(string calls, string callbacks)
        {
            var events = new List<string>();
            var controller = new MessageBusController(() => events.Add("Connecting"), () => events.Add("Connected"), () => events.Add("Disconnecting"),
                () => events.Add("Disconnected"), data => events.Add("Received"), ex => events.Add("Faulted"));
            foreach (var call in calls.Split(' '))
            {
                // The four lifecycle methods take no arguments; Received and Faulted each get a
                // single null argument.
                typeof(MessageBusController).GetMethod(call).Invoke(controller, call == "Connecting" || call == "Connected" || call == "Disconnecting" || call == "Disconnected" ? null : new object[] { null });
            }
            Assert.Equal(callbacks, string.Join(" ", events));
        }

        [Theory]
        [InlineData(0, 42)]
        [InlineData(3000, 0)]
        public void RunSync_with_a_timeout_returns_the_result_or_default_on_timeout(int workMilliseconds, int expected)
        {
            Assert.Equal(expected, TaskHelper.RunSync(async cancellationToken =>
            {
                await Task.Delay(workMilliseconds);
                return 42;
            }, TimeSpan.FromMilliseconds(500)));
        }

        [Fact]
        public void TaskQueue_runs_queued_work_in_order_past_a_failed_task()
        {
            var queue = new TaskQueue();
            var order = new List<int>();
            // The first task waits 200 ms and the second fails. The second and third must still
            // run after the first, in enqueue order.
            var tasks = new[]
            {
                queue.EnqueueAsync(async () => { await Task.Delay(200); order.Add(1); }),
                queue.EnqueueAsync(() => { order.Add(2); return Task.FromException(new InvalidOperationException()); }),
                queue.EnqueueAsync(() => { order.Add(3); return Task.CompletedTask; })
            };
            // The 5 s wait only keeps a stuck queue from hanging the test.
            Assert.True(tasks[2].Wait(5000));
            // The task handed back for the failing work carries that work's failure.
            Assert.True(tasks[1].IsFaulted);
            Assert.Equal(new[] { 1, 2, 3 }, order);
        }

        /// <summary>
        /// Polls every 20 ms until the condition holds or 20 s pass, then asserts it one last time.
        /// A condition that is still false at the deadline fails as a plain assertion.
        /// </summary>
        internal static void WaitUntil(Func<bool> condition)
        {
            var deadline = DateTime.UtcNow.AddSeconds(20);
            while (!condition() && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(20);
            }
            Assert.True(condition());
        }

        /// <summary>
        /// A dictionary-backed configuration. GetString throws for a key that was never added, but
        /// a key added with a null value reads as null. GetInt gives null for null or non-numeric
        /// text, and GetBool gives null for every key.
        /// </summary>
        private class Settings : Dictionary<string, string>, IPluginConfiguration
        {
            public string GetString(string key) => this[key];
            public int? GetInt(string key) => int.TryParse(this[key], out var value) ? value : (int?)null;
            public bool? GetBool(string key) => null;
        }
    }
}
