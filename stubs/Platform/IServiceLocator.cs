// The platform's Valbeto.Evolution.Extensibility.Version1 interface, part of the platform stand-in:
// the project held it as its own (004), moved here so one type serves every part.
using System;

namespace Valbeto.Evolution.Extensibility.Version1
{
	/// <summary>
	/// Manages the services exposed by modules.
	/// </summary>
	public interface IServiceLocator
	{
		/// <summary>
		/// Get a service.
		/// </summary>
		/// <typeparam name="TService">The service type.</typeparam>
		TService Get<TService>();
		/// <summary>
		/// Bind a service type to an implementation type.
		/// </summary>
		/// <typeparam name="TService">The service type.</typeparam>
		/// <typeparam name="TImplementation">The implementation type.</typeparam>
		void Bind<TService, TImplementation>() where TImplementation : class, TService;
		/// <summary>
		/// Bind a service type to an implementation instance.
		/// </summary>
		/// <typeparam name="TService">The service type.</typeparam>
		/// <typeparam name="TImplementation">The implementation type.</typeparam>
		/// <param name="instance">An instance of the service implementation instance.</param>
		void Bind<TService, TImplementation>(TImplementation instance) where TImplementation : class, TService;
		/// <summary>
		/// Bind a service type to an the return value of a service constructor's invocation.
		/// </summary>
		/// <typeparam name="TService">The service type.</typeparam>
		/// <typeparam name="TImplementation">The implementation type.</typeparam>
		/// <param name="instance">A constructor for the service implementation.</param>
		void Bind<TService, TImplementation>(Func<TImplementation> instance) where TImplementation : class, TService;
		/// <summary>
		/// Loads a module, binding its module types.
		/// </summary>
		/// <param name="module">The module to load.</param>
		void Load(IServiceModule module);
	}
}
