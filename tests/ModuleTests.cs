/*
 * Plays the host against OpenCvAlgorithmModule. It checks the entry attribute and the metadata,
 * then builds the provider and initializes the module with a recording logger. Finally it resolves
 * each of the six algorithm interfaces, checking instance identity and that the capabilities
 * together cover all six flags.
 */
using System.Reflection;
using BRAVANIA.Plugin.SDK;
using BRAVANIA.Plugin.SDK.Registration;
using Microsoft.Extensions.DependencyInjection;

namespace Plugin.Vision.Algorithm.OpenCv.Tests;

public sealed class ModuleTests
{
    /// <summary>
    /// Records every message so the test can count and inspect what the module logged during
    /// initialization.
    /// </summary>
    private sealed class ListLogger : IPluginLogger
    {
        public List<string> Lines { get; } = [];
        public void Info(string message) => Lines.Add(message);
    }

    [Fact]
    public async Task Module_registers_six_algorithms_as_aliases_and_logs_its_load()
    {
        // Program.cs picks the entry class by this attribute through Single, so the attribute must
        // be present here.
        Assert.NotNull(typeof(OpenCvAlgorithmModule).GetCustomAttribute<AutoRegisterAttribute>());
        var logger = new ListLogger();
        // The logger must be set before InitializeAsync, which is where the single log line
        // checked at the end is written.
        var module = new OpenCvAlgorithmModule { Logger = logger };
        Assert.Equal("Plugin.Vision.Algorithm.OpenCv", module.Metadata.Id);
        Assert.Equal(36, module.Metadata.LoadOrder);

        await using var provider = PluginHost.BuildProvider(module);
        await module.InitializeAsync(provider);

        Type[] interfaces = [typeof(IImageCodec), typeof(IImagePreprocessor), typeof(ITemplateMatcher), typeof(IGeometryMeasurement), typeof(IImageGeometryDetector), typeof(IBarcodeReader)];
        var capabilities = VisionAlgorithmCapability.None;
        foreach (var type in interfaces)
        {
            var algorithm = (IVisionAlgorithm)provider.GetRequiredService(type);
            // Resolving by the concrete type must give the same object as resolving by the
            // interface, so the interface registration has to be an alias of one singleton.
            Assert.Same(algorithm, provider.GetRequiredService(algorithm.GetType()));
            // A second lookup by interface must return the same instance too, so nothing is
            // registered as transient.
            Assert.Same(algorithm, provider.GetRequiredService(type));
            capabilities |= algorithm.Descriptor.Capabilities;
        }
        // The union must equal 1 | 2 | 4 | 8 | 16 | 32 = 63, so any algorithm with a missing or
        // extra flag fails the test.
        Assert.Equal(VisionAlgorithmCapability.ImageCodec | VisionAlgorithmCapability.Preprocessor | VisionAlgorithmCapability.TemplateMatching
            | VisionAlgorithmCapability.GeometryMeasurement | VisionAlgorithmCapability.GeometryDetector | VisionAlgorithmCapability.BarcodeQrScan, capabilities);
        // Exactly one line must be logged, and it must mention OpenCV.
        Assert.Contains("OpenCV", Assert.Single(logger.Lines));
    }
}
