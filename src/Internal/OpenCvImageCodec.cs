/*
 * Loads, saves, encodes and decodes images through OpenCV's image reader and writer. All work is
 * synchronous; the async methods check cancellation once up front and return completed tasks.
 * Before writing or encoding, RGB and RGBA pixels are reordered into OpenCV's BGR and BGRA layout
 * in a temporary Mat. That temporary is disposed in a finally block, while the original Mat is
 * disposed by its using statement.
 */
using OpenCvSharp;
using BRAVANIA.Vision.Abstractions;
using BRAVANIA.Vision.Models;

namespace Plugin.Vision.Algorithm.OpenCv.Internal;

internal sealed class OpenCvImageCodec : IImageCodec
{
    public VisionAlgorithmDescriptor Descriptor { get; } = new()
    {
        Id = "opencv-image-codec",
        Name = "OpenCV Image Codec",
        Provider = "OpenCvSharp",
        Capabilities = VisionAlgorithmCapability.ImageCodec,
        Metadata = new Dictionary<string, string>
        {
            ["Engine"] = "OpenCvSharp",
            ["Formats"] = "bmp,jpeg,png,tiff,webp"
        }
    };

    public Task<CapturedImage> LoadAsync(string path, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("Image path cannot be empty.", nameof(path));
        }
        // A directory is rejected up front with an IOException instead of being handed to the
        // OpenCV reader.
        if (Directory.Exists(path))
        {
            throw new IOException("Image path points to a directory: " + path);
        }
        cancellationToken.ThrowIfCancellationRequested();
        // Unchanged keeps the stored channel count and bit depth, including alpha, instead of
        // forcing a 3-channel 8-bit image.
        using var source = Cv2.ImRead(path, ImreadModes.Unchanged);
        return Task.FromResult(OpenCvImageConvert.ToCapturedImage(source, path));
    }

    public Task SaveAsync(CapturedImage image, string path, VisionImageFileFormat format = VisionImageFileFormat.Automatic, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(image);
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("Image path cannot be empty.", nameof(path));
        }
        cancellationToken.ThrowIfCancellationRequested();
        using var mat = OpenCvImageConvert.ToMat(image);
        var output = ConvertToOpenCvChannelOrder(mat, image.PixelFormat);
        try
        {
            // An explicit format picks the encoder; Automatic leaves it to the path's extension.
            if (format != VisionImageFileFormat.Automatic)
            {
                // The encoder follows the requested format even when the path has a different
                // extension, since the bytes are written to the path as they are.
                Cv2.ImEncode(ResolveExtension(format), output, out var encoded);
                File.WriteAllBytes(path, encoded);
            }
            else if (!Cv2.ImWrite(path, output))
            {
                // ImWrite reports a failed write by returning false, which is turned into an
                // exception here.
                throw new IOException("OpenCV failed to write image: " + path);
            }
        }
        finally
        {
            // output is the same object as mat when no reordering was needed; disposing it here as
            // well would dispose mat twice.
            if (!ReferenceEquals(output, mat))
            {
                output.Dispose();
            }
        }
        return Task.CompletedTask;
    }

    public CapturedImage Decode(ReadOnlyMemory<byte> encodedData, VisionImageFileFormat format = VisionImageFileFormat.Automatic)
    {
        if (encodedData.IsEmpty)
        {
            throw new ArgumentException("Encoded image data cannot be empty.", nameof(encodedData));
        }
        // The encoded bytes are copied into a single-column 8-bit Mat, the input ImDecode takes;
        // no file path is attached to the decoded image.
        using var encoded = Mat.FromPixelData(encodedData.Length, 1, MatType.CV_8UC1, encodedData.ToArray());
        using var source = Cv2.ImDecode(encoded, ImreadModes.Unchanged);
        return OpenCvImageConvert.ToCapturedImage(source, null);
    }

    public byte[] Encode(CapturedImage image, VisionImageFileFormat format)
    {
        ArgumentNullException.ThrowIfNull(image);
        using var mat = OpenCvImageConvert.ToMat(image);
        var output = ConvertToOpenCvChannelOrder(mat, image.PixelFormat);
        try
        {
            // Automatic maps to PNG in ResolveExtension, so Encode produces BMP, JPEG, TIFF or PNG
            // bytes and throws NotSupportedException for any other format.
            Cv2.ImEncode(ResolveExtension(format), output, out var encoded);
            return encoded;
        }
        finally
        {
            if (!ReferenceEquals(output, mat))
            {
                output.Dispose();
            }
        }
    }

    private static Mat ConvertToOpenCvChannelOrder(Mat mat, VisionImagePixelFormat pixelFormat)
    {
        // Only Rgb24 and Rgba32 need their channels swapped. Every other pixel format returns the
        // same Mat, which callers detect with ReferenceEquals.
        if (pixelFormat == VisionImagePixelFormat.Rgb24)
        {
            var bgr = new Mat();
            Cv2.CvtColor(mat, bgr, ColorConversionCodes.RGB2BGR);
            return bgr;
        }
        if (pixelFormat == VisionImagePixelFormat.Rgba32)
        {
            var bgra = new Mat();
            Cv2.CvtColor(mat, bgra, ColorConversionCodes.RGBA2BGRA);
            return bgra;
        }
        return mat;
    }

    private static string ResolveExtension(VisionImageFileFormat format) => format switch
    {
        VisionImageFileFormat.Bmp => ".bmp",
        VisionImageFileFormat.Jpeg => ".jpg",
        VisionImageFileFormat.Tiff => ".tiff",
        VisionImageFileFormat.Automatic or VisionImageFileFormat.Png => ".png",
        _ => throw new NotSupportedException($"OpenCV image codec does not support encoding format {format}.")
    };
}
