// Stand-in for Prism (Prism.Core is not served here): the module and container contracts that the
// SDM plug-in SDK and the host call, and one small container over Microsoft.Extensions.DependencyInjection.
using Microsoft.Extensions.DependencyInjection;
using Prism.Ioc;

namespace Prism.Modularity
{
    public interface IModule
    {
        void RegisterTypes(IContainerRegistry containerRegistry);

        void OnInitialized(IContainerProvider containerProvider);
    }
}

namespace Prism.Ioc
{
    public interface IContainerProvider
    {
        object Resolve(Type type);
    }

    public interface IContainerRegistry
    {
        IContainerRegistry RegisterInstance(Type type, object instance);

        IContainerRegistry RegisterSingleton(Type from, Type to);

        IContainerRegistry RegisterSingleton(Type type, Func<IContainerProvider, object> factoryMethod);

        IContainerRegistry Register(Type from, Type to);

        IContainerRegistry Register(Type type, Func<IContainerProvider, object> factoryMethod);
    }

    public static class ContainerProviderExtensions
    {
        public static T Resolve<T>(this IContainerProvider provider) => (T)provider.Resolve(typeof(T));
    }

    /// <summary>Registrations go into a service collection; the first Resolve builds the provider from it.</summary>
    public sealed class ServiceCollectionContainer : IContainerRegistry, IContainerProvider
    {
        private readonly IServiceCollection _services = new ServiceCollection();
        private ServiceProvider? _provider;

        public IContainerRegistry RegisterInstance(Type type, object instance) => Add(ServiceDescriptor.Singleton(type, instance));

        public IContainerRegistry RegisterSingleton(Type from, Type to) => Add(ServiceDescriptor.Singleton(from, to));

        public IContainerRegistry RegisterSingleton(Type type, Func<IContainerProvider, object> factoryMethod)
            => Add(ServiceDescriptor.Singleton(type, _ => factoryMethod(this)));

        public IContainerRegistry Register(Type from, Type to) => Add(ServiceDescriptor.Transient(from, to));

        public IContainerRegistry Register(Type type, Func<IContainerProvider, object> factoryMethod)
            => Add(ServiceDescriptor.Transient(type, _ => factoryMethod(this)));

        /// <summary>
        /// The provider is built once, on the first Resolve, from the registrations made up to
        /// then, and is reused afterwards; anything registered later is never seen by Resolve, and
        /// a type with no registration throws from GetRequiredService.
        /// </summary>
        public object Resolve(Type type) => (_provider ??= _services.BuildServiceProvider()).GetRequiredService(type);

        private ServiceCollectionContainer Add(ServiceDescriptor descriptor)
        {
            _services.Add(descriptor);
            return this;
        }
    }
}
