/*
 * Builds one process-wide service locator on first use and loads this library's bindings into it.
 */
using Valbeto.Evolution.Extensibility.Version1;

namespace Valbeto.Evolution.VideoTranscoding
{
    /// <summary>
    /// Service locator bindings
    /// </summary>
    public class ServiceLocator
    {
        private static IServiceLocator _serviceLocator = null;
        private static readonly object initLock = new object();

        /// <summary>
        /// Locate a service
        /// </summary>
        public static IServiceLocator Services
        {
            get
            {
                // The lock stops concurrent first callers from creating and loading two locators;
                // every read takes it, even after setup.
                lock (initLock)
                {
                    if (_serviceLocator == null)
                    {
                        _serviceLocator = ServiceLocation.CreateServiceLocator();
                        // Bindings are loaded before the locator is returned.
                        _serviceLocator.Load(new VideoTranscodingModule());
                    }

                    return _serviceLocator;
                }
            }
        }
    }
}
