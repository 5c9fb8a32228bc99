/*
 * Contract covering both the message bus and the cache, implemented by RedisClient and bound in
 * RedisModule. ConnectAsync has to run before publishing succeeds or cache calls take effect.
 */
using System;

namespace Valbeto.Evolution.Redis.Service
{
  public interface IRedisClient : IDisposable
  {
    System.Threading.Tasks.Task ConnectAsync(Valbeto.Evolution.Extensibility.Sockets.Version2.IMessageBusController messageBusController, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken));

    string Identity { get; }

    System.Threading.Tasks.Task PublishAsync(string data, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken));

    void Put(string key, byte[] value, string[] tags, TimeSpan? expiresAfter);

    byte[] Get(string key);

    void Delete(string key);

    void DeleteByTags(string[] tags);

    void DeleteAll();

    bool PerformMaintenance();
  }
}
