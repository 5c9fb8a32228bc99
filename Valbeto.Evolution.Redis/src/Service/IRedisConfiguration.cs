/*
 * Redis connection settings that RedisPlugin writes and RedisClient reads.
 */
namespace Valbeto.Evolution.Redis.Service
{
  public interface IRedisConfiguration
  {
    string Host { get; set; }
    int Port { get; set; }
    string Password { get; set; }
    string ToConnectionString();
  }
}
