/*
 * Binds IUnsafeApis to UnsafeApis when loaded into a service locator.
 */
using Valbeto.Evolution.Extensibility.Version1;

namespace Valbeto.Evolution.ServiceBus
{
	public class AzureServiceBusModule : IServiceModule
    {
		public void Load(IServiceLocator services)
		{
			services.Bind<IUnsafeApis, UnsafeApis>();
		}
	}
}
