/*
 * Checks the barcode reader by loading PNG files from the testdata folder beside the test binaries
 * through the codec and passing each image to DecodeAsync. The tests cover the type and content
 * reported for an EAN-13 code and a QR code, the effect of a type filter, and the coordinate frame
 * used when a search region is given.
 */
using static Plugin.Vision.Algorithm.OpenCv.Tests.PluginHost;

namespace Plugin.Vision.Algorithm.OpenCv.Tests;

public sealed class BarcodeReaderTests
{
    /// <summary>
    /// Resolve builds a new provider on every call, so the reader and the codec come from two
    /// separate providers, and every test class instance gets its own pair.
    /// </summary>
    private readonly IBarcodeReader _reader = Resolve<IBarcodeReader>();
    private readonly IImageCodec _codec = Resolve<IImageCodec>();

    private async Task<IReadOnlyList<BarcodeResult>> Read(string file, BarcodeReadOptions options) =>
        (await _reader.DecodeAsync(await _codec.LoadAsync(Path.Combine(AppContext.BaseDirectory, "testdata", file)), options)).Barcodes;

    [Fact]
    public async Task Ean13_and_qr_are_read_and_a_type_filter_leaves_out_the_others()
    {
        var ean = Assert.Single(await Read("ean13.png", new BarcodeReadOptions()));
        Assert.Equal(("EAN_13", "4006381333931"), (ean.BarcodeType, ean.Content));
        var qr = Assert.Single(await Read("qr.png", new BarcodeReadOptions()));
        Assert.Equal(("QR_CODE", "LOT-2026-0042"), (qr.BarcodeType, qr.Content));

        // Each filter names only a type that the image doesn't hold. The same images decoded one
        // code each without a filter, so an empty result here means the filter dropped that code.
        Assert.Empty(await Read("ean13.png", new BarcodeReadOptions { BarcodeTypes = ["QR_CODE"] }));
        Assert.Empty(await Read("qr.png", new BarcodeReadOptions { BarcodeTypes = ["ean-13"] }));
    }

    [Fact]
    public async Task A_search_region_reports_full_image_coordinates()
    {
        var whole = Assert.Single(await Read("qr.png", new BarcodeReadOptions()));
        // The region is cut out of the full image before decoding. The centre must still agree
        // with the unfiltered read to within one pixel, so the reader has to add the region's
        // offset back; for example, a centre at x 60 inside the region must be reported as 64.
        var region = new VisionRegion { Bounds = new VisionRect(4, 6, 128, 126) };
        var part = Assert.Single(await Read("qr.png", new BarcodeReadOptions { Region = region }));
        Assert.InRange(part.CenterX - whole.CenterX, -1, 1);
        Assert.InRange(part.CenterY - whole.CenterY, -1, 1);

        // The rectangle spans x from -200 to -100 and has no overlap with the image at all, which
        // the reader is expected to refuse rather than treat as an empty result.
        var leftOfImage = new VisionRegion { Bounds = new VisionRect(-200, 0, 100, 132) };
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => Read("qr.png", new BarcodeReadOptions { Region = leftOfImage }));
    }
}
