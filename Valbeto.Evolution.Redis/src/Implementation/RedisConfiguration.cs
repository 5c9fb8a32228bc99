/*
 * Holds the Redis host, port and password and formats them into the connection string RedisClient
 * uses, with abortConnect off and admin commands allowed.
 */
using Valbeto.Evolution.Redis.Service;

namespace Valbeto.Evolution.Redis.Implementation
{
  public class RedisConfiguration : IRedisConfiguration
  {
    #region IConfiguration Members
    public string Host { get; set; }

    public int Port { get; set; }

    public string Password { get; set; }

    public string ToConnectionString()
    {
      return string.Format("{0}:{1}, password={2}, abortConnect=false, allowAdmin=true", Host, Port, Password);
    }

    #endregion IConfiguration Members
  }
}
