// Stand-in for the host platform's vision models: the members that src/ reads and writes.
namespace BRAVANIA.Vision.Models;

public enum VisionImagePixelFormat
{
    Unknown,
    Gray8,
    Gray16,
    Rgb24,
    Bgr24,
    Rgba32,
    Bgra32,
    Float32,
}

public enum VisionImageFileFormat
{
    Automatic,
    Png,
    Jpeg,
    Bmp,
    Tiff,
    Webp,
}

[Flags]
public enum VisionAlgorithmCapability
{
    None = 0,
    ImageCodec = 1,
    Preprocessor = 2,
    TemplateMatching = 4,
    GeometryMeasurement = 8,
    GeometryDetector = 16,
    BarcodeQrScan = 32,
}

public enum VisionRegionShape
{
    Rectangle,
    Circle,
}

public enum VisionEdgeSearchDirection
{
    LeftToRight,
    RightToLeft,
    TopToBottom,
    BottomToTop,
}

public enum VisionEdgePolarity
{
    Positive,
    Negative,
    Both,
}

public sealed class CapturedImage
{
    public byte[] Data { get; set; } = [];
    public bool HasData => Data.Length > 0;
    public int Width { get; set; }
    public int Height { get; set; }
    public int Channels { get; set; }
    public int BitsPerPixel { get; set; }
    public VisionImagePixelFormat PixelFormat { get; set; }
    public string? SourcePath { get; set; }
    public DateTime Timestamp { get; set; }
    public string? CameraId { get; set; }
    public long FrameNumber { get; set; }
    public IReadOnlyDictionary<string, object?> Metadata { get; init; } = new Dictionary<string, object?>();
}

public sealed class VisionAlgorithmDescriptor
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Provider { get; init; } = string.Empty;
    public VisionAlgorithmCapability Capabilities { get; init; }
    public IReadOnlyDictionary<string, string> Metadata { get; init; } = new Dictionary<string, string>();
}

public readonly record struct VisionPoint(double X, double Y);

public readonly record struct VisionLine(VisionPoint Start, VisionPoint End);

public readonly record struct VisionCircle(VisionPoint Center, double Radius);

public readonly record struct VisionRect(double X, double Y, double Width, double Height);

public sealed class VisionRegion
{
    public VisionRegionShape Shape { get; init; }
    public VisionRect Bounds { get; init; }
}

public sealed record TemplateModelHandle(string Id, VisionAlgorithmDescriptor Descriptor, IReadOnlyDictionary<string, object?> Metadata);

public sealed class TemplateCreateOptions
{
    public IReadOnlyDictionary<string, object?> Parameters { get; init; } = new Dictionary<string, object?>();
}

public sealed class TemplateMatchOptions
{
    public IReadOnlyDictionary<string, object?> Parameters { get; init; } = new Dictionary<string, object?>();
    public int MaxCount { get; init; }
    public double MinScore { get; init; }
}

public sealed class MatchResult
{
    public double X { get; init; }
    public double Y { get; init; }
    public double Angle { get; init; }
    public double Scale { get; init; }
    public double Score { get; init; }
}

public sealed class MultiMatchResult
{
    public IReadOnlyList<MatchResult> Matches { get; init; } = [];
}

public sealed class LineResult
{
    public double StartX { get; init; }
    public double StartY { get; init; }
    public double EndX { get; init; }
    public double EndY { get; init; }
    public double Angle { get; init; }
    public double Length { get; init; }
    public double Error { get; init; }
    public int PointCount { get; init; }
}

public sealed class CircleResult
{
    public double CenterX { get; init; }
    public double CenterY { get; init; }
    public double Radius { get; init; }
    public double Error { get; init; }
    public int PointCount { get; init; }
}

public sealed class DistanceResult
{
    public double StartX { get; init; }
    public double StartY { get; init; }
    public double EndX { get; init; }
    public double EndY { get; init; }
    public double Distance { get; init; }
}

public sealed class FindEdgeOptions
{
    public VisionRegion? SearchRegion { get; init; }
    public VisionEdgeSearchDirection Direction { get; init; }
    public VisionEdgePolarity Polarity { get; init; }
    public double Threshold { get; init; }
    public double SmoothingRadiusInPixels { get; init; }
}

public sealed class FindEdgeResult
{
    public bool Found { get; init; }
    public VisionPoint EdgePoint { get; init; }
    public double Strength { get; init; }
    public double AngleInDegrees { get; init; }
    public VisionLine SearchLine { get; init; }
    public IReadOnlyList<VisionPoint> EdgePoints { get; init; } = [];
    public string Message { get; init; } = string.Empty;
}

public sealed class FindCircleOptions
{
    public VisionRegion? SearchRegion { get; init; }
    public double MinRadiusInPixels { get; init; }
    public double MaxRadiusInPixels { get; init; }
    public double EdgeThreshold { get; init; }
    public IReadOnlyDictionary<string, object?> Parameters { get; init; } = new Dictionary<string, object?>();
}

public sealed class FindCircleResult
{
    public bool Found { get; init; }
    public VisionCircle Circle { get; init; }
    public double Score { get; init; }
    public double Error { get; init; }
    public IReadOnlyList<VisionPoint> EdgePoints { get; init; } = [];
    public string Message { get; init; } = string.Empty;
}

public sealed class BarcodeReadOptions
{
    public VisionRegion? Region { get; init; }
    public IReadOnlyList<string> BarcodeTypes { get; init; } = [];
}

public sealed class BarcodeResult
{
    public string BarcodeType { get; init; } = string.Empty;
    public string Content { get; init; } = string.Empty;
    public double Confidence { get; init; }
    public double CenterX { get; init; }
    public double CenterY { get; init; }
    public IReadOnlyList<(double X, double Y)> CornerPoints { get; init; } = [];
}

public sealed class MultiBarcodeResult
{
    public IReadOnlyList<BarcodeResult> Barcodes { get; init; } = [];
}
