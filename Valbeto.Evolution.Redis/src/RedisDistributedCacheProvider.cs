/*
 * Exposes the Redis client as the platform's distributed cache plugin, forwarding clear, get, put
 * and remove calls directly to it. The parameterless constructor resolves the client from
 * RedisServiceLocator. Clear flushes the whole Redis database, bookkeeping sets included, not just
 * cached entries.
 */
using System;
using Valbeto.Evolution.Extensibility.Caching.Version1;
using Valbeto.Evolution.Extensibility.Version1;
using Valbeto.Evolution.Redis.Service;

namespace Valbeto.Evolution.Redis
{
  public class RedisDistributedCacheProvider : IDistributedCacheProvider, IPlugin, ISingletonPlugin
  {
    private readonly IRedisClient _redisClient;

    #region Ctor

    public RedisDistributedCacheProvider()
      : this(
        RedisServiceLocator.Services.Get<IRedisClient>()
        )
    {
    }

    public RedisDistributedCacheProvider(IRedisClient redisClient)
    {
      _redisClient = redisClient;
    }

    #endregion Ctor

    #region IPlugin

    public string Name
    {
      get { return "Redis Distributed Cache"; }
    }

    public string Description
    {
      get { return "Enables distributed caching using Redis."; }
    }

    public void Initialize()
    {
    }

    #endregion IPlugin

    public void Clear()
    {
      _redisClient.DeleteAll();
    }

    public byte[] Get(string key)
    {
      return _redisClient.Get(key);
    }

    public void Put(string key, byte[] value, string[] tags, TimeSpan? absoluteTimeout)
    {
      _redisClient.Put(key, value, tags, absoluteTimeout);
    }

    public void Remove(string key)
    {
      _redisClient.Delete(key);
    }

    public void RemoveByTags(string[] tags)
    {
      // Null tags are filtered here; DeleteByTags itself also returns on an empty array.
      if (tags != null)
      {
        _redisClient.DeleteByTags(tags);
      }
    }

    /// <summary>
    /// Left empty: lifetime extension already happens inside the client's Get on each hit.
    /// </summary>
    public void Accessed(string[] keys)
    {
    }
  }
}
