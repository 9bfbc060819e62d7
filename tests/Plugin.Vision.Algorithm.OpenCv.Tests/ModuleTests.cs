/*
 * Loads the module into a fresh container for each listed interface and checks that it resolves to
 * one shared instance, also reached through its concrete class, that carries a non-empty
 * descriptor Id.
 */
using Prism.Ioc;
using SDM.Vision.Abstractions;

namespace Plugin.Vision.Algorithm.OpenCv.Tests;

public class ModuleTests
{
    [Theory]
    [InlineData(typeof(IImageCodec))]
    [InlineData(typeof(IImagePreprocessor))]
    [InlineData(typeof(ITemplateMatcher))]
    [InlineData(typeof(IGeometryMeasurement))]
    [InlineData(typeof(IImageGeometryDetector))]
    [InlineData(typeof(IBarcodeReader))]
    public void EachInterfaceResolvesToTheSingletonOfItsClass(Type service)
    {
        var container = Plugin.Load();

        var algorithm = container.Resolve(service);

        // Resolving the concrete class returns the same object as the interface, so both are bound
        // to one singleton.
        Assert.Same(algorithm, container.Resolve(algorithm.GetType()));
        Assert.Same(algorithm, container.Resolve(service));
        Assert.False(string.IsNullOrEmpty(((IVisionAlgorithm)algorithm).Descriptor.Id));
    }
}
