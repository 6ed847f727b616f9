/*
 * Runs image preprocessing steps (format conversion, binary threshold, Gaussian blur and
 * rectangular crop) with OpenCV. Each step turns the input into a Mat through OpenCvImageConvert,
 * runs one OpenCV operation, and wraps the result with CloneMetadata, so camera, frame number,
 * source path and metadata carry over. Threshold and blur always produce Gray8 output. Crop keeps
 * the input's pixel format.
 */
using OpenCvSharp;
using BRAVANIA.Vision.Abstractions;
using BRAVANIA.Vision.Models;

namespace Plugin.Vision.Algorithm.OpenCv.Internal;

/// <summary>
/// 基于 OpenCVSharp 实现的图像预处理器，负责色彩转换、阈值分割、高斯滤波与区域裁剪。
/// </summary>
internal sealed class OpenCvImagePreprocessor : IImagePreprocessor
{
    public VisionAlgorithmDescriptor Descriptor { get; } = new()
    {
        Id = "opencv-image-preprocessor",
        Name = "OpenCV Image Preprocessor",
        Provider = "OpenCvSharp",
        Capabilities = VisionAlgorithmCapability.Preprocessor,
        Metadata = new Dictionary<string, string>
        {
            ["Engine"] = "OpenCvSharp",
        },
    };

    /// <summary>
    /// 将源图像转换为指定的像素格式。
    /// 目前仅支持转换为灰度图 (Gray8)。
    /// </summary>
    public CapturedImage ConvertPixelFormat(CapturedImage image, VisionImagePixelFormat pixelFormat)
    {
        ArgumentNullException.ThrowIfNull(image);
        if (pixelFormat == image.PixelFormat)
        {
            // Asking for the current format still returns a fresh copy with the AlgorithmProvider
            // entry added. It also runs ToMat's format and length checks.
            using var clone = OpenCvImageConvert.ToMat(image);
            return OpenCvImageConvert.CloneMetadata(image, clone);
        }

        if (pixelFormat != VisionImagePixelFormat.Gray8)
        {
            throw new NotSupportedException($"OpenCV adapter currently supports conversion to Gray8 only, requested {pixelFormat}.");
        }

        using var gray = OpenCvImageConvert.ToGray8Mat(image);
        return OpenCvImageConvert.CloneMetadata(image, gray);
    }

    /// <summary>
    /// 对图像进行二值化阈值分割处理。
    /// </summary>
    public CapturedImage Threshold(CapturedImage image, double threshold, double maxValue = 255)
    {
        ArgumentNullException.ThrowIfNull(image);
        using var gray = OpenCvImageConvert.ToGray8Mat(image);
        using var thresholded = new Mat();
        // Binary thresholding is strict: with a threshold of 128, a pixel of 128 becomes 0 and a
        // pixel of 129 becomes maxValue.
        Cv2.Threshold(gray, thresholded, threshold, maxValue, ThresholdTypes.Binary);
        return OpenCvImageConvert.CloneMetadata(image, thresholded);
    }

    /// <summary>
    /// 对图像进行高斯模糊去噪处理。
    /// </summary>
    public CapturedImage Blur(CapturedImage image, double radiusInPixels)
    {
        ArgumentNullException.ThrowIfNull(image);
        using var gray = OpenCvImageConvert.ToGray8Mat(image);
        using var blurred = new Mat();
        var radius = Math.Max(0, (int)Math.Round(radiusInPixels));
        // Because radius is never negative, the Math.Max only matters conceptually. A radius of 0
        // gives a 1x1 kernel, which leaves the gray image unchanged, and a radius of 1.5 rounds to
        // 2 for a 5x5 kernel.
        var kernel = Math.Max(1, radius * 2 + 1);
        Cv2.GaussianBlur(gray, blurred, new Size(kernel, kernel), 0, 0, BorderTypes.Reflect101);
        return OpenCvImageConvert.CloneMetadata(image, blurred);
    }

    /// <summary>
    /// 根据指定的矩形区域 (VisionRegion) 裁剪图像。
    /// </summary>
    public CapturedImage Crop(CapturedImage image, VisionRegion region)
    {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentNullException.ThrowIfNull(region);

        if (region.Shape != VisionRegionShape.Rectangle)
        {
            throw new NotSupportedException("OpenCV crop currently supports rectangle regions only.");
        }

        // Cropping works on the original format, not on gray. CloneMetadata restores labels such
        // as Rgb24 because the channel count and depth are unchanged.
        using var mat = OpenCvImageConvert.ToMat(image);
        // 计算并限制感兴趣区域 (ROI) 在图像坐标系内的坐标与边界。
        var x = Math.Clamp((int)Math.Round(region.Bounds.X), 0, image.Width);
        var y = Math.Clamp((int)Math.Round(region.Bounds.Y), 0, image.Height);
        var width = Math.Clamp((int)Math.Round(region.Bounds.X) + (int)Math.Round(region.Bounds.Width) - x, 0, image.Width - x);
        var height = Math.Clamp((int)Math.Round(region.Bounds.Y) + (int)Math.Round(region.Bounds.Height) - y, 0, image.Height - y);
        if (width <= 0 || height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(region), "ROI does not intersect the source image.");
        }

        // The view borrows memory from mat, which is disposed when the method returns, so the crop
        // is cloned into its own buffer before conversion.
        using var roi = new Mat(mat, new Rect(x, y, width, height));
        using var cloned = roi.Clone();
        return OpenCvImageConvert.CloneMetadata(image, cloned);
    }
}
