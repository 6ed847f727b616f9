/*
 * Finds straight edges and circles in images, working on a gray copy cropped to a rectangular
 * search region and returning coordinates in the full image. Edge search smooths the region, walks
 * each row or column in the search direction, and keeps the first pixel step whose gradient passes
 * the polarity and threshold test. It then fits a line through those points and averages their
 * position and strength. Circle search median-blurs the region, runs Cv2.HoughCircles with
 * parameters that may be overridden by name, keeps the largest circle and samples points around
 * it. Both methods run synchronously and return already-completed tasks.
 */
using System.Globalization;
using OpenCvSharp;
using BRAVANIA.Vision.Abstractions;
using BRAVANIA.Vision.Models;

namespace Plugin.Vision.Algorithm.OpenCv.Internal;

/// <summary>
/// 基于 OpenCVSharp 实现的图像几何特征（边缘及圆弧）检测器。
/// </summary>
internal sealed class OpenCvImageGeometryDetector : IImageGeometryDetector
{
    /// <summary>
    /// A line fit needs at least two points, so fewer than two edge points is reported as not
    /// found.
    /// </summary>
    private const int MinimumEdgePointCount = 2;
    /// <summary>
    /// 72 samples place the circle points 5 degrees apart.
    /// </summary>
    private const int CirclePointSampleCount = 72;
    private readonly OpenCvGeometryMeasurement _geometryMeasurement = new();

    public VisionAlgorithmDescriptor Descriptor { get; } = new()
    {
        Id = "opencv-image-geometry-detector",
        Name = "OpenCV Image Geometry Detector",
        Provider = "OpenCvSharp",
        Capabilities = VisionAlgorithmCapability.GeometryDetector,
        Metadata = new Dictionary<string, string>
        {
            ["Engine"] = "OpenCvSharp",
            ["FindEdge"] = "GradientScan",
            ["FindCircle"] = "Cv2.HoughCircles",
        },
    };

    public Task<FindEdgeResult> FindEdgeAsync(
        CapturedImage image,
        FindEdgeOptions options,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentNullException.ThrowIfNull(options);
        cancellationToken.ThrowIfCancellationRequested();

        using var sourceGray = OpenCvImageConvert.ToGray8Mat(image);
        using var roi = CreateRoiMat(sourceGray, options.SearchRegion, out var offsetX, out var offsetY);
        using var smoothedRoi = ApplySmoothing(roi, options.SmoothingRadiusInPixels);
        // A negative threshold is raised to 0. With a threshold of 0 and the both-direction
        // polarity, the first pixel pair of every scan line matches.
        var threshold = Math.Max(0, options.Threshold);
        // Only LeftToRight and RightToLeft walk along rows. Every other direction value walks down
        // columns, and any column direction other than TopToBottom is walked bottom to top.
        var points = options.Direction is VisionEdgeSearchDirection.LeftToRight or VisionEdgeSearchDirection.RightToLeft
            ? ScanVerticalEdges(smoothedRoi, offsetX, offsetY, options.Direction, options.Polarity, threshold, cancellationToken)
            : ScanHorizontalEdges(smoothedRoi, offsetX, offsetY, options.Direction, options.Polarity, threshold, cancellationToken);

        // The search line spans the unsmoothed ROI, which has the same size as the smoothed one,
        // so it marks the searched area in full-image coordinates.
        var searchLine = CreateSearchLine(roi.Width, roi.Height, offsetX, offsetY, options.Direction);
        if (points.Count < MinimumEdgePointCount)
        {
            // Even when the search fails, the zero or one point it found is still returned.
            return Task.FromResult(new FindEdgeResult
            {
                Found = false,
                SearchLine = searchLine,
                EdgePoints = points,
                Message = $"No edge with strength >= {threshold:F2} was found.",
            });
        }

        var fittedLine = _geometryMeasurement.FitLine(points);
        // The reported edge point is the centroid of all scan hits, while the angle comes from the
        // fitted line.
        var edgePoint = new VisionPoint(points.Average(point => point.X), points.Average(point => point.Y));
        var averageStrength = EstimateAverageStrength(smoothedRoi, points, offsetX, offsetY, options.Direction);
        return Task.FromResult(new FindEdgeResult
        {
            Found = true,
            EdgePoint = edgePoint,
            Strength = averageStrength,
            AngleInDegrees = fittedLine.Angle * 180d / Math.PI,
            SearchLine = searchLine,
            EdgePoints = points,
            Message = string.Empty,
        });
    }

    public Task<FindCircleResult> FindCircleAsync(
        CapturedImage image,
        FindCircleOptions options,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentNullException.ThrowIfNull(options);
        cancellationToken.ThrowIfCancellationRequested();

        // A minimum radius of 0 or less is rejected. The maximum may equal the minimum but not be
        // smaller.
        if (options.MinRadiusInPixels <= 0 || options.MaxRadiusInPixels < options.MinRadiusInPixels)
        {
            throw new ArgumentOutOfRangeException(nameof(options), "Circle radius range is invalid.");
        }

        using var sourceGray = OpenCvImageConvert.ToGray8Mat(image);
        using var roi = CreateRoiMat(sourceGray, options.SearchRegion, out var offsetX, out var offsetY);
        using var blurred = new Mat();
        // A 5x5 median blur removes speckle noise that would otherwise produce false edges in the
        // Canny step inside HoughCircles.
        Cv2.MedianBlur(roi, blurred, 5);

        // Math.Round rounds halves to even, so a radius of 2.5 becomes 2 and 3.5 becomes 4.
        var minRadius = (int)Math.Round(options.MinRadiusInPixels);
        var maxRadius = (int)Math.Round(options.MaxRadiusInPixels);
        // Each Hough setting can be overridden by name in options.Parameters. By default a minimum
        // radius of 10 gives a minimum centre distance of 20, and an EdgeThreshold of 50 gives
        // Canny 100 and accumulator 50. Canny, accumulator and dp are each kept at 1 or more.
        var minCenterDistance = ReadDouble(options.Parameters, "MinCenterDistance", Math.Max(minRadius * 2d, 1d));
        var cannyThreshold = Math.Max(1, ReadDouble(options.Parameters, "CannyThreshold", options.EdgeThreshold * 2d));
        var accumulatorThreshold = Math.Max(1, ReadDouble(options.Parameters, "AccumulatorThreshold", options.EdgeThreshold));
        var dp = Math.Max(1, ReadDouble(options.Parameters, "Dp", 1.2));
        var circles = Cv2.HoughCircles(
            blurred,
            HoughModes.Gradient,
            dp,
            minCenterDistance,
            cannyThreshold,
            accumulatorThreshold,
            minRadius,
            maxRadius);
        if (circles.Length == 0)
        {
            return Task.FromResult(new FindCircleResult
            {
                Found = false,
                Message = $"No circle was found in radius range [{minRadius}, {maxRadius}].",
            });
        }

        // The largest-radius candidate is kept, not the one with the most accumulator votes. Score
        // and Error below are fixed values, not measurements.
        var best = circles.OrderByDescending(candidate => candidate.Radius).First();
        // Hough centres are relative to the ROI, so the ROI offset moves them back into full-image
        // coordinates.
        var circle = new VisionCircle(new VisionPoint(best.Center.X + offsetX, best.Center.Y + offsetY), best.Radius);
        var edgePoints = SampleCirclePoints(circle);
        return Task.FromResult(new FindCircleResult
        {
            Found = true,
            Circle = circle,
            Score = 1,
            Error = 0,
            EdgePoints = edgePoints,
            Message = string.Empty,
        });
    }

    private static Mat ApplySmoothing(Mat source, double smoothingRadiusInPixels)
    {
        // A radius that rounds to 0 or less skips blurring, and the input is cloned so the caller
        // can dispose the result on its own.
        var radius = Math.Max(0, (int)Math.Round(smoothingRadiusInPixels));
        if (radius == 0)
        {
            return source.Clone();
        }

        // GaussianBlur needs an odd kernel: a radius of 2 gives 5x5. Passing 0 for sigma lets
        // OpenCV derive sigma from the kernel size.
        var kernel = radius * 2 + 1;
        var output = new Mat();
        Cv2.GaussianBlur(source, output, new Size(kernel, kernel), 0, 0, BorderTypes.Reflect101);
        return output;
    }

    private static Mat CreateRoiMat(Mat source, VisionRegion? region, out int offsetX, out int offsetY)
    {
        if (region is null)
        {
            offsetX = 0;
            offsetY = 0;
            return source.Clone();
        }
        if (region.Shape != VisionRegionShape.Rectangle)
        {
            throw new NotSupportedException("OpenCV geometry detector currently supports rectangle search regions only.");
        }

        // Partial overlap is trimmed to the image. On a 640-wide image, X=-10 with Width=50 gives
        // offset 0 and width 40, and X=630 with Width=50 gives offset 630 and width 10. A region
        // entirely to the right gives width 0 and throws.
        var offsetXValue = Math.Clamp((int)Math.Round(region.Bounds.X), 0, source.Width);
        var offsetYValue = Math.Clamp((int)Math.Round(region.Bounds.Y), 0, source.Height);
        var width = Math.Clamp((int)Math.Round(region.Bounds.X) + (int)Math.Round(region.Bounds.Width) - offsetXValue, 0, source.Width - offsetXValue);
        var height = Math.Clamp((int)Math.Round(region.Bounds.Y) + (int)Math.Round(region.Bounds.Height) - offsetYValue, 0, source.Height - offsetYValue);
        if (width <= 0 || height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(region), "Search region does not intersect the source image.");
        }

        offsetX = offsetXValue;
        offsetY = offsetYValue;
        // The ROI view shares the source's memory, so a clone is returned and it stays valid after
        // the source is disposed.
        using var roiView = new Mat(source, new Rect(offsetXValue, offsetYValue, width, height));
        return roiView.Clone();
    }

    private static List<VisionPoint> ScanVerticalEdges(
        Mat image,
        int offsetX,
        int offsetY,
        VisionEdgeSearchDirection direction,
        VisionEdgePolarity polarity,
        double threshold,
        CancellationToken cancellationToken)
    {
        var result = new List<VisionPoint>();
        // Fewer than two columns leave no pixel pair to compare.
        if (image.Width < 2)
        {
            return result;
        }

        for (var y = 0; y < image.Height; y++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // 按照搜索方向，设置扫描的起始、终止位置及增量步长（如从左向右 step=1, 从右向左 step=-1）。
            var start = direction == VisionEdgeSearchDirection.LeftToRight ? 0 : image.Width - 1;
            var end = direction == VisionEdgeSearchDirection.LeftToRight ? image.Width - 1 : 0;
            var step = direction == VisionEdgeSearchDirection.LeftToRight ? 1 : -1;
            // The loop stops one pixel before end because each step compares pixel x with x+step.
            // The gradient is taken along the search direction, so Positive means brightening in
            // the direction of travel.
            for (var x = start; x != end; x += step)
            {
                var gradient = image.At<byte>(y, x + step) - image.At<byte>(y, x);
                if (MatchesPolarity(gradient, polarity, threshold))
                {
                    // The point sits halfway between the two compared pixels. LeftToRight at x=10
                    // compares pixels 10 and 11 and records 10.5. RightToLeft at x=10 compares
                    // pixels 10 and 9 and records 9.5.
                    result.Add(new VisionPoint(x + offsetX + step * 0.5, y + offsetY));
                    break; // 每个扫描线仅保留第一个符合边缘极性的点。
                }
            }
        }
        return result;
    }

    private static List<VisionPoint> ScanHorizontalEdges(
        Mat image,
        int offsetX,
        int offsetY,
        VisionEdgeSearchDirection direction,
        VisionEdgePolarity polarity,
        double threshold,
        CancellationToken cancellationToken)
    {
        var result = new List<VisionPoint>();
        if (image.Height < 2)
        {
            return result;
        }

        for (var x = 0; x < image.Width; x++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The same start, end and step logic as the row scan is applied down each column.
            var start = direction == VisionEdgeSearchDirection.TopToBottom ? 0 : image.Height - 1;
            var end = direction == VisionEdgeSearchDirection.TopToBottom ? image.Height - 1 : 0;
            var step = direction == VisionEdgeSearchDirection.TopToBottom ? 1 : -1;
            for (var y = start; y != end; y += step)
            {
                var gradient = image.At<byte>(y + step, x) - image.At<byte>(y, x);
                if (MatchesPolarity(gradient, polarity, threshold))
                {
                    // The y coordinate gets the same half-pixel placement as the row scan's x
                    // coordinate.
                    result.Add(new VisionPoint(x + offsetX, y + offsetY + step * 0.5));
                    break;
                }
            }
        }
        return result;
    }

    private static bool MatchesPolarity(int gradient, VisionEdgePolarity polarity, double threshold)
    {
        // 判定极性匹配：正极性检测增量为正，负极性检测增量为负，双极性检测绝对值增量。
        return polarity switch
        {
            VisionEdgePolarity.Positive => gradient >= threshold,
            VisionEdgePolarity.Negative => -gradient >= threshold,
            _ => Math.Abs(gradient) >= threshold,
        };
    }

    private static double EstimateAverageStrength(
        Mat image,
        IReadOnlyList<VisionPoint> points,
        int offsetX,
        int offsetY,
        VisionEdgeSearchDirection direction)
    {
        var strengths = new List<double>(points.Count);
        foreach (var point in points)
        {
            // Half-pixel positions are rounded to even: 10.5 and 9.5 both become 10.
            var x = (int)Math.Round(point.X - offsetX);
            var y = (int)Math.Round(point.Y - offsetY);
            if (direction is VisionEdgeSearchDirection.LeftToRight or VisionEdgeSearchDirection.RightToLeft)
            {
                var previous = Math.Clamp(x - 1, 0, image.Width - 1);
                var next = Math.Clamp(x + 1, 0, image.Width - 1);
                // Strength is the absolute difference of the pixels on either side, two apart,
                // clamped at the borders. A point at 10.5 measures pixels 11 and 9, and polarity
                // plays no part here.
                strengths.Add(Math.Abs(image.At<byte>(y, next) - image.At<byte>(y, previous)));
            }
            else
            {
                var previous = Math.Clamp(y - 1, 0, image.Height - 1);
                var next = Math.Clamp(y + 1, 0, image.Height - 1);
                strengths.Add(Math.Abs(image.At<byte>(next, x) - image.At<byte>(previous, x)));
            }
        }

        // An empty list yields 0, though FindEdgeAsync calls this only when it has at least two
        // points.
        return strengths.Count == 0 ? 0 : strengths.Average();
    }

    private static VisionLine CreateSearchLine(
        int width,
        int height,
        int offsetX,
        int offsetY,
        VisionEdgeSearchDirection direction)
    {
        // The line runs through the middle of the ROI, from where the search starts to where it
        // ends. For a 100x50 ROI at (20,30), LeftToRight gives (20,55) to (119,55). Unlisted
        // directions fall back to left to right.
        return direction switch
        {
            VisionEdgeSearchDirection.RightToLeft => new VisionLine(
                new VisionPoint(offsetX + width - 1, offsetY + height / 2d),
                new VisionPoint(offsetX, offsetY + height / 2d)),
            VisionEdgeSearchDirection.TopToBottom => new VisionLine(
                new VisionPoint(offsetX + width / 2d, offsetY),
                new VisionPoint(offsetX + width / 2d, offsetY + height - 1)),
            VisionEdgeSearchDirection.BottomToTop => new VisionLine(
                new VisionPoint(offsetX + width / 2d, offsetY + height - 1),
                new VisionPoint(offsetX + width / 2d, offsetY)),
            _ => new VisionLine(
                new VisionPoint(offsetX, offsetY + height / 2d),
                new VisionPoint(offsetX + width - 1, offsetY + height / 2d)),
        };
    }

    private static IReadOnlyList<VisionPoint> SampleCirclePoints(VisionCircle circle)
    {
        var points = new List<VisionPoint>(CirclePointSampleCount);
        for (var index = 0; index < CirclePointSampleCount; index++)
        {
            // The first sample is at (cx + r, cy). Because image y grows downward, increasing
            // angles go clockwise on screen.
            var angle = index * Math.PI * 2d / CirclePointSampleCount;
            points.Add(new VisionPoint(
                circle.Center.X + Math.Cos(angle) * circle.Radius,
                circle.Center.Y + Math.Sin(angle) * circle.Radius));
        }
        return points;
    }

    private static double ReadDouble(IReadOnlyDictionary<string, object?> parameters, string key, double defaultValue)
    {
        // A missing key or a null value falls back to the default.
        if (!parameters.TryGetValue(key, out var value) || value is null)
        {
            return defaultValue;
        }
        // Boxed double, float, int and long values are widened to double, and strings are parsed
        // with the invariant culture. Any other type, or a string that does not parse, also gives
        // the default.
        return value switch
        {
            double doubleValue => doubleValue,
            float floatValue => floatValue,
            int intValue => intValue,
            long longValue => longValue,
            string text when double.TryParse(text, CultureInfo.InvariantCulture, out var parsed) => parsed,
            _ => defaultValue,
        };
    }
}
