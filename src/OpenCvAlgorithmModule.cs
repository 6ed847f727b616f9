/*
 * Plugin entry that registers the OpenCV implementations for dependency injection and logs one
 * message once it has been initialized.
 */
using Microsoft.Extensions.DependencyInjection;
using Plugin.Vision.Algorithm.OpenCv.Internal;
using BRAVANIA.Plugin.SDK;
using BRAVANIA.Plugin.SDK.Registration;
using BRAVANIA.Vision.Abstractions;

namespace Plugin.Vision.Algorithm.OpenCv;

[AutoRegister]
public class OpenCvAlgorithmModule : PluginEntryBase
{
	/// <summary>
	/// Metadata is expression-bodied, so each read builds a new instance.
	/// </summary>
	public override PluginMetadata Metadata => new()
	{
		Id = "Plugin.Vision.Algorithm.OpenCv",
		Name = "OpenCV 视觉算法",
		Description = "OpenCV 算法适配插件，提供图像编解码、预处理和基础模板匹配能力。",
		LoadOrder = 36,
	};

	protected override Task OnInitializedAsync(IServiceProvider scope, CancellationToken ct)
	{
		// When Logger is null, nothing is logged.
		Logger?.Info("OpenCV 视觉算法插件已加载：ImageCodec/ImagePreprocessor/TemplateMatcher/Geometry/Barcode");
		return Task.CompletedTask;
	}

	public override void ConfigureServices(IServiceCollection services)
	{
		ConfigureManual(services);
	}
	private void ConfigureManual(IServiceCollection services)
	{
		// Each concrete class is registered as a singleton right before AddSingletonAlias links
		// its interface to it. The six class-and-interface pairs are kept in matching order.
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

}
