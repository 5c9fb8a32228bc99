// Stand-in for the Valbeto Evolution platform's plugin extensibility types (the platform is a host
// program that can't be had): only the members the plugins use, doing the platform's part plainly.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Valbeto.Evolution.Extensibility.Configuration.Version1;
using Valbeto.Evolution.Platform;

namespace Valbeto.Evolution.Extensibility
{
    public static class Apis
    {
        internal static readonly ConcurrentDictionary<Type, object> Registered = new ConcurrentDictionary<Type, object>();

        /// <summary>Null when the API is not available.</summary>
        public static T Get<T>() where T : class
        {
            return Registered.TryGetValue(typeof(T), out var api) ? (T)api : null;
        }
    }
}

namespace Valbeto.Evolution.Extensibility.Version1
{
    public interface IPlugin
    {
        string Name { get; }
        string Description { get; }
        void Initialize();
    }

    public interface ISingletonPlugin
    {
    }

    public interface IPluginGroup : IPlugin
    {
        IEnumerable<Type> Plugins { get; }
    }

    public interface IInstallablePlugin : IPlugin
    {
        void Install(Version lastInstalledVersion);
        void Uninstall();
        Version Version { get; }
    }

    public interface IPluginTypesEditor : IPlugin
    {
        IEnumerable<Type> PluginTypes { get; }
    }

    public interface ITranslatablePlugin : IPlugin
    {
        Translation[] DefaultTranslations { get; }
        void SetController(ITranslatablePluginController controller);
    }

    public interface ITranslatablePluginController
    {
        string GetLanguageResourceValue(string key);
    }

    public class Translation
    {
        internal readonly Dictionary<string, string> Values = new Dictionary<string, string>();

        public Translation(string languageKey)
        {
            LanguageKey = languageKey;
        }

        internal string LanguageKey { get; }

        public void Set(string key, string value)
        {
            Values[key] = value;
        }
    }

    public static class PluginManager
    {
        public static event EventHandler AfterInitialization;

        internal static List<IPlugin> Enabled = new List<IPlugin>();

        public static IEnumerable<T> Get<T>()
        {
            lock (Enabled)
            {
                return Enabled.OfType<T>().ToList();
            }
        }

        public static bool IsEnabled(IPlugin plugin)
        {
            lock (Enabled)
            {
                return Enabled.Contains(plugin);
            }
        }

        internal static void RaiseAfterInitialization()
        {
            AfterInitialization?.Invoke(null, EventArgs.Empty);
        }

        internal static void Reset()
        {
            AfterInitialization = null;
            lock (Enabled)
            {
                Enabled.Clear();
            }
        }
    }

    public static class TaskUtility
    {
        /// <summary>Cancelled when the platform stops.</summary>
        internal static CancellationTokenSource Stopping = new CancellationTokenSource();

        public static void QueueBackgroundWorkItem(Func<CancellationToken, Task> work)
        {
            var token = Stopping.Token;
            Task.Run(async () =>
            {
                try
                {
                    await work(token).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Apis.Get<Api.Version1.IExceptions>()?.Log(ex);
                }
            });
        }
    }

    public static class ServiceLocation
    {
        public static IServiceLocator CreateServiceLocator()
        {
            return new ServiceContainer();
        }
    }
}

namespace Valbeto.Evolution.Extensibility.Version2
{
    public interface IConfigurablePlugin : Version1.IPlugin
    {
        void Update(IPluginConfiguration configuration);
        PropertyGroup[] ConfigurationOptions { get; }
    }

    public interface IRequiredConfigurationPlugin : IConfigurablePlugin
    {
        bool IsConfigured { get; }
    }
}

namespace Valbeto.Evolution.Extensibility.Configuration.Version1
{
    public interface IPluginConfiguration
    {
        string GetString(string key);
        int? GetInt(string key);
        bool? GetBool(string key);
    }

    public class PropertyGroup
    {
        public string Id { get; set; }
        public string LabelText { get; set; }
        public int OrderNumber { get; set; }
        public List<Property> Properties { get; } = new List<Property>();
    }

    public class Property
    {
        public string Id { get; set; }
        public string LabelText { get; set; }
        public string DescriptionText { get; set; }
        public string DataType { get; set; }
        public string DefaultValue { get; set; }
        public int OrderNumber { get; set; }
        public List<PropertyRule> Rules { get; } = new List<PropertyRule>();
        public List<PropertyValue> SelectableValues { get; } = new List<PropertyValue>();
    }

    public class PropertyRule
    {
        public string Name { get; set; }
        public Dictionary<string, string> Options { get; } = new Dictionary<string, string>();
    }

    public class PropertyValue
    {
        public string Value { get; set; }
        public string LabelText { get; set; }
        public int OrderNumber { get; set; }
    }
}
