// Stand-in for the Valbeto Evolution platform's service locator: bindings with constructor
// injection and one shared instance per binding.
using System;
using System.Collections.Generic;
using System.Linq;
using Valbeto.Evolution.Extensibility.Version1;

namespace Valbeto.Evolution.Platform
{
    internal class ServiceContainer : IServiceLocator
    {
        private readonly Dictionary<Type, Func<object>> _factories = new Dictionary<Type, Func<object>>();
        private readonly Dictionary<Type, object> _instances = new Dictionary<Type, object>();

        public TService Get<TService>()
        {
            return (TService)Get(typeof(TService));
        }

        public void Bind<TService, TImplementation>() where TImplementation : class, TService
        {
            Bind(typeof(TService), () => Create(typeof(TImplementation)));
        }

        public void Bind<TService, TImplementation>(TImplementation instance) where TImplementation : class, TService
        {
            Bind(typeof(TService), () => instance);
        }

        public void Bind<TService, TImplementation>(Func<TImplementation> instance) where TImplementation : class, TService
        {
            Bind(typeof(TService), () => instance());
        }

        public void Load(IServiceModule module)
        {
            module.Load(this);
        }

        private void Bind(Type service, Func<object> factory)
        {
            lock (_instances)
            {
                // A binding loaded again keeps the instance already handed out.
                if (!_factories.ContainsKey(service))
                {
                    _factories[service] = factory;
                }
            }
        }

        private object Get(Type service)
        {
            lock (_instances)
            {
                if (!_instances.TryGetValue(service, out var instance))
                {
                    if (!_factories.TryGetValue(service, out var factory))
                    {
                        return null;
                    }
                    _instances[service] = instance = factory();
                }
                return instance;
            }
        }

        private object Create(Type implementation)
        {
            var constructor = implementation.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
            return constructor.Invoke(constructor.GetParameters().Select(p => Get(p.ParameterType)).ToArray());
        }
    }
}
