/*
 * Lazily builds one shared service locator and loads AzureServiceBusModule into it, so resolving
 * IUnsafeApis from Services yields UnsafeApis.
 */
using Valbeto.Evolution.Extensibility.Version1;

namespace Valbeto.Evolution.ServiceBus
{
    public class AzureServiceBusServiceLocator
    {
        public static IServiceLocator Services
        {
            get
            {
                lock (initLock)
                {
                    // The lock makes concurrent first reads create and load only one locator.
                    if (_serviceLocator == null)
                    {
                        _serviceLocator = ServiceLocation.CreateServiceLocator();
                        _serviceLocator.Load(new AzureServiceBusModule());
                    }

                    return _serviceLocator;
                }
            }
        }

        private static IServiceLocator _serviceLocator = null;
        private static readonly object initLock = new object();
    }
}
