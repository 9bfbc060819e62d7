/*
 * Makes the OpenCV algorithm implementations available through the Prism container. RegisterTypes
 * collects registrations in a Microsoft dependency-injection service collection, then hands them
 * to the Prism registry. Each implementation is added as a singleton under its concrete type and
 * then given an alias registration for its abstraction interface.
 */
using Microsoft.Extensions.DependencyInjection;
using Plugin.Vision.Algorithm.OpenCv.Internal;
using Prism.Ioc;
using Prism.Modularity;
using SDM.Plugin.SDK;
using SDM.Plugin.SDK.Registration;
using SDM.Vision.Abstractions;

namespace Plugin.Vision.Algorithm.OpenCv;

[AutoRegister]
public class OpenCvAlgorithmModule : IModule
{
    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        var services = new ServiceCollection();
        ConfigureManual(services);
        // The registrations take effect only here, when the collected services reach the Prism
        // registry.
        containerRegistry.Populate(services);
    }

    private void ConfigureManual(IServiceCollection services)
    {
        services.AddSingleton<OpenCvImageCodec>();
        services.AddSingletonAlias<IImageCodec, OpenCvImageCodec>();
        services.AddSingleton<OpenCvImagePreprocessor>();
        services.AddSingletonAlias<IImagePreprocessor, OpenCvImagePreprocessor>();
        services.AddSingleton<OpenCvTemplateMatcher>();
        services.AddSingletonAlias<ITemplateMatcher, OpenCvTemplateMatcher>();
        services.AddSingleton<OpenCvGeometryMeasurement>();
        services.AddSingletonAlias<IGeometryMeasurement, OpenCvGeometryMeasurement>();
        services.AddSingleton<OpenCvImageGeometryDetector>();
        services.AddSingletonAlias<IImageGeometryDetector, OpenCvImageGeometryDetector>();
        services.AddSingleton<OpenCvBarcodeReader>();
        services.AddSingletonAlias<IBarcodeReader, OpenCvBarcodeReader>();
    }

    /// <summary>
    /// No work is needed after initialization; the module only registers types.
    /// </summary>
    public void OnInitialized(IContainerProvider containerProvider)
    {
    }
}
