// Stand-in for the Valbeto Evolution platform host (a host program, not rebuilt here): it loads the
// plugin assemblies and does the platform's part for one node, plainly: plugin lifecycle, APIs,
// file stores on disk, the socket bus over the configured message bus, recurring jobs and
// scripted content fragments.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Xml.Linq;
using Valbeto.Evolution.Components;
using Valbeto.Evolution.Components.SystemNotifications;
using Valbeto.Evolution.CoreServices.Administration.Services;
using Valbeto.Evolution.CoreServices.Sockets.Services;
using Valbeto.Evolution.Extensibility.Api.Version1;
using Valbeto.Evolution.Extensibility.Configuration.Version1;
using Valbeto.Evolution.Extensibility.Content.Version1;
using Valbeto.Evolution.Extensibility.Jobs.Version1;
using Valbeto.Evolution.Extensibility.Sockets.Version1;
using Valbeto.Evolution.Extensibility.Sockets.Version2;
using Valbeto.Evolution.Extensibility.Storage.Version1;
using Valbeto.Evolution.Extensibility.UI.Version1;
using Valbeto.Evolution.Extensibility.Version1;
using Valbeto.Evolution.Extensibility.Version2;
using PlatformApis = Valbeto.Evolution.Extensibility.Apis;

namespace Valbeto.Evolution.Platform
{
    /// <summary>
    /// Settings: "{plugin type full name}:{setting}" configures a plugin; "MessageBus" names the
    /// message bus plugin type; "FileStores" and "SecuredFileStores" list extra stores (comma
    /// separated; a secured store lets registered members in); "DataFolder" holds the file stores.
    /// </summary>
    public class PlatformHost : IDisposable
    {
        private readonly NameValueCollection _settings;
        private readonly List<IPlugin> _plugins = new List<IPlugin>();
        private readonly Dictionary<string, SocketMessageBus> _sockets = new Dictionary<string, SocketMessageBus>();
        private readonly JavaScriptSerializer _serializer = new JavaScriptSerializer();
        private IMessageBus _messageBus;

        public PlatformLog Log { get; } = new PlatformLog();
        public PlatformUsers Users { get; } = new PlatformUsers();
        public PlatformSystemNotifications SystemNotifications { get; } = new PlatformSystemNotifications();
        public PlatformNotifications Notifications { get; } = new PlatformNotifications();
        public FragmentController Fragments { get; } = new FragmentController();
        public IList<IPlugin> Plugins => _plugins.ToList();

        static PlatformHost()
        {
            // Under Mono, System.Web's first use swaps the configuration system for the web one,
            // which in another AppDomain (a test runner's) reads the runner's configuration instead
            // of the application's. The plugins read the application's, so it is put back.
            var configSystem = typeof(System.Configuration.ConfigurationManager).GetField("configSystem", BindingFlags.Static | BindingFlags.NonPublic);
            var original = configSystem?.GetValue(null);
            _ = System.Web.Hosting.HostingEnvironment.IsHosted;
            configSystem?.SetValue(null, original);
        }

        private PlatformHost(NameValueCollection settings)
        {
            _settings = settings;
        }

        public static PlatformHost Start(NameValueCollection settings, params Assembly[] pluginAssemblies)
        {
            // A web host's settings raise the thread pool's minimum (minWorkerThreads): Mono's pool
            // grows slowly while ffmpeg keeps the CPUs busy, and work blocked on it (a job's
            // conversion) would hold up the rest, such as a cancel from the message bus.
            ThreadPool.GetMinThreads(out var workers, out var ports);
            ThreadPool.SetMinThreads(Math.Max(workers, 50), Math.Max(ports, 50));
            var host = new PlatformHost(settings);
            host.Run(pluginAssemblies);
            return host;
        }

        private void Run(Assembly[] pluginAssemblies)
        {
            var dataFolder = Path.GetFullPath(_settings["DataFolder"] ?? Path.Combine(Path.GetTempPath(), "valbeto-platform"));
            var services = new PlatformServices(Path.Combine(dataFolder, "locks"));
            PlatformApis.Registered.Clear();
            PlatformApis.Registered[typeof(IEventLog)] = Log;
            PlatformApis.Registered[typeof(IExceptions)] = Log;
            PlatformApis.Registered[typeof(IUsers)] = Users;
            PlatformApis.Registered[typeof(ISystemNotifications)] = SystemNotifications;
            PlatformApis.Registered[typeof(INotifications)] = Notifications;
            PlatformApis.Registered[typeof(INodePermissions)] = services;
            PlatformApis.Registered[typeof(IDatabaseConnections)] = services;
            Common.Services.Registered.Clear();
            Common.Services.Registered[typeof(ISystemNotificationService)] = SystemNotifications;
            Common.Services.Registered[typeof(IDistributedLockService)] = services;
            Common.Services.Registered[typeof(IAdministrativePanelService)] = services;
            Common.Services.Registered[typeof(ISocketMessageBusDiagnosticService)] = services;

            CentralizedFileStorage.Root = Path.Combine(dataFolder, "filestorage");
            CentralizedFileStorage.Events = new CentralizedFileEvents();
            lock (CentralizedFileStorage.Stores)
            {
                CentralizedFileStorage.Stores.Clear();
            }
            foreach (var key in Split(_settings["FileStores"]))
            {
                CentralizedFileStorage.Register(key, null);
            }
            foreach (var key in Split(_settings["SecuredFileStores"]))
            {
                CentralizedFileStorage.Register(key, (path, fileName, userId) => Users.Get(new UsersGetOptions { Id = userId }) != null);
            }

            // Created once each through the parameterless constructor.
            foreach (var type in pluginAssemblies.SelectMany(a => a.GetTypes())
                .Where(t => t.IsPublic && !t.IsAbstract && typeof(IPlugin).IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null))
            {
                try
                {
                    _plugins.Add((IPlugin)Activator.CreateInstance(type));
                    Write($"Plugin created: {type.FullName}");
                }
                catch (Exception ex)
                {
                    Log.Log(ex);
                }
            }

            // Configuration reaches Update before anything else.
            foreach (var plugin in _plugins.OfType<IConfigurablePlugin>())
            {
                plugin.Update(new PluginConfiguration(_settings, plugin.GetType().FullName));
                Write($"Plugin configured: {plugin.Name}");
            }

            // Top-level plugins are enabled unless they require configuration they lack; the members
            // of a group are enabled with their group.
            var groupMembers = _plugins.OfType<IPluginGroup>().SelectMany(g => g.Plugins).ToList();
            var enabled = _plugins.Where(p => !groupMembers.Contains(p.GetType()) && IsConfigured(p)).ToList();
            foreach (var group in enabled.OfType<IPluginGroup>().ToList())
            {
                enabled.AddRange(_plugins.Where(p => group.Plugins.Contains(p.GetType()) && !enabled.Contains(p) && IsConfigured(p)));
            }
            foreach (var plugin in _plugins.Except(enabled))
            {
                Write($"Plugin disabled: {plugin.Name}");
            }
            lock (PluginManager.Enabled)
            {
                PluginManager.Enabled.Clear();
                PluginManager.Enabled.AddRange(enabled);
            }

            foreach (var store in enabled.OfType<ICentralizedFileStore>())
            {
                var secured = store as ISecuredCentralizedFileStore;
                CentralizedFileStorage.Register(store.FileStoreKey, secured == null ? null : (Func<string, string, int, bool>)((path, fileName, userId) => secured.UserHasAccess(userId, path, fileName)));
            }

            foreach (var plugin in enabled.OfType<IInstallablePlugin>())
            {
                plugin.Install(null);
                Write($"Plugin installed: {plugin.Name}");
            }

            _messageBus = enabled.OfType<IMessageBus>().FirstOrDefault(b => b.GetType().FullName == _settings["MessageBus"])
                ?? enabled.OfType<IMessageBus>().FirstOrDefault();
            foreach (var plugin in enabled)
            {
                (plugin as IScriptablePlugin)?.Register(Fragments);
                (plugin as ISocket)?.SetController(new SocketController(GetSocket(((ISocket)plugin).SocketName)));
                (plugin as IMessageBus)?.SetController(new MessageBusController(this, (IMessageBus)plugin));
                (plugin as INotificationType)?.SetController(new NotificationController(this, (INotificationType)plugin));
                (plugin as ITranslatablePlugin)?.SetController(new TranslationController(((ITranslatablePlugin)plugin).DefaultTranslations));
                if (plugin is IScriptablePlugin || plugin is ISocket || plugin is IMessageBus || plugin is INotificationType || plugin is ITranslatablePlugin)
                {
                    Write($"Plugin given its controllers: {plugin.Name}");
                }
            }

            foreach (var plugin in enabled)
            {
                try
                {
                    plugin.Initialize();
                    Write($"Plugin initialized: {plugin.Name}");
                }
                catch (Exception ex)
                {
                    Log.Log(ex);
                    Write($"Plugin disabled after its Initialize failed: {plugin.Name}");
                    lock (PluginManager.Enabled)
                    {
                        PluginManager.Enabled.Remove(plugin);
                    }
                    if (plugin == _messageBus)
                    {
                        _messageBus = null;
                    }
                }
            }
            PluginManager.RaiseAfterInitialization();

            // "RunJobsOnSchedule" false leaves jobs to run only on request. As the platform's job
            // service does, each job runs on a thread of its own, not on the thread pool.
            var stopping = TaskUtility.Stopping.Token;
            foreach (var job in PluginManager.Get<IRecurringEvolutionJobPlugin>().Where(j => _settings["RunJobsOnSchedule"] != "false"))
            {
                var interval = job.DefaultSchedule.Interval;
                new Thread(() =>
                {
                    while (!stopping.WaitHandle.WaitOne(interval))
                    {
                        RunJob(job, false);
                    }
                }) { IsBackground = true, Name = job.Name }.Start();
            }
        }

        /// <summary>
        /// Runs a job as its schedule does; one run at a time per job. A scheduled run finding the
        /// job busy is skipped, a requested one waits for it.
        /// </summary>
        public void RunJob(IRecurringEvolutionJobPlugin job, bool wait = true)
        {
            if (!Monitor.TryEnter(job, wait ? Timeout.Infinite : 0)) return;
            try
            {
                job.Execute(new JobData { CancellationToken = TaskUtility.Stopping.Token });
            }
            catch (Exception ex)
            {
                Log.Log(ex);
            }
            finally
            {
                Monitor.Exit(job);
            }
        }

        /// <summary>Stops jobs and background work, and disposes the plugins.</summary>
        public void Dispose()
        {
            TaskUtility.Stopping.Cancel();
            foreach (var plugin in _plugins.OfType<IDisposable>())
            {
                try
                {
                    plugin.Dispose();
                }
                catch (Exception ex)
                {
                    Log.Log(ex);
                }
            }
            PluginManager.Reset();
            TaskUtility.Stopping = new CancellationTokenSource();
        }

        private static IEnumerable<string> Split(string list)
        {
            return (list ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0);
        }

        private static bool IsConfigured(IPlugin plugin)
        {
            return !(plugin is IRequiredConfigurationPlugin required) || required.IsConfigured;
        }

        private void Write(string message)
        {
            Log.Write(message, new EventLogEntryWriteOptions { Category = "Platform", EventType = "Information" });
        }

        private SocketMessageBus GetSocket(string name)
        {
            lock (_sockets)
            {
                if (!_sockets.TryGetValue(name, out var socket))
                {
                    _sockets[name] = socket = new SocketMessageBus((messageName, data, cancellationToken) => PublishAsync(name, messageName, data, cancellationToken));
                }
                return socket;
            }
        }

        /// <summary>With no message bus, messages stay on this node.</summary>
        private Task PublishAsync(string socketName, string messageName, string data, CancellationToken cancellationToken)
        {
            var message = _serializer.Serialize(new[] { socketName, messageName, data });
            if (_messageBus == null)
            {
                Receive(message);
                return Task.FromResult(true);
            }
            return _messageBus.Publish(message, cancellationToken);
        }

        private void Receive(string message)
        {
            var parts = _serializer.Deserialize<string[]>(message);
            GetSocket(parts[0]).OnReceived(parts[1], parts[2]);
        }

        private class PluginConfiguration : IPluginConfiguration
        {
            private readonly NameValueCollection _settings;
            private readonly string _prefix;

            public PluginConfiguration(NameValueCollection settings, string pluginTypeName)
            {
                _settings = settings;
                _prefix = pluginTypeName + ":";
            }

            public string GetString(string key) => _settings[_prefix + key];
            public int? GetInt(string key) => int.TryParse(GetString(key), out var value) ? value : (int?)null;
            public bool? GetBool(string key) => bool.TryParse(GetString(key), out var value) ? value : (bool?)null;
        }

        private class SocketController : ISocketController
        {
            public SocketController(SocketMessageBus messageBus)
            {
                MessageBus = messageBus;
            }

            public SocketMessageBus MessageBus { get; }
        }

        private class MessageBusController : IMessageBusController
        {
            private readonly PlatformHost _host;
            private readonly IMessageBus _bus;

            public MessageBusController(PlatformHost host, IMessageBus bus)
            {
                _host = host;
                _bus = bus;
            }

            public void Connecting() => _host.Write($"Message bus connecting: {_bus.Identity}");
            public void Connected() => _host.Write($"Message bus connected: {_bus.Identity}");
            public void Disconnecting() => _host.Write($"Message bus disconnecting: {_bus.Identity}");
            public void Disconnected() => _host.Write($"Message bus disconnected: {_bus.Identity}");
            public void Faulted(Exception ex = null) => _host.Write($"Message bus faulted: {_bus.Identity} {ex?.Message}");
            public void Received(string data) => _host.Receive(data);
        }

        private class NotificationController : INotificationController
        {
            private readonly PlatformHost _host;
            private readonly INotificationType _type;

            public NotificationController(PlatformHost host, INotificationType type)
            {
                _host = host;
                _type = type;
            }

            public void CreateUpdate(NotificationCreateUpdateOptions options)
            {
                var notifications = _host.Notifications.Notifications;
                Notification notification;
                lock (notifications)
                {
                    notification = notifications.FirstOrDefault(n => Matches(n, options.UserId, options.ContentId, options.ContentTypeId));
                    if (notification == null)
                    {
                        var user = _host.Users.Get(new UsersGetOptions { Id = options.UserId });
                        notification = new Notification
                        {
                            Id = Guid.NewGuid(),
                            NotificationTypeId = _type.NotificationTypeId,
                            UserId = options.UserId,
                            ContentId = options.ContentId,
                            ContentTypeId = options.ContentTypeId,
                            Content = new NotificationContent { Url = "/members/" + Uri.EscapeDataString(user?.Username ?? "") }
                        };
                        notifications.Add(notification);
                    }
                    notification.ActorIds.Add(options.ActorIdToAdd);
                }
                _host.Write($"Notification to user {options.UserId}: {_type.GetMessage(notification.Id, "Html")}");
            }

            public void Delete(NotificationDeleteOptions options)
            {
                lock (_host.Notifications.Notifications)
                {
                    _host.Notifications.Notifications.RemoveAll(n => Matches(n, options.UserId, options.ContentId, options.ContentTypeId));
                }
            }

            private bool Matches(Notification n, int userId, Guid contentId, Guid contentTypeId)
            {
                return n.NotificationTypeId == _type.NotificationTypeId && n.UserId == userId && n.ContentId == contentId && n.ContentTypeId == contentTypeId;
            }
        }

        private class TranslationController : ITranslatablePluginController
        {
            private readonly Translation[] _translations;

            public TranslationController(Translation[] translations)
            {
                _translations = translations ?? new Translation[0];
            }

            public string GetLanguageResourceValue(string key)
            {
                var translation = _translations.FirstOrDefault(t => t.LanguageKey == "en-us") ?? _translations.FirstOrDefault();
                return translation != null && translation.Values.TryGetValue(key, out var value) ? value : null;
            }
        }

        /// <summary>
        /// Keeps the registered fragments; rendering needs the fragment registered and its
        /// definition installed, and returns the context extension that its script names,
        /// serialized (no widget script is run).
        /// </summary>
        public class FragmentController : IScriptedContentFragmentController
        {
            private readonly Dictionary<Guid, ScriptedContentFragmentOptions> _fragments = new Dictionary<Guid, ScriptedContentFragmentOptions>();

            public void Register(ScriptedContentFragmentOptions options)
            {
                lock (_fragments)
                {
                    _fragments[options.FragmentId] = options;
                }
            }

            public string RenderContent(Guid fragmentId, NameValueCollection context)
            {
                ScriptedContentFragmentOptions options;
                lock (_fragments)
                {
                    if (!_fragments.TryGetValue(fragmentId, out options))
                    {
                        throw new InvalidOperationException($"Fragment {fragmentId} is not registered.");
                    }
                }
                byte[] definition;
                lock (FactoryDefaultScriptedContentFragmentProviderFiles.Files)
                {
                    definition = FactoryDefaultScriptedContentFragmentProviderFiles.Files.Values
                        .Select(files => files.TryGetValue(fragmentId.ToString("N") + ".xml", out var file) ? file : null)
                        .FirstOrDefault(file => file != null);
                }
                if (definition == null)
                {
                    throw new InvalidOperationException($"Fragment {fragmentId} has no installed definition.");
                }
                var userId = PlatformApis.Get<IUsers>()?.AccessingUser?.Id ?? 0;
                if (options.HasAccess != null && !options.HasAccess(userId, context))
                {
                    return string.Empty;
                }
                var fragment = XDocument.Load(new MemoryStream(definition)).Descendants("scriptedContentFragment").First();
                var script = (string)fragment.Element("contentScript") ?? "";
                var extensions = options.Extensions
                    .Where(e => script.Contains("$" + e.ExtensionName))
                    .ToDictionary(e => e.ExtensionName, e => e.GetExtension(context));
                try
                {
                    return new JavaScriptSerializer().Serialize(new { fragment = (string)fragment.Attribute("name"), extensions });
                }
                catch (TargetInvocationException ex)
                {
                    // What an extension's property throws reaches the caller as it was thrown.
                    ExceptionDispatchInfo.Capture(ex.GetBaseException()).Throw();
                    throw;
                }
            }
        }
    }
}
