/*
 * Checks pixel-format conversion, thresholding, blurring and cropping on tiny images whose results
 * can be computed by hand. It also checks that camera id, frame number and metadata carry over,
 * and that unsupported conversions, shapes and regions are refused.
 */
using static Plugin.Vision.Algorithm.OpenCv.Tests.PluginHost;

namespace Plugin.Vision.Algorithm.OpenCv.Tests;

public sealed class ImagePreprocessorTests
{
    private readonly IImagePreprocessor _preprocessor = Resolve<IImagePreprocessor>();

    // Red, green, blue and white, 2x2.
    private static CapturedImage Colours() => new()
    {
        Data = [255, 0, 0, 0, 255, 0, 0, 0, 255, 255, 255, 255],
        Width = 2,
        Height = 2,
        Channels = 3,
        BitsPerPixel = 8,
        PixelFormat = VisionImagePixelFormat.Rgb24,
        CameraId = "cam-1",
        FrameNumber = 42,
        Metadata = new Dictionary<string, object?> { ["Lot"] = "A7" },
    };

    [Fact]
    public void Convert_to_gray_carries_identity_and_same_format_gives_a_copy()
    {
        var source = Colours();
        var gray = _preprocessor.ConvertPixelFormat(source, VisionImagePixelFormat.Gray8);
        Assert.Equal(VisionImagePixelFormat.Gray8, gray.PixelFormat);
        // These values fit the usual luma weights 0.299, 0.587 and 0.114: 255 × 0.299 ≈ 76, 255 ×
        // 0.587 ≈ 150 and 255 × 0.114 ≈ 29. Red giving 76 rather than 29 shows the source is read
        // in RGB order.
        Assert.Equal([76, 150, 29, 255], gray.Data);
        Assert.Equal(("cam-1", 42L, "A7"), (gray.CameraId, gray.FrameNumber, gray.Metadata["Lot"]));

        // Asking for the format the image already has must still return a new image object with
        // equal bytes.
        var copy = _preprocessor.ConvertPixelFormat(source, VisionImagePixelFormat.Rgb24);
        Assert.NotSame(source, copy);
        Assert.Equal(VisionImagePixelFormat.Rgb24, copy.PixelFormat);
        Assert.Equal(source.Data, copy.Data);

        // Rgb24 to Bgr24 is expected to throw NotSupportedException.
        Assert.Throws<NotSupportedException>(() => _preprocessor.ConvertPixelFormat(source, VisionImagePixelFormat.Bgr24));
    }

    [Fact]
    public void Threshold_sets_pixels_above_it_to_max_value()
    {
        // Only values strictly above the threshold are set to 200, so 100 drops to 0 while 101
        // rises to 200.
        var result = _preprocessor.Threshold(Image(VisionImagePixelFormat.Gray8, 4, 1, 10, 100, 101, 250), 100, 200);
        Assert.Equal([0, 0, 200, 200], result.Data);
    }

    [Fact]
    public void Blur_smooths_a_step_and_radius_zero_leaves_it()
    {
        // Index 5 is the last dark pixel of the first row and index 6 is the first bright one. A
        // radius of 2 must pull each of them partway toward the other without crossing the
        // midpoint.
        var step = Gray(12, 3, (x, _) => x < 6 ? (byte)0 : (byte)255);
        Assert.Equal(step.Data, _preprocessor.Blur(step, 0).Data);
        var blurred = _preprocessor.Blur(step, 2);
        Assert.InRange(blurred.Data[5], 1, 127);
        Assert.InRange(blurred.Data[6], 128, 254);
    }

    [Fact]
    public void Crop_keeps_the_pixel_format_clamps_at_edges_and_refuses_bad_regions()
    {
        var source = Colours();
        // The 1 × 1 crop at the origin is the red pixel, still in RGB byte order.
        var corner = _preprocessor.Crop(source, new VisionRegion { Bounds = new VisionRect(0, 0, 1, 1) });
        Assert.Equal(VisionImagePixelFormat.Rgb24, corner.PixelFormat);
        Assert.Equal([255, 0, 0], corner.Data);

        // The rectangle reaches past the 2 × 2 image and is clipped to its bottom-right pixel, the
        // white one.
        var clamped = _preprocessor.Crop(source, new VisionRegion { Bounds = new VisionRect(1, 1, 5, 5) });
        Assert.Equal((1, 1), (clamped.Width, clamped.Height));
        Assert.Equal([255, 255, 255], clamped.Data);

        // Clipped to the overlap at x 0 and y 0, which holds only the red pixel.
        var aboveLeft = _preprocessor.Crop(source, new VisionRegion { Bounds = new VisionRect(-1, -1, 2, 2) });
        Assert.Equal((1, 1), (aboveLeft.Width, aboveLeft.Height));
        Assert.Equal([255, 0, 0], aboveLeft.Data);

        // Both rectangles have no overlap with the image, one past its far corner and one before
        // its origin.
        Assert.Throws<ArgumentOutOfRangeException>(() => _preprocessor.Crop(source, new VisionRegion { Bounds = new VisionRect(5, 5, 2, 2) }));
        Assert.Throws<ArgumentOutOfRangeException>(() => _preprocessor.Crop(source, new VisionRegion { Bounds = new VisionRect(-5, -5, 2, 2) }));
        // Only rectangular regions can be cropped; a circle is expected to throw
        // NotSupportedException.
        Assert.Throws<NotSupportedException>(() => _preprocessor.Crop(source, new VisionRegion { Shape = VisionRegionShape.Circle, Bounds = new VisionRect(0, 0, 1, 1) }));
    }
}
