// Stand-in for the host platform's vision contracts: the interfaces that src/ implements.
using BRAVANIA.Vision.Models;

namespace BRAVANIA.Vision.Abstractions;

public interface IVisionAlgorithm
{
    VisionAlgorithmDescriptor Descriptor { get; }
}

public interface IImageCodec : IVisionAlgorithm
{
    Task<CapturedImage> LoadAsync(string path, CancellationToken cancellationToken = default);
    Task SaveAsync(CapturedImage image, string path, VisionImageFileFormat format = VisionImageFileFormat.Automatic, CancellationToken cancellationToken = default);
    CapturedImage Decode(ReadOnlyMemory<byte> encodedData, VisionImageFileFormat format = VisionImageFileFormat.Automatic);
    byte[] Encode(CapturedImage image, VisionImageFileFormat format);
}

public interface IImagePreprocessor : IVisionAlgorithm
{
    CapturedImage ConvertPixelFormat(CapturedImage image, VisionImagePixelFormat pixelFormat);
    CapturedImage Threshold(CapturedImage image, double threshold, double maxValue = 255);
    CapturedImage Blur(CapturedImage image, double radiusInPixels);
    CapturedImage Crop(CapturedImage image, VisionRegion region);
}

public interface ITemplateMatcher : IVisionAlgorithm
{
    Task<TemplateModelHandle> CreateTemplateAsync(CapturedImage templateImage, TemplateCreateOptions options, CancellationToken cancellationToken = default);
    Task<MultiMatchResult> MatchAsync(CapturedImage searchImage, TemplateModelHandle template, TemplateMatchOptions options, CancellationToken cancellationToken = default);
}

public interface IGeometryMeasurement : IVisionAlgorithm
{
    LineResult FitLine(IReadOnlyList<VisionPoint> points);
    CircleResult FitCircle(IReadOnlyList<VisionPoint> points);
    DistanceResult MeasureDistance(VisionPoint start, VisionPoint end);
}

public interface IImageGeometryDetector : IVisionAlgorithm
{
    Task<FindEdgeResult> FindEdgeAsync(CapturedImage image, FindEdgeOptions options, CancellationToken cancellationToken = default);
    Task<FindCircleResult> FindCircleAsync(CapturedImage image, FindCircleOptions options, CancellationToken cancellationToken = default);
}

public interface IBarcodeReader : IVisionAlgorithm
{
    Task<MultiBarcodeResult> DecodeAsync(CapturedImage image, BarcodeReadOptions options, CancellationToken cancellationToken = default);
}
