/*
 * Top-level Redis plugin that groups the message bus, maintenance job and cache provider and holds
 * their connection settings. Update copies host, port and password from the plugin configuration
 * into the IRedisConfiguration resolved from RedisServiceLocator. IsConfigured reports whether a
 * host and a positive port are present.
 */
using System;
using System.Collections.Generic;
using Valbeto.Evolution.Extensibility.Configuration.Version1;
using Valbeto.Evolution.Extensibility.Version1;
using Valbeto.Evolution.Extensibility.Version2;
using Valbeto.Evolution.Redis.Service;

namespace Valbeto.Evolution.Redis
{
  public class RedisPlugin : IRequiredConfigurationPlugin, IPluginGroup
  {
    private readonly IRedisConfiguration _redisConfiguration;

    #region Ctor

    public RedisPlugin()
      : this(
          RedisServiceLocator.Services.Get<IRedisConfiguration>()
        )
    {
    }

    public RedisPlugin(IRedisConfiguration redisConfiguration)
    {
      _redisConfiguration = redisConfiguration;
    }

    #endregion Ctor

    #region IPluginGroup

    public IEnumerable<Type> Plugins
    {
      get
      {
        return new Type[] { typeof(RedisMessageBus), typeof(RedisMaintenanceJob), typeof(RedisDistributedCacheProvider) };
      }
    }

    #endregion IPluginGroup

    #region IPlugin

    public string Name
    {
      get
      {
        return "Redis";
      }
    }

    public string Description
    {
      get
      {
        return "Enables communication with Redis for use with the Redis Message Bus and the Redis Distributed Cache.";
      }
    }

    public void Initialize()
    {
    }
    #endregion IPlugin

    #region IRequiredConfigurationPlugin
    /// <summary>
    /// A blank host or a port of 0 or less leaves the plugin unconfigured.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(_redisConfiguration.Host) && _redisConfiguration.Port > 0;

    public void Update(IPluginConfiguration configuration)
    {
      _redisConfiguration.Host = configuration.GetString("host");
      // A missing port becomes 0, which IsConfigured rejects.
      _redisConfiguration.Port = configuration.GetInt("port").GetValueOrDefault();
      _redisConfiguration.Password = configuration.GetString("password");
    }

    public PropertyGroup[] ConfigurationOptions
    {
      get
      {
        PropertyGroup propGroup = new PropertyGroup() { Id = "options", LabelText = "Options" };
        // These Ids are the keys Update reads back.
        propGroup.Properties.Add(new Property() { Id = "host", LabelText = "Host", DescriptionText = "Redis Host Address. For example, 'localhost'", DataType = "String", DefaultValue = "" });
        propGroup.Properties.Add(new Property() { Id = "port", LabelText = "Port", DescriptionText = "Redis Port Number. For example, 6379", DataType = "Int", DefaultValue = "6379" });
        propGroup.Properties.Add(new Property() { Id = "password", LabelText = "Password", DescriptionText = "Redis Password, if required", DataType = "String", DefaultValue = "" });
        return new PropertyGroup[] { propGroup };
      }
    }

    #endregion IRequiredConfigurationPlugin
  }
}
