/*
 * Checks the line fit, the circle fit and the point distance on small point sets whose answers can
 * be worked out by hand. It also checks that each fit refuses a set with too few points.
 */
using static Plugin.Vision.Algorithm.OpenCv.Tests.PluginHost;

namespace Plugin.Vision.Algorithm.OpenCv.Tests;

public sealed class GeometryMeasurementTests
{
    private readonly IGeometryMeasurement _measurement = Resolve<IGeometryMeasurement>();

    [Fact]
    public void Line_fit_gives_endpoints_angle_length_and_rms_error()
    {
        // The least-squares line here is y = 0: the mean of x is 3 and the sum of (x - 3)·y is -3
        // + 1 - 1 + 3 = 0, so the slope is 0. Every point lies 1 from the line, so the RMS error
        // is 1. The endpoints project from x = 0 and x = 6, giving a length of 6. Their order
        // isn't fixed, hence Min and Max, and the angle is checked through its sine so that either
        // 0 or 180 degrees passes.
        var line = _measurement.FitLine([new(0, 1), new(2, -1), new(4, -1), new(6, 1)]);
        Assert.Equal(0, Math.Min(line.StartX, line.EndX), 3);
        Assert.Equal(6, Math.Max(line.StartX, line.EndX), 3);
        Assert.Equal((0d, 0d), (Math.Round(line.StartY, 3), Math.Round(line.EndY, 3)));
        Assert.Equal(0, Math.Sin(line.Angle), 3);
        Assert.Equal(6, line.Length, 3);
        Assert.Equal(1, line.Error, 3);
        Assert.Throws<ArgumentException>(() => _measurement.FitLine([new(1, 1)]));
    }

    [Fact]
    public void Circle_fit_gives_centre_and_radius()
    {
        // All four points lie at distance 4 from (5, -3): two of them sit left and right of the
        // centre, and two sit above and below it.
        var circle = _measurement.FitCircle([new(9, -3), new(1, -3), new(5, 1), new(5, -7)]);
        Assert.Equal(5, circle.CenterX, 2);
        Assert.Equal(-3, circle.CenterY, 2);
        Assert.Equal(4, circle.Radius, 2);
        Assert.Equal(4, circle.PointCount);
        Assert.Throws<ArgumentException>(() => _measurement.FitCircle([new(0, 0), new(1, 1)]));
    }

    [Fact]
    public void Distance_between_two_points()
    {
        // A 3-4-5 triangle: dx is 3 and dy is 4, so the distance is exactly 5.
        Assert.Equal(5, _measurement.MeasureDistance(new(1, 2), new(4, 6)).Distance, 9);
    }
}
