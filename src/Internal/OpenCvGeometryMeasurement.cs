/*
 * Fits lines and circles to point sets and measures point-to-point distance, using OpenCV for the
 * fits and computing extents and error figures itself. Each method is stateless and works only on
 * the points passed in. Error is reported as the root-mean-square distance of the points from the
 * fitted shape.
 */
using OpenCvSharp;
using BRAVANIA.Vision.Abstractions;
using BRAVANIA.Vision.Models;

namespace Plugin.Vision.Algorithm.OpenCv.Internal;

internal sealed class OpenCvGeometryMeasurement : IGeometryMeasurement
{
    public VisionAlgorithmDescriptor Descriptor { get; } = new()
    {
        Id = "opencv-geometry-measurement",
        Name = "OpenCV Geometry Measurement",
        Provider = "OpenCvSharp",
        Capabilities = VisionAlgorithmCapability.GeometryMeasurement,
        Metadata = new Dictionary<string, string>
        {
            ["Engine"] = "OpenCvSharp",
            ["FitLine"] = "Cv2.FitLine",
            ["FitCircle"] = "Cv2.MinEnclosingCircle"
        }
    };

    public LineResult FitLine(IReadOnlyList<VisionPoint> points)
    {
        ArgumentNullException.ThrowIfNull(points);
        if (points.Count < 2)
        {
            throw new ArgumentException("At least two points are required to fit a line.", nameof(points));
        }

        var cvPoints = points.Select(point => new Point2f((float)point.X, (float)point.Y)).ToArray();
        // The L2 fit returns a direction vector and one point on the line, not endpoints. The
        // direction is normalized below so that projections and residuals come out in the points'
        // own units.
        var line = Cv2.FitLine(cvPoints, DistanceTypes.L2, 0, 0.01, 0.01);
        var directionX = line.Vx;
        var directionY = line.Vy;
        var directionLength = Math.Sqrt(directionX * directionX + directionY * directionY);
        if (directionLength <= double.Epsilon)
        {
            throw new InvalidOperationException("OpenCV returned a degenerate line.");
        }
        directionX /= directionLength;
        directionY /= directionLength;

        var origin = (X: line.X1, Y: line.Y1);
        var minProjection = double.PositiveInfinity;
        var maxProjection = double.NegativeInfinity;
        var squaredError = 0d;
        // Each point is projected onto the line to find the segment's extent, and its
        // perpendicular distance (the cross product with the unit direction) is accumulated.
        // Example: points (0,0), (2,0), (4,0) with origin (2,0) and direction (1,0) give
        // projections -2, 0 and 2 and residuals of 0. The segment then runs from (0,0) to (4,0)
        // with Length 4 and Error 0.
        foreach (var point in points)
        {
            var relativeX = point.X - origin.X;
            var relativeY = point.Y - origin.Y;
            var projection = relativeX * directionX + relativeY * directionY;
            minProjection = Math.Min(minProjection, projection);
            maxProjection = Math.Max(maxProjection, projection);
            var residual = Math.Abs(relativeX * directionY - relativeY * directionX);
            squaredError += residual * residual;
        }

        var startX = origin.X + minProjection * directionX;
        var startY = origin.Y + minProjection * directionY;
        var endX = origin.X + maxProjection * directionX;
        var endY = origin.Y + maxProjection * directionY;
        var length = Math.Sqrt(Math.Pow(endX - startX, 2) + Math.Pow(endY - startY, 2));
        // Angle is in radians from start to end, so it follows the direction OpenCV chose; a
        // direction pointing the other way would give an angle differing by pi.
        return new LineResult
        {
            StartX = startX,
            StartY = startY,
            EndX = endX,
            EndY = endY,
            Angle = Math.Atan2(endY - startY, endX - startX),
            Length = length,
            Error = Math.Sqrt(squaredError / points.Count),
            PointCount = points.Count
        };
    }

    public CircleResult FitCircle(IReadOnlyList<VisionPoint> points)
    {
        ArgumentNullException.ThrowIfNull(points);
        if (points.Count < 3)
        {
            throw new ArgumentException("At least three points are required to fit a circle.", nameof(points));
        }

        var cvPoints = points.Select(point => new Point2f((float)point.X, (float)point.Y)).ToArray();
        // This is the smallest circle enclosing all the points, not a least-squares fit, so every
        // point lies on or inside it and an outlier enlarges it. Example: (0,0), (2,0) and (1,1)
        // give center (1,0), radius 1 and Error 0.
        Cv2.MinEnclosingCircle(cvPoints, out var center, out var radius);
        // A zero radius occurs when all the points coincide.
        if (radius <= 0f)
        {
            throw new InvalidOperationException("OpenCV returned a degenerate circle.");
        }
        var squaredError = points.Sum(point =>
        {
            var dx = point.X - center.X;
            var dy = point.Y - center.Y;
            return Math.Pow(Math.Sqrt(dx * dx + dy * dy) - radius, 2);
        });
        return new CircleResult
        {
            CenterX = center.X,
            CenterY = center.Y,
            Radius = radius,
            Error = Math.Sqrt(squaredError / points.Count),
            PointCount = points.Count
        };
    }

    public DistanceResult MeasureDistance(VisionPoint start, VisionPoint end)
    {
        // Plain Euclidean distance in the points' own units; (0,0) to (3,4) gives 5.
        var deltaX = end.X - start.X;
        var deltaY = end.Y - start.Y;
        return new DistanceResult
        {
            StartX = start.X,
            StartY = start.Y,
            EndX = end.X,
            EndY = end.Y,
            Distance = Math.Sqrt(deltaX * deltaX + deltaY * deltaY)
        };
    }
}
