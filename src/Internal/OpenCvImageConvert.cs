/*
 * Converts images between the VisionLite CapturedImage model and OpenCV Mat by copying the raw
 * pixel bytes in both directions, mapping pixel format to MatType going in and MatType back to a
 * pixel format coming out. ToMat checks the format and the buffer length before copying.
 * ToGray8Mat builds on ToMat and adds a colour-to-gray step. CloneMetadata builds on
 * ToCapturedImage so that processed output carries over the source's path, camera, frame number
 * and metadata. Every method returns a new Mat or image, and the caller owns and disposes any Mat
 * it gets back.
 */
using System.Runtime.InteropServices;
using OpenCvSharp;
using BRAVANIA.Vision.Models;

namespace Plugin.Vision.Algorithm.OpenCv.Internal;

/// <summary>
/// OpenCV Mat 与 VisionLite <see cref="CapturedImage"/> 的双向转换工具类。
/// </summary>
internal static class OpenCvImageConvert
{
    /// <summary>
    /// 将 OpenCV Mat 转换为 CapturedImage。
    /// </summary>
    public static CapturedImage ToCapturedImage(Mat mat, string? sourcePath = null)
    {
        ArgumentNullException.ThrowIfNull(mat);
        if (mat.Empty())
        {
            throw new ArgumentException("OpenCV image is empty.", nameof(mat));
        }

        // A fresh clone owns a continuous buffer, which the single Marshal.Copy below relies on.
        using var continuous = mat.Clone();
        var channels = continuous.Channels();
        var pixelFormat = ResolvePixelFormat(continuous.Type(), channels);
        // The element size already covers all channels, so a 640x480 CV_8UC3 clone gives 307200 *
        // 3 = 921600 bytes; checked makes an oversized image throw OverflowException instead of
        // wrapping.
        var byteCount = checked((int)(continuous.Total() * continuous.ElemSize()));
        var data = new byte[byteCount];
        Marshal.Copy(continuous.Data, data, 0, byteCount);

        return new CapturedImage
        {
            Data = data,
            Width = continuous.Width,
            Height = continuous.Height,
            Channels = channels,
            BitsPerPixel = continuous.Depth() switch
            {
                MatType.CV_8U or MatType.CV_8S => 8,
                MatType.CV_16U or MatType.CV_16S => 16,
                MatType.CV_32F => 32,
                _ => 8,
            },
            PixelFormat = pixelFormat,
            SourcePath = sourcePath,
            Timestamp = DateTime.Now,
        };
    }

    /// <summary>
    /// 将 CapturedImage 转换为 OpenCV Mat。
    /// </summary>
    public static Mat ToMat(CapturedImage image)
    {
        ArgumentNullException.ThrowIfNull(image);
        if (!image.HasData)
        {
            throw new ArgumentException("Image has no pixel data.", nameof(image));
        }

        var type = image.PixelFormat switch
        {
            VisionImagePixelFormat.Gray8 => MatType.CV_8UC1,
            VisionImagePixelFormat.Rgb24 or VisionImagePixelFormat.Bgr24 => MatType.CV_8UC3,
            VisionImagePixelFormat.Rgba32 or VisionImagePixelFormat.Bgra32 => MatType.CV_8UC4,
            VisionImagePixelFormat.Gray16 => MatType.CV_16UC1,
            VisionImagePixelFormat.Float32 => image.Channels switch
            {
                1 => MatType.CV_32FC1,
                3 => MatType.CV_32FC3,
                4 => MatType.CV_32FC4,
                _ => throw new NotSupportedException($"OpenCV adapter does not support Float32 with {image.Channels} channels."),
            },
            _ => throw new NotSupportedException($"OpenCV adapter does not support {image.PixelFormat}."),
        };

        // The formula mirrors the per-channel BitsPerPixel above: Bgr24 at 640x480 with Channels 3
        // and BitsPerPixel 8 needs 480 * 640 * 3 * 1 = 921600 bytes. Math.Max(1, …) turns a
        // channel count of 0 or a depth below 8 into a factor of 1.
        var expectedBytes = checked(image.Height * image.Width * Math.Max(1, image.Channels) * Math.Max(1, image.BitsPerPixel / 8));
        // A longer buffer is accepted, and only the first expectedBytes are copied into the Mat.
        if (image.Data.Length < expectedBytes)
        {
            throw new ArgumentException($"Image data length {image.Data.Length} is smaller than expected {expectedBytes}.", nameof(image));
        }

        // A newly allocated Mat is continuous, so one Marshal.Copy can fill all of its rows.
        var mat = new Mat(image.Height, image.Width, type);
        Marshal.Copy(image.Data, 0, mat.Data, expectedBytes);
        return mat;
    }

    /// <summary>
    /// 从任意 CapturedImage 生成灰度 (Gray8) 格式的 Mat。
    /// </summary>
    public static Mat ToGray8Mat(CapturedImage image)
    {
        // ToMat runs first, so formats it rejects throw there. Gray16 and Float32 pass ToMat and
        // then reach the default branch below.
        using var sourceMat = ToMat(image);
        if (image.PixelFormat == VisionImagePixelFormat.Gray8)
        {
            // The source Mat is disposed when the method returns, so a Gray8 input is handed back
            // as a clone that the caller owns.
            return sourceMat.Clone();
        }

        var output = new Mat();
        switch (image.PixelFormat)
        {
            case VisionImagePixelFormat.Rgb24:
                Cv2.CvtColor(sourceMat, output, ColorConversionCodes.RGB2GRAY);
                break;
            case VisionImagePixelFormat.Bgr24:
                Cv2.CvtColor(sourceMat, output, ColorConversionCodes.BGR2GRAY);
                break;
            case VisionImagePixelFormat.Rgba32:
                Cv2.CvtColor(sourceMat, output, ColorConversionCodes.RGBA2GRAY);
                break;
            case VisionImagePixelFormat.Bgra32:
                Cv2.CvtColor(sourceMat, output, ColorConversionCodes.BGRA2GRAY);
                break;
            default:
                // The output Mat is released before throwing, because the caller never receives
                // it.
                output.Dispose();
                throw new NotSupportedException($"OpenCV adapter cannot convert {image.PixelFormat} to Gray8.");
        }
        return output;
    }

    /// <summary>
    /// 复制源图像的部分元数据到输出图像上。
    /// </summary>
    public static CapturedImage CloneMetadata(CapturedImage source, Mat outputMat)
    {
        // Pixel data, size and format come from outputMat, but an output with the source's channel
        // count and depth keeps the source's format (so Rgb24 is not relabelled Bgr24); the source
        // path, camera, frame number and metadata entries are taken from the source.
        var result = ToCapturedImage(outputMat, source.SourcePath);
        // The comparison uses the per-channel depth that ToCapturedImage reports, so it holds only
        // when the source stored its BitsPerPixel the same way.
        if (result.Channels == source.Channels && result.BitsPerPixel == source.BitsPerPixel)
        {
            result.PixelFormat = source.PixelFormat;
        }
        // Timestamp is not copied from the source and stays at the moment of conversion.
        result.CameraId = source.CameraId;
        result.FrameNumber = source.FrameNumber;
        // The casts need result.Metadata to be a Dictionary at runtime; any other type would throw
        // InvalidCastException. Entries from the source overwrite existing keys one by one.
        foreach (var item in source.Metadata)
        {
            ((Dictionary<string, object?>)result.Metadata)[item.Key] = item.Value;
        }
        ((Dictionary<string, object?>)result.Metadata)["AlgorithmProvider"] = "OpenCvSharp";
        return result;
    }

    private static VisionImagePixelFormat ResolvePixelFormat(MatType type, int channels)
    {
        var depth = type.Depth;
        if (depth == MatType.CV_8U)
        {
            // OpenCV stores colour in BGR order, so every 8-bit 3- or 4-channel Mat is labelled
            // Bgr24 or Bgra32. A channel count other than 1, 3 or 4 gives Unknown.
            return channels switch
            {
                1 => VisionImagePixelFormat.Gray8,
                3 => VisionImagePixelFormat.Bgr24,
                4 => VisionImagePixelFormat.Bgra32,
                _ => VisionImagePixelFormat.Unknown,
            };
        }

        // A 16-bit Mat with more than one channel falls through to Unknown.
        if (depth == MatType.CV_16U && channels == 1)
        {
            return VisionImagePixelFormat.Gray16;
        }

        // Every channel count of 32-bit float maps to the one Float32 format, and ToMat later
        // recovers the count from image.Channels.
        if (depth == MatType.CV_32F)
        {
            return VisionImagePixelFormat.Float32;
        }

        return VisionImagePixelFormat.Unknown;
    }
}
