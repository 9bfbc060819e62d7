// Stand-in for the SDM plug-in SDK (not served here): the attribute by which the host finds a plug-in's
// modules, and the registration helpers that a module uses to fill the host's Prism container.
using Microsoft.Extensions.DependencyInjection;
using Prism.Ioc;

namespace SDM.Plugin.SDK
{
    /// <summary>Marks an IModule that the host creates and registers when it loads the plug-in.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class AutoRegisterAttribute : Attribute
    {
    }
}

namespace SDM.Plugin.SDK.Registration
{
    public static class RegistrationExtensions
    {
        /// <summary>Registers TService as the very singleton instance that TImpl resolves to.</summary>
        public static IServiceCollection AddSingletonAlias<TService, TImpl>(this IServiceCollection services)
            where TService : class
            where TImpl : class, TService
            => services.AddSingleton<TService>(provider => provider.GetRequiredService<TImpl>());

        /// <summary>Hands each service of the collection to the Prism registry, keeping its lifetime.</summary>
        public static void Populate(this IContainerRegistry containerRegistry, IServiceCollection services)
        {
            foreach (var service in services)
            {
                var singleton = service.Lifetime == ServiceLifetime.Singleton;
                if (service.ImplementationInstance is { } instance)
                {
                    containerRegistry.RegisterInstance(service.ServiceType, instance);
                }
                else if (service.ImplementationFactory is { } factory)
                {
                    Func<IContainerProvider, object> factoryMethod = container => factory(new ContainerServiceProvider(container));
                    _ = singleton
                        ? containerRegistry.RegisterSingleton(service.ServiceType, factoryMethod)
                        : containerRegistry.Register(service.ServiceType, factoryMethod);
                }
                else
                {
                    var implementation = service.ImplementationType ?? service.ServiceType;
                    _ = singleton
                        ? containerRegistry.RegisterSingleton(service.ServiceType, implementation)
                        : containerRegistry.Register(service.ServiceType, implementation);
                }
            }
        }

        private sealed class ContainerServiceProvider(IContainerProvider container) : IServiceProvider
        {
            public object? GetService(Type serviceType) => container.Resolve(serviceType);
        }
    }
}
