namespace Valbeto.Evolution.Extensibility.Version1
{
	/// <summary>
	/// A service module, providing service bindings.
	/// </summary>
	public interface IServiceModule
	{
		/// <summary>
		/// Configures the service bindings.
		/// </summary>
		/// <param name="services">The service locator instance.</param>
		void Load(IServiceLocator services);
	}
}
