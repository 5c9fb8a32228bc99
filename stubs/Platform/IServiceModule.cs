// The platform's Valbeto.Evolution.Extensibility.Version1 interface, part of the platform stand-in:
// the project held it as its own (004), moved here so one type serves every part.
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
