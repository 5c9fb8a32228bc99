/*
 * Binds the Redis configuration and client interfaces to their implementations in the locator that
 * RedisServiceLocator builds.
 */
using Valbeto.Evolution.Extensibility.Version1;
using Valbeto.Evolution.Redis.Implementation;
using Valbeto.Evolution.Redis.Service;

namespace Valbeto.Evolution.Redis
{
  public class RedisModule : IServiceModule
  {
    #region IModule Members

    public void Load(IServiceLocator services)
    {
      services.Bind<IRedisConfiguration, RedisConfiguration>();
      services.Bind<IRedisClient, RedisClient>();
    }

    #endregion IModule Members
  }
}
