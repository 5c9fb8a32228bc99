/*
 * Plugs the Redis client into the platform message bus: published strings go out on the client's
 * single Redis channel, and received ones reach the controller. The controller from SetController
 * is handed to the client only at connect time, which runs on a background work item after all
 * plugins finish initializing, so SetController has to be called before then. Connection errors
 * are logged, not rethrown.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Valbeto.Evolution.Extensibility.Api.Version1;
using Valbeto.Evolution.Extensibility.Sockets.Version2;
using Valbeto.Evolution.Extensibility.Version1;
using Valbeto.Evolution.Redis.Service;

namespace Valbeto.Evolution.Redis
{
  public class RedisMessageBus : IMessageBus, ISingletonPlugin, IPlugin, IDisposable
  {
    private readonly IRedisClient _redisClient;
    private IMessageBusController _messageBusController;

    #region Ctor

    public RedisMessageBus()
      : this(
        RedisServiceLocator.Services.Get<IRedisClient>()
        )
    {
    }

    public RedisMessageBus(IRedisClient redisClient)
    {
      _redisClient = redisClient;
    }

    #endregion Ctor

    #region IPlugin

    public string Name
    {
      get { return "Redis Message Bus"; }
    }

    public string Description
    {
      get { return "Enables communication across multiple app and job server nodes via Redis."; }
    }

    public void Initialize()
    {
      // Connecting is deferred until plugin initialization completes.
      PluginManager.AfterInitialization += PluginManager_AfterInitialization;
    }

    private void PluginManager_AfterInitialization(object sender, EventArgs e)
    {
      TaskUtility.QueueBackgroundWorkItem(async cancellationToken =>
      {
        try
        {
          await (_redisClient?.ConnectAsync(_messageBusController, cancellationToken));
        }
        catch (Exception ex)
        {
          Valbeto.Evolution.Extensibility.Apis.Get<IExceptions>()?.Log(ex);
        }
      });
    }

    public void Dispose()
    {
      // Closes the client's connection, reporting Disconnecting and Disconnected to the controller
      // if it was connected.
      _redisClient?.Dispose();
    }

    #endregion IPlugin

    #region IMessageBus

    public Task Publish(string data, CancellationToken cancellationToken = default(CancellationToken))
    {
      return _redisClient?.PublishAsync(data, cancellationToken);
    }

    public void SetController(IMessageBusController controller)
    {
      _messageBusController = controller;
    }

    public string Identity
    {
      get { return _redisClient?.Identity; }
    }

    #endregion IMessageBus
  }
}
