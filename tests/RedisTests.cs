/*
 * Tests the Redis plugin against a real redis-server process. A class fixture starts a
 * password-protected server and keeps an admin connection for reading keys, sets and TTLs
 * directly. Each test either starts a platform node pointed at that server or builds a bare
 * RedisClient. It then drives the message bus, the distributed cache or the maintenance job, and
 * checks the stored data through the admin connection. StartNode blocks until the plugin's
 * tag-tracking set holds its placeholder, and the cache tests rely on that. LostConnectionClient
 * uses a second server on another port and kills it, to test a client that has lost its
 * connection.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using StackExchange.Redis;
using Valbeto.Evolution.Extensibility.Sockets.Version2;
using Valbeto.Evolution.Extensibility.Version1;
using Valbeto.Evolution.Platform;
using Valbeto.Evolution.Redis;
using Valbeto.Evolution.Redis.Implementation;
using Valbeto.Evolution.Redis.Service;
using Xunit;

namespace Valbeto.Tests
{
    /// <summary>
    /// Starts redis-server (password required) on the loopback port from App.config, with a separate
    /// connection to look at what the plugins stored, and kills it after.
    /// </summary>
    public class RedisServerFixture : IDisposable
    {
        /// <summary>
        /// These are read once, when the type is first used. A missing or non-numeric port setting
        /// makes int.Parse throw, which fails the type initializer and so every test that touches
        /// the fixture.
        /// </summary>
        public static readonly string Host = ConfigurationManager.AppSettings["RedisTests:host"];
        public static readonly int Port = int.Parse(ConfigurationManager.AppSettings["RedisTests:port"]);
        public static readonly string Password = ConfigurationManager.AppSettings["RedisTests:password"];
        public static readonly int LostServerPort = int.Parse(ConfigurationManager.AppSettings["RedisTests:lostServerPort"]);

        private readonly Process _server;
        private readonly ConnectionMultiplexer _admin;

        public RedisServerFixture()
        {
            _server = StartServer(Port);
            // If the admin connection cannot be made, the server is killed before the exception
            // goes on, so no redis-server process is left running.
            try
            {
                _admin = ConnectionMultiplexer.Connect($"{Host}:{Port},password={Password}");
            }
            catch
            {
                _server.Kill();
                throw;
            }
        }

        public static Process StartServer(int port)
        {
            // With an empty --save and --appendonly off the server keeps nothing on disk, so every
            // start begins with an empty database. --requirepass makes any client without the
            // password fail.
            var server = Process.Start(new ProcessStartInfo("redis-server", $"--port {port} --bind {Host} --save \"\" --appendonly no --requirepass {Password}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Standard output is redirected and read asynchronously so the pipe is drained as the
            // server writes to it.
            server.BeginOutputReadLine();
            // Polls until a TCP connect succeeds, which means the server is listening; the probe
            // client is closed at once. Tries 0 to 49 sleep 200 ms after a failure, about 10 s in
            // all. Once attempt reaches 50 the filter is false and the SocketException propagates
            // out of StartServer.
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    using (new TcpClient(Host, port))
                    {
                        return server;
                    }
                }
                catch (SocketException) when (attempt < 50)
                {
                    Thread.Sleep(200);
                }
            }
        }

        public IDatabase Db => _admin.GetDatabase();

        public void Dispose()
        {
            _admin.Dispose();
            _server.Kill();
            // Waiting after Kill means the process has ended by the time Dispose returns.
            _server.WaitForExit();
        }
    }

    /// <summary>
    /// xUnit runs the classes of one collection one after another. Tests here read the static
    /// PluginManager, and other classes in the "Platform" collection start platform hosts too.
    /// </summary>
    [Collection("Platform")]
    public class RedisTests : IClassFixture<RedisServerFixture>
    {
        /// <summary>
        /// Keys that the plugin writes and that the tests read directly: the set of tag names, the
        /// set of keys given an explicit expiration, and the placeholder member each tracking set
        /// carries.
        /// </summary>
        private const string Placeholder = "r:redis-placeholder";
        private const string Tags = "r:redis-tags";
        private const string ExplicitExpiration = "r:redis-explicit-expiration";

        private readonly IDatabase _db;

        public RedisTests(RedisServerFixture server)
        {
            _db = server.Db;
        }

        /// <summary>Plugin settings as the platform hands them to RedisPlugin.Update.</summary>
        private static NameValueCollection Settings(string host, int? port, string password)
        {
            // Keys carry the plugin's type name as a prefix. A null port becomes a null value,
            // which is how the theory below leaves the port out.
            const string prefix = "Valbeto.Evolution.Redis.RedisPlugin:";
            return new NameValueCollection { { prefix + "host", host }, { prefix + "port", port?.ToString() }, { prefix + "password", password } };
        }

        /// <summary>
        /// A node of the platform, once its bus has connected and its connect has flushed the
        /// database and written the placeholders again (that comes after Connected is reported).
        /// </summary>
        private PlatformHost StartNode(NameValueCollection settings = null, bool connects = true)
        {
            // Deleting the tag set first means the wait below can only succeed once this node's
            // own connect has written the placeholder again, not on one left by an earlier node.
            _db.KeyDelete(Tags);
            var host = PlatformHost.Start(settings ?? Settings(RedisServerFixture.Host, RedisServerFixture.Port, RedisServerFixture.Password), typeof(RedisPlugin).Assembly);
            try
            {
                // When the group is not expected to connect, the condition is true at once and no
                // wait happens.
                WaitFor(() => !connects || _db.SetContains(Tags, Placeholder));
            }
            catch
            {
                // On a timeout the host is disposed before the assertion failure propagates, so
                // its plugins are not left running for later tests.
                host.Dispose();
                throw;
            }
            return host;
        }

        /// <summary>
        /// Checks the condition first, so one that already holds returns without sleeping.
        /// Otherwise it polls every 50 ms and fails with "timed out" once 15 s have passed.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            var deadline = DateTime.UtcNow.AddSeconds(15);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out");
                Thread.Sleep(50);
            }
        }

        private static RedisClient Client(int port)
        {
            return new RedisClient(new RedisConfiguration { Host = RedisServerFixture.Host, Port = port, Password = RedisServerFixture.Password });
        }

        /// <summary>A client that connected to a server which then went away.</summary>
        private static async Task<RedisClient> LostConnectionClient()
        {
            // Uses the separate lost-server port, so killing this server leaves the fixture's
            // server running.
            var client = Client(RedisServerFixture.LostServerPort);
            var controller = new MessageBusRecorder();
            var server = RedisServerFixture.StartServer(RedisServerFixture.LostServerPort);
            try
            {
                await client.ConnectAsync(controller);
                // The subscription connection may come up after the connect returns, and its late
                // restore would set the database handle again: a message's round trip waits for it.
                WaitFor(() =>
                {
                    // ContinueWith turns a failed publish into a completed task, so Wait does not
                    // throw while the subscription is still coming up. The loop simply publishes
                    // again on the next poll.
                    client.PublishAsync("up").ContinueWith(t => t.Exception).Wait();
                    return controller.Events.Contains("Received up");
                });
            }
            finally
            {
                server.Kill();
                server.WaitForExit();
            }
            // Both of its connections (commands and subscription) report the failure: until the
            // second does, that one still takes a command and fails with it.
            WaitFor(() => controller.Events.Count(e => e == "Faulted") >= 2);
            return client;
        }

        /// <summary>
        /// Cache values are byte arrays; UTF-8 turns the test strings into them.
        /// </summary>
        private static byte[] Bytes(string s) => Encoding.UTF8.GetBytes(s);

        [Theory]
        [InlineData(true, true)]
        [InlineData(false, true)]
        [InlineData(true, false)]
        public void Configuration_with_host_and_port_enables_the_group_and_connects_with_the_password(bool withHost, bool withPort)
        {
            // Three cases: host and port present; host missing; port missing. Only the first
            // enables the plugin.
            var settings = Settings(withHost ? RedisServerFixture.Host : null, withPort ? RedisServerFixture.Port : (int?)null, RedisServerFixture.Password);
            var enabled = withHost && withPort;
            // The server requires the password: the connect's reset reaching it means host, port and
            // password all reached the client.
            using (var host = StartNode(settings, enabled))
            {
                Assert.Equal(enabled, host.Plugins.OfType<RedisPlugin>().Single().IsConfigured);
                // Each of the four plugin types must have one instance when enabled and none when
                // disabled.
                var counts = new[] { PluginManager.Get<RedisPlugin>().Count(), PluginManager.Get<RedisMessageBus>().Count(), PluginManager.Get<RedisMaintenanceJob>().Count(), PluginManager.Get<RedisDistributedCacheProvider>().Count() };
                Assert.All(counts, count => Assert.Equal(enabled ? 1 : 0, count));
            }
        }

        [Fact]
        public void MessageBus_connects_in_the_background_after_initialization()
        {
            using (var host = StartNode())
            {
                // The identity is built from the server's host and port.
                var identity = $"Redis Server {RedisServerFixture.Host}:{RedisServerFixture.Port}";
                Assert.Equal(identity, PluginManager.Get<RedisMessageBus>().Single().Identity);
                var entries = host.Log.Entries;
                // FindIndex gives -1 when no entry matches. InRange(connecting, 0, connected - 1)
                // therefore needs both entries and "connecting" logged first. If "connected" is
                // missing the range becomes 0 to -2 and the assertion fails.
                var connecting = entries.ToList().FindIndex(e => e.EndsWith("Message bus connecting: " + identity));
                var connected = entries.ToList().FindIndex(e => e.EndsWith("Message bus connected: " + identity));
                Assert.InRange(connecting, 0, connected - 1);
            }
        }

        [Fact]
        public async Task MessageBus_message_published_on_one_node_reaches_the_other_nodes()
        {
            // Three bare clients, each with its own recorder, all on the fixture's server; no
            // platform host is involved.
            var nodes = Enumerable.Range(0, 3).Select(_ => Tuple.Create(Client(RedisServerFixture.Port), new MessageBusRecorder())).ToList();
            try
            {
                foreach (var node in nodes)
                {
                    await node.Item1.ConnectAsync(node.Item2);
                    // Connecting and Connected must already be the first two events when
                    // ConnectAsync returns.
                    Assert.Equal(new[] { "Connecting", "Connected" }, node.Item2.Events.Take(2));
                }
                await nodes[0].Item1.PublishAsync("hello");
                // Only nodes 1 and 2 are checked. Whether the sender also receives its own message
                // is not asserted here.
                WaitFor(() => nodes.Skip(1).All(n => n.Item2.Events.Contains("Received hello")));
            }
            finally
            {
                nodes.ForEach(n => n.Item1.Dispose());
            }
        }

        [Fact]
        public async Task MessageBus_publishing_while_disconnected_throws()
        {
            using (var client = await LostConnectionClient())
            {
                // A message bus wrapped around the disconnected client must refuse to publish with
                // InvalidOperationException.
                await Assert.ThrowsAsync<InvalidOperationException>(() => new RedisMessageBus(client).Publish("hello"));
            }
        }

        [Fact]
        public void Cache_put_and_get_round_trip()
        {
            using (StartNode())
            {
                var cache = PluginManager.Get<RedisDistributedCacheProvider>().Single();
                cache.Put("a", Bytes("value"), new[] { "t" }, null);
                Assert.Equal(Bytes("value"), cache.Get("a"));
                // A key that was never stored reads back as null.
                Assert.Null(cache.Get("missing"));
            }
        }

        [Theory]
        [InlineData(null, true)]
        [InlineData(5, false)]
        public void Cache_entry_without_timeout_gets_30_minutes_renewed_by_each_get(int? timeoutMinutes, bool renewed)
        {
            using (StartNode())
            {
                var cache = PluginManager.Get<RedisDistributedCacheProvider>().Single();
                cache.Put("a", Bytes("value"), null, timeoutMinutes == null ? (TimeSpan?)null : TimeSpan.FromMinutes(timeoutMinutes.Value));
                // The TTL must lie within 0.1 minute below the requested length, for example 29.9
                // to 30 when no timeout is given.
                Assert.InRange(_db.KeyTimeToLive("a").Value.TotalMinutes, (timeoutMinutes ?? 30) - 0.1, timeoutMinutes ?? 30);

                // The admin connection cuts the TTL to 1 minute so that a renewal is visible: a
                // renewed entry is back near 30 minutes, one that is not renewed stays at 1 minute
                // or less.
                _db.KeyExpire("a", TimeSpan.FromMinutes(1));
                Assert.NotNull(cache.Get("a"));
                // The renewal is sent fire-and-forget: one more call on the same connection lets it land.
                cache.Get("b");
                Assert.InRange(_db.KeyTimeToLive("a").Value.TotalMinutes, renewed ? 29.9 : 0, renewed ? 30 : 1);
            }
        }

        [Fact]
        public void Cache_remove_deletes_the_entry()
        {
            using (StartNode())
            {
                var cache = PluginManager.Get<RedisDistributedCacheProvider>().Single();
                cache.Put("a", Bytes("a"), null, null);
                cache.Put("b", Bytes("b"), null, null);
                cache.Remove("a");
                Assert.Null(cache.Get("a"));
                Assert.NotNull(cache.Get("b"));
            }
        }

        [Theory]
        [InlineData(new[] { "t1" }, "ab")]
        [InlineData(new[] { "t1", "t2" }, "a")]
        [InlineData(new[] { "unknown" }, "")]
        public void Cache_remove_by_tags_deletes_keys_tagged_with_every_tag(string[] tags, string removed)
        {
            using (StartNode())
            {
                var cache = PluginManager.Get<RedisDistributedCacheProvider>().Single();
                cache.Put("a", Bytes("a"), new[] { "t1", "t2" }, null);
                cache.Put("b", Bytes("b"), new[] { "t1" }, null);
                cache.Put("c", Bytes("c"), new[] { "t2" }, null);
                cache.RemoveByTags(tags);
                Assert.Equal(removed, string.Concat("abc".Where(k => cache.Get(k.ToString()) == null)));
            }
        }

        [Fact]
        public void Cache_remove_by_several_tags_leaves_the_other_keys_in_their_tags()
        {
            using (StartNode())
            {
                var cache = PluginManager.Get<RedisDistributedCacheProvider>().Single();
                cache.Put("a", Bytes("a"), new[] { "t1", "t2" }, null);
                cache.Put("b", Bytes("b"), new[] { "t1" }, null);
                // Removing a by both tags must leave b listed under t1; otherwise the next
                // RemoveByTags for t1 would not find b to delete.
                cache.RemoveByTags(new[] { "t1", "t2" });
                cache.RemoveByTags(new[] { "t1" });
                Assert.Null(cache.Get("b"));
            }
        }

        [Fact]
        public void Cache_clear_removes_every_entry()
        {
            using (StartNode())
            {
                var cache = PluginManager.Get<RedisDistributedCacheProvider>().Single();
                cache.Put("a", Bytes("a"), new[] { "t" }, null);
                // b has an explicit timeout and no tag, so Clear must cover both tagged and timed
                // entries.
                cache.Put("b", Bytes("b"), null, TimeSpan.FromMinutes(5));
                cache.Clear();
                Assert.Null(cache.Get("a"));
                Assert.Null(cache.Get("b"));
            }
        }

        [Fact]
        public void Maintenance_prunes_keys_that_no_longer_exist_from_the_tracking_sets()
        {
            using (var host = StartNode())
            {
                var cache = PluginManager.Get<RedisDistributedCacheProvider>().Single();
                // a and b are tagged t1 and given timeouts, so they also go into the
                // explicit-expiration set; c is tagged t2 with no timeout.
                cache.Put("a", Bytes("a"), new[] { "t1" }, TimeSpan.FromMinutes(5));
                cache.Put("b", Bytes("b"), new[] { "t1" }, TimeSpan.FromMinutes(5));
                cache.Put("c", Bytes("c"), new[] { "t2" }, null);
                // Deleting a and c through the admin connection bypasses the cache, leaving them
                // listed in the tracking sets.
                _db.KeyDelete(new RedisKey[] { "a", "c" });

                host.RunJob(PluginManager.Get<RedisMaintenanceJob>().Single());

                // t1 keeps only b. t2 loses its only member; Redis removes a set left with no
                // members, so the key no longer exists.
                Assert.Equal(new[] { "b" }, _db.SetMembers("t1").Select(v => (string)v));
                Assert.False(_db.KeyExists("t2"));
                // The tag set keeps its placeholder and t1 but drops t2. The explicit-expiration
                // set keeps b and the placeholder but drops a.
                Assert.Equal(new[] { Placeholder, "t1" }, _db.SetMembers(Tags).Select(v => (string)v).OrderBy(v => v));
                Assert.Equal(new[] { "b", Placeholder }, _db.SetMembers(ExplicitExpiration).Select(v => (string)v).OrderBy(v => v));
                Assert.NotNull(cache.Get("b"));
            }
        }

        [Theory]
        [InlineData(Tags)]
        [InlineData(ExplicitExpiration)]
        public void Maintenance_resets_the_cache_when_a_tracking_set_lost_its_placeholder(string trackingSet)
        {
            using (StartNode())
            {
                var cache = PluginManager.Get<RedisDistributedCacheProvider>().Single();
                cache.Put("a", Bytes("a"), new[] { "t" }, TimeSpan.FromMinutes(5));
                _db.SetRemove(trackingSet, Placeholder);

                // Maintenance is called on the client directly so its boolean result can be
                // checked.
                Assert.False(RedisServiceLocator.Services.Get<IRedisClient>().PerformMaintenance());

                Assert.Null(cache.Get("a"));
                Assert.Equal(new RedisValue[] { Placeholder }, _db.SetMembers(Tags));
                Assert.Equal(new RedisValue[] { Placeholder }, _db.SetMembers(ExplicitExpiration));
            }
        }

        [Fact]
        public async Task Cache_and_maintenance_on_a_disconnected_client_return_without_work()
        {
            using (var client = await LostConnectionClient())
            {
                // On a client that has lost its connection, every cache call returns without
                // throwing, Get gives null, the job runs without error and maintenance reports
                // true.
                var cache = new RedisDistributedCacheProvider(client);
                cache.Put("a", Bytes("a"), new[] { "t" }, null);
                Assert.Null(cache.Get("a"));
                cache.Remove("a");
                cache.RemoveByTags(new[] { "t" });
                cache.Clear();
                new RedisMaintenanceJob(client).Execute(null);
                Assert.True(client.PerformMaintenance());
            }
        }
    }
}
