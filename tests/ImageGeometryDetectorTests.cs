/*
 * Checks edge and circle detection on synthetic Gray8 images built with Gray. Step images with a
 * known edge position are scanned in all four directions, and the tests also cover search regions
 * that overlap the image partly or not at all. A filled disc with a known centre and radius is
 * checked against a blank image and against an inverted radius range.
 */
using static Plugin.Vision.Algorithm.OpenCv.Tests.PluginHost;

namespace Plugin.Vision.Algorithm.OpenCv.Tests;

public sealed class ImageGeometryDetectorTests
{
    private readonly IImageGeometryDetector _detector = Resolve<IImageGeometryDetector>();

    [Fact]
    public async Task Step_edge_is_found_in_each_direction_at_the_half_pixel_with_polarity_honoured()
    {
        // Dark to bright at x = 20 in one image and at y = 10 in the other.
        var columns = Gray(40, 20, (x, _) => x < 20 ? (byte)30 : (byte)220);
        // Same step as columns, turned so that the edge runs along the rows.
        var rows = Gray(40, 20, (_, y) => y < 10 ? (byte)30 : (byte)220);
        // The region covers x 5 to 34 and y 2 to 16. Scan lines across the columns image are rows
        // 2 to 16, whose mean y is 9. Scan lines across the rows image are columns 5 to 34, whose
        // mean x is 19.5. The edge itself lies between pixels 19 and 20 (or rows 9 and 10), hence
        // the half pixel.
        var region = new VisionRegion { Bounds = new VisionRect(5, 2, 30, 15) };
        // The edge point is the centroid of the hits, one per scan line inside the region.
        var cases = new[]
        {
            (columns, VisionEdgeSearchDirection.LeftToRight, VisionEdgePolarity.Positive, new VisionPoint(19.5, 9)),
            (columns, VisionEdgeSearchDirection.RightToLeft, VisionEdgePolarity.Negative, new VisionPoint(19.5, 9)),
            (rows, VisionEdgeSearchDirection.TopToBottom, VisionEdgePolarity.Positive, new VisionPoint(19.5, 9.5)),
            (rows, VisionEdgeSearchDirection.BottomToTop, VisionEdgePolarity.Negative, new VisionPoint(19.5, 9.5)),
        };
        // Polarity follows the scan direction. Right to left or bottom to top, the same
        // dark-to-bright step is met going from bright to dark, so it counts as negative.
        foreach (var (image, direction, polarity, expected) in cases)
        {
            // The step rises by 190, well above the threshold of 50.
            var found = await _detector.FindEdgeAsync(image, new FindEdgeOptions { SearchRegion = region, Direction = direction, Polarity = polarity, Threshold = 50 });
            Assert.True(found.Found, direction.ToString());
            Assert.Equal(expected, found.EdgePoint);
            // Asking for the other polarity over the same step must find nothing, which shows the
            // polarity setting really filters hits.
            var opposite = polarity == VisionEdgePolarity.Positive ? VisionEdgePolarity.Negative : VisionEdgePolarity.Positive;
            Assert.False((await _detector.FindEdgeAsync(image, new FindEdgeOptions { SearchRegion = region, Direction = direction, Polarity = opposite, Threshold = 50 })).Found);
        }

        // A region hanging off the left edge is cut to its overlap, x 0..14, which holds no edge.
        FindEdgeOptions Left(double x, double width) => new() { SearchRegion = new VisionRegion { Bounds = new VisionRect(x, 2, width, 15) }, Threshold = 50 };
        Assert.False((await _detector.FindEdgeAsync(columns, Left(-30, 45))).Found);
        // Here the rectangle spans x from -50 to -30 and doesn't touch the image, so it is refused
        // instead of being clipped.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => _detector.FindEdgeAsync(columns, Left(-50, 20)));

        // With no search region the whole uniform image is scanned and no gradient exists, so the
        // result reports failure through Found and Message rather than throwing.
        var flat = await _detector.FindEdgeAsync(Gray(40, 20, (_, _) => 90), new FindEdgeOptions { Threshold = 50, Polarity = VisionEdgePolarity.Both });
        Assert.False(flat.Found);
        Assert.StartsWith("No edge", flat.Message);
    }

    [Fact]
    public async Task Disc_is_found_with_centre_and_radius_and_a_blank_image_has_none()
    {
        var options = new FindCircleOptions { MinRadiusInPixels = 10, MaxRadiusInPixels = 30, EdgeThreshold = 30 };
        // The disc has its centre at (50, 45) and a radius of sqrt(400) = 20. The asserts below
        // allow 1.5 pixels either way.
        var disc = Gray(100, 100, (x, y) => (x - 50) * (x - 50) + (y - 45) * (y - 45) <= 400 ? (byte)255 : (byte)0);
        var found = await _detector.FindCircleAsync(disc, options);
        Assert.True(found.Found);
        Assert.InRange(found.Circle.Center.X, 48.5, 51.5);
        Assert.InRange(found.Circle.Center.Y, 43.5, 46.5);
        Assert.InRange(found.Circle.Radius, 18.5, 21.5);

        var blank = await _detector.FindCircleAsync(Gray(100, 100, (_, _) => 0), options);
        Assert.False(blank.Found);
        Assert.StartsWith("No circle", blank.Message);

        // A minimum radius above the maximum is expected to be refused as out of range.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => _detector.FindCircleAsync(disc, new FindCircleOptions { MinRadiusInPixels = 30, MaxRadiusInPixels = 10 }));
    }
}
