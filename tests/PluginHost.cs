using Microsoft.Extensions.DependencyInjection;

namespace Plugin.Vision.Algorithm.OpenCv.Tests;

/// <summary>
/// Does the host's part for the tests: the module registers into a ServiceCollection, the provider
/// is built from it, and algorithms are resolved by their interfaces.
/// </summary>
internal static class PluginHost
{
    public static ServiceProvider BuildProvider(OpenCvAlgorithmModule module)
    {
        var services = new ServiceCollection();
        module.ConfigureServices(services);
        return services.BuildServiceProvider();
    }

    public static T Resolve<T>() where T : notnull => BuildProvider(new OpenCvAlgorithmModule()).GetRequiredService<T>();

    public static CapturedImage Image(VisionImagePixelFormat format, int width, int channels, params byte[] data) => new()
    {
        Data = data,
        Width = width,
        Height = data.Length / (width * channels),
        Channels = channels,
        BitsPerPixel = 8,
        PixelFormat = format,
    };

    public static CapturedImage Gray(int width, int height, Func<int, int, byte> pixel)
    {
        var data = new byte[width * height];
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                data[y * width + x] = pixel(x, y);
            }
        }
        return Image(VisionImagePixelFormat.Gray8, width, 1, data);
    }
}
