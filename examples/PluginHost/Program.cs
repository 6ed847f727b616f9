// Does the host's part: loads the plug-in assembly, creates its [AutoRegister] entry class, builds the
// service provider from what it registers, initializes it and lists the algorithms it offers.
using System.Reflection;
using BRAVANIA.Plugin.SDK;
using BRAVANIA.Plugin.SDK.Registration;
using BRAVANIA.Vision.Abstractions;
using Microsoft.Extensions.DependencyInjection;

var assembly = Assembly.Load("Plugin.Vision.Algorithm.OpenCv");
var entryType = assembly.GetTypes().Single(type => type.GetCustomAttribute<AutoRegisterAttribute>() is not null);
var module = (PluginEntryBase)Activator.CreateInstance(entryType)!;

var services = new ServiceCollection();
module.ConfigureServices(services);
await using var provider = services.BuildServiceProvider();
module.Logger = new ConsoleLogger();
await module.InitializeAsync(provider);

Console.WriteLine($"{module.Metadata.Id} (load order {module.Metadata.LoadOrder})");
Type[] interfaces = [typeof(IImageCodec), typeof(IImagePreprocessor), typeof(ITemplateMatcher), typeof(IGeometryMeasurement), typeof(IImageGeometryDetector), typeof(IBarcodeReader)];
foreach (var type in interfaces)
{
    var descriptor = ((IVisionAlgorithm)provider.GetRequiredService(type)).Descriptor;
    Console.WriteLine($"  {type.Name}: {descriptor.Id} [{descriptor.Capabilities}]");
}

internal sealed class ConsoleLogger : IPluginLogger
{
    public void Info(string message) => Console.WriteLine("[info] " + message);
}
