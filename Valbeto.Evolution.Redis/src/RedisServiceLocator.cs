/*
 * Lazily creates one service locator loaded with RedisModule, under a lock so concurrent first
 * callers get the same instance; the plugins' parameterless constructors resolve their
 * dependencies from it.
 */
using Valbeto.Evolution.Extensibility.Version1;

namespace Valbeto.Evolution.Redis
{
  public class RedisServiceLocator
  {

    #region Public Properties

    // Delay register these guys...
    public static IServiceLocator Services
    {
      get
      {
        lock (initLock)
        {
          if (_serviceLocator == null)
          {
            _serviceLocator = ServiceLocation.CreateServiceLocator();
            _serviceLocator.Load(new RedisModule());
          }
          return _serviceLocator;
        }
      }
    }

    #endregion Public Properties

    #region Private Properties

    private static IServiceLocator _serviceLocator = null;
    private static readonly object initLock = new object();

    #endregion Private Properties
  }
}
