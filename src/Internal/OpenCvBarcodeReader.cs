/*
 * Reads linear barcodes and QR codes from an image and returns one deduplicated list. The image is
 * turned into an 8-bit grayscale Mat and optionally cropped to a rectangular region. The crop goes
 * first to the linear detector and then to the QR detector, and both append to one shared list.
 * Every corner is shifted by the crop's offset, so results are in full-image coordinates. Entries
 * with the same normalized type and content, compared case-insensitively, are collapsed to the
 * first one, so a linear result outranks a later QR result.
 */
using OpenCvSharp;
using BRAVANIA.Vision.Abstractions;
using BRAVANIA.Vision.Models;

namespace Plugin.Vision.Algorithm.OpenCv.Internal;

internal sealed class OpenCvBarcodeReader : IBarcodeReader
{
    public VisionAlgorithmDescriptor Descriptor { get; } = new()
    {
        Id = "opencv-barcode-reader",
        Name = "OpenCV Barcode Reader",
        Provider = "OpenCvSharp",
        Capabilities = VisionAlgorithmCapability.BarcodeQrScan,
        Metadata = new Dictionary<string, string>
        {
            ["Engine"] = "OpenCvSharp",
            ["Detectors"] = "BarcodeDetector,QRCodeDetector",
            ["ExternalPackage"] = "None"
        }
    };

    /// <summary>
    /// Runs synchronously and wraps the result in a completed task; cancellation is checked only
    /// once, before any decoding starts.
    /// </summary>
    public Task<MultiBarcodeResult> DecodeAsync(CapturedImage image, BarcodeReadOptions options, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentNullException.ThrowIfNull(options);
        cancellationToken.ThrowIfCancellationRequested();
        using var sourceMat = OpenCvImageConvert.ToGray8Mat(image);
        using var roiMat = CreateRoiMat(sourceMat, options.Region, out var offsetX, out var offsetY);
        var barcodes = new List<BarcodeResult>();
        DecodeLinearBarcodes(roiMat, offsetX, offsetY, options, barcodes);
        DecodeQrCode(roiMat, offsetX, offsetY, options, barcodes);
        // BarcodeType is already normalized by CreateResult, so "EAN_13:abc" and "EAN_13:ABC" fall
        // into one group.
        var barcodeResults = barcodes
            .GroupBy(static barcode => barcode.BarcodeType + ":" + barcode.Content, StringComparer.OrdinalIgnoreCase)
            .Select(static group => group.First())
            .ToList();
        return Task.FromResult(new MultiBarcodeResult { Barcodes = barcodeResults });
    }

    private static void DecodeLinearBarcodes(Mat image, int offsetX, int offsetY, BarcodeReadOptions options, List<BarcodeResult> barcodes)
    {
        using var detector = new BarcodeDetector(string.Empty, string.Empty);
        detector.DetectAndDecode(image, out var points, out var decodedInfo, out var decodedTypes);
        // The out arrays can come back null when nothing is found; substituting empty arrays keeps
        // the loop and ExtractCorners from dereferencing null.
        points ??= [];
        decodedInfo ??= [];
        decodedTypes ??= [];
        for (var index = 0; index < decodedInfo.Length; index++)
        {
            if (string.IsNullOrWhiteSpace(decodedInfo[index]))
            {
                continue;
            }
            // A missing or blank type falls back to "BARCODE", which passes the filter only when
            // the filter is empty, contains "All" or lists "BARCODE" itself.
            var type = index < decodedTypes.Length && !string.IsNullOrWhiteSpace(decodedTypes[index]) ? decodedTypes[index] : "BARCODE";
            if (!IsRequestedType(type, options.BarcodeTypes))
            {
                continue;
            }
            var corners = ExtractCorners(points, index, offsetX, offsetY);
            barcodes.Add(CreateResult(type, decodedInfo[index], corners));
        }
    }

    private static void DecodeQrCode(Mat image, int offsetX, int offsetY, BarcodeReadOptions options, List<BarcodeResult> barcodes)
    {
        // The QR detector is skipped entirely when the filter excludes QR codes; at most one QR
        // code is added per call, because DetectAndDecode returns a single string.
        if (!IsRequestedType("QR_CODE", options.BarcodeTypes))
        {
            return;
        }
        using var detector = new QRCodeDetector();
        using var rawResult = new Mat();
        var decoded = detector.DetectAndDecode(image, out var points, rawResult);
        points ??= [];
        if (string.IsNullOrWhiteSpace(decoded))
        {
            return;
        }
        // Every returned point is used as a corner, shifted back into full-image coordinates by
        // the crop offset.
        var corners = points
            .Select(point => (X: (double)point.X + offsetX, Y: (double)point.Y + offsetY))
            .ToList();
        barcodes.Add(CreateResult("QR_CODE", decoded, corners));
    }

    private static BarcodeResult CreateResult(string type, string content, List<(double X, double Y)> corners)
    {
        // The center is the mean of the corners, or (0,0) when no corners were found; Confidence
        // is fixed at 1 because neither detector reports one.
        var centerX = corners.Count == 0 ? 0d : corners.Average(point => point.X);
        var centerY = corners.Count == 0 ? 0d : corners.Average(point => point.Y);
        return new BarcodeResult
        {
            BarcodeType = NormalizeType(type),
            Content = content,
            Confidence = 1,
            CenterX = centerX,
            CenterY = centerY,
            CornerPoints = corners
        };
    }

    private static List<(double X, double Y)> ExtractCorners(Point2f[] points, int resultIndex, int offsetX, int offsetY)
    {
        // Detector points are laid out four per decoded result, so result 1 needs at least 8
        // points and takes points 4 to 7. If result 0 has fewer than four points, whatever exists
        // is used; any other shortfall yields no corners.
        if (points.Length >= (resultIndex + 1) * 4)
        {
            return points
                .Skip(resultIndex * 4)
                .Take(4)
                .Select(point => (X: (double)point.X + offsetX, Y: (double)point.Y + offsetY))
                .ToList();
        }
        if (resultIndex == 0 && points.Length > 0)
        {
            return points.Select(point => (X: (double)point.X + offsetX, Y: (double)point.Y + offsetY)).ToList();
        }
        return [];
    }

    private static Mat CreateRoiMat(Mat source, VisionRegion? region, out int offsetX, out int offsetY)
    {
        // A null region decodes the whole image with zero offset; the clone gives the caller its
        // own Mat to dispose alongside the source.
        if (region is null)
        {
            offsetX = 0;
            offsetY = 0;
            return source.Clone();
        }
        if (region.Shape != VisionRegionShape.Rectangle)
        {
            throw new NotSupportedException("OpenCV barcode reader currently supports rectangle regions only.");
        }
        // Bounds are rounded and then clipped to the image. Example: X = -10.4 and Width = 50 on a
        // 30-pixel-wide image give x = 0 and width = clamp(-10 + 50 - 0, 0, 30) = 30. Only the
        // overlapping part is kept, and offsetX becomes 0.
        var x = Math.Clamp((int)Math.Round(region.Bounds.X), 0, source.Width);
        var y = Math.Clamp((int)Math.Round(region.Bounds.Y), 0, source.Height);
        var width = Math.Clamp((int)Math.Round(region.Bounds.X) + (int)Math.Round(region.Bounds.Width) - x, 0, source.Width - x);
        var height = Math.Clamp((int)Math.Round(region.Bounds.Y) + (int)Math.Round(region.Bounds.Height) - y, 0, source.Height - y);
        if (width <= 0 || height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(region), "Barcode region does not intersect the source image.");
        }
        offsetX = x;
        offsetY = y;
        // The sub-Mat shares the source's pixels; cloning it makes the returned Mat independent of
        // the source.
        using var roi = new Mat(source, new Rect(x, y, width, height));
        return roi.Clone();
    }

    private static bool IsRequestedType(string barcodeType, IReadOnlyList<string> requestedTypes)
    {
        // An empty filter or an "All" entry accepts every type. Otherwise both sides are
        // normalized before comparing, so "qr-code" or "Qr Code" matches "QR_CODE".
        if (requestedTypes.Count == 0 || requestedTypes.Any(type => string.Equals(type, "All", StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }
        var normalized = NormalizeType(barcodeType);
        return requestedTypes.Any(requested => string.Equals(NormalizeType(requested), normalized, StringComparison.OrdinalIgnoreCase));
    }

    private static string NormalizeType(string barcodeType) => barcodeType
        .Replace("-", "_", StringComparison.Ordinal)
        .Replace(" ", "_", StringComparison.Ordinal)
        .ToUpperInvariant();
}
