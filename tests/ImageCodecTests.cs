/*
 * Round-trips small images through the codec, both through files in a temporary folder and through
 * in-memory Encode and Decode. The tests check the channel order after loading, how the container
 * format is chosen, the error allowed for lossy JPEG, and the exceptions for bad paths,
 * unsupported formats and empty data.
 */
using static Plugin.Vision.Algorithm.OpenCv.Tests.PluginHost;

namespace Plugin.Vision.Algorithm.OpenCv.Tests;

public sealed class ImageCodecTests
{
    private readonly IImageCodec _codec = Resolve<IImageCodec>();

    [Fact]
    public async Task Saved_images_load_back_in_bgr_order_and_bad_paths_are_refused()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var rgbPath = Path.Combine(folder, "rgb.png");
        var bgrPath = Path.Combine(folder, "bgr.bmp");
        // Each image is two pixels in one row, since its height is 6 bytes / (2 × 3) = 1. The
        // first pixel's bytes are 255, 0, 0 and the second's are 0, 0, 200.
        await _codec.SaveAsync(Image(VisionImagePixelFormat.Rgb24, 2, 3, 255, 0, 0, 0, 0, 200), rgbPath);
        await _codec.SaveAsync(Image(VisionImagePixelFormat.Bgr24, 2, 3, 255, 0, 0, 0, 0, 200), bgrPath);

        var fromRgb = await _codec.LoadAsync(rgbPath);
        Assert.Equal(VisionImagePixelFormat.Bgr24, fromRgb.PixelFormat);
        // Loading always yields Bgr24, so the RGB image's bytes come back with each pixel
        // reversed: 255, 0, 0 becomes 0, 0, 255, and 0, 0, 200 becomes 200, 0, 0.
        Assert.Equal([0, 0, 255, 200, 0, 0], fromRgb.Data);
        Assert.Equal(rgbPath, fromRgb.SourcePath);
        Assert.Equal([255, 0, 0, 0, 0, 200], (await _codec.LoadAsync(bgrPath)).Data);

        // An explicit format wins over the path's extension.
        var explicitPath = Path.Combine(folder, "explicit.img");
        await _codec.SaveAsync(Image(VisionImagePixelFormat.Bgr24, 2, 3, 255, 0, 0, 0, 0, 200), explicitPath, VisionImageFileFormat.Bmp);
        // BMP files begin with the two ASCII bytes BM. The .img extension gives no hint of a
        // format, so these bytes show that the explicit argument chose the container.
        Assert.Equal("BM"u8.ToArray(), File.ReadAllBytes(explicitPath)[..2]);
        Assert.Equal([255, 0, 0, 0, 0, 200], (await _codec.LoadAsync(explicitPath)).Data);

        // A blank path is expected to be refused as an argument, while a path that names a
        // directory is expected to fail as an I/O error.
        await Assert.ThrowsAsync<ArgumentException>(() => _codec.LoadAsync(" "));
        await Assert.ThrowsAsync<IOException>(() => _codec.LoadAsync(folder));
        Directory.Delete(folder, true);
    }

    [Fact]
    public void Supported_formats_encode_and_decode_back_and_others_are_refused()
    {
        // The image is 64 pixels of one colour, 192 bytes in all, so with a width of 8 and 3
        // channels its height is 192 / 24 = 8.
        var image = Image(VisionImagePixelFormat.Bgr24, 8, 3, Enumerable.Repeat<byte[]>([10, 120, 240], 64).SelectMany(pixel => pixel).ToArray());
        foreach (var format in new[] { VisionImageFileFormat.Png, VisionImageFileFormat.Jpeg, VisionImageFileFormat.Bmp, VisionImageFileFormat.Tiff, VisionImageFileFormat.Automatic })
        {
            // Decode gets no format here, so it has to detect the container from the bytes,
            // including those written under Automatic.
            var decoded = _codec.Decode(_codec.Encode(image, format));
            Assert.Equal((8, 8, VisionImagePixelFormat.Bgr24), (decoded.Width, decoded.Height, decoded.PixelFormat));
            // Only JPEG is lossy and may move each byte by up to 3. Every other format, Automatic
            // included, must return the bytes exactly.
            var tolerance = format == VisionImageFileFormat.Jpeg ? 3 : 0;
            Assert.All(decoded.Data.Zip(image.Data), pair => Assert.InRange(pair.First - pair.Second, -tolerance, tolerance));
        }

        Assert.Throws<NotSupportedException>(() => _codec.Encode(image, VisionImageFileFormat.Webp));
        Assert.Throws<ArgumentException>(() => _codec.Decode(ReadOnlyMemory<byte>.Empty));
    }
}
