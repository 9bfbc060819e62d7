/*
 * Wraps OpenCvSharp operations behind the preprocessing interface. Each public method converts the
 * CapturedImage to a Mat with OpenCvImageConvert, runs one OpenCV call, and builds the result with
 * CloneMetadata from the source image and the output Mat. Threshold and Blur always work on an
 * 8-bit gray copy, so their output is gray whatever the input format, while Crop keeps the source
 * format. Every intermediate Mat is disposed before the method returns.
 */
using OpenCvSharp;
using SDM.Vision.Abstractions;
using SDM.Vision.Models;

namespace Plugin.Vision.Algorithm.OpenCv.Internal;

internal sealed class OpenCvImagePreprocessor : IImagePreprocessor
{
    public VisionAlgorithmDescriptor Descriptor { get; } = new()
    {
        Id = "opencv-image-preprocessor",
        Name = "OpenCV Image Preprocessor",
        Provider = "OpenCvSharp",
        Capabilities = VisionAlgorithmCapability.Preprocessing,
        Metadata = new Dictionary<string, string>
        {
            ["Engine"] = "OpenCvSharp"
        }
    };

    public CapturedImage ConvertPixelFormat(CapturedImage image, VisionImagePixelFormat pixelFormat)
    {
        ArgumentNullException.ThrowIfNull(image);
        // When the format already matches, the image still goes through ToMat and CloneMetadata,
        // so the caller gets a new image rather than the input instance.
        if (pixelFormat == image.PixelFormat)
        {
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

    public CapturedImage Threshold(CapturedImage image, double threshold, double maxValue = 255)
    {
        ArgumentNullException.ThrowIfNull(image);
        using var gray = OpenCvImageConvert.ToGray8Mat(image);
        using var output = new Mat();
        // In binary mode, pixels above threshold become maxValue and all other pixels become 0.
        Cv2.Threshold(gray, output, threshold, maxValue, ThresholdTypes.Binary);
        return OpenCvImageConvert.CloneMetadata(image, output);
    }

    public CapturedImage Blur(CapturedImage image, double radiusInPixels)
    {
        ArgumentNullException.ThrowIfNull(image);
        using var gray = OpenCvImageConvert.ToGray8Mat(image);
        using var output = new Mat();
        // The radius becomes an odd kernel side. For example, 2.4 rounds to 2 and gives a 5x5
        // kernel, while a zero or negative radius gives 1x1, which leaves pixels unchanged. A
        // sigma of 0 lets OpenCV derive sigma from the kernel size.
        var radius = Math.Max(0, (int)Math.Round(radiusInPixels));
        var kernel = Math.Max(1, radius * 2 + 1);
        Cv2.GaussianBlur(gray, output, new Size(kernel, kernel), 0, 0, BorderTypes.Default);
        return OpenCvImageConvert.CloneMetadata(image, output);
    }

    public CapturedImage Crop(CapturedImage image, VisionRegion region)
    {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentNullException.ThrowIfNull(region);
        if (region.Shape != VisionRegionShape.Rectangle)
        {
            throw new NotSupportedException("OpenCV crop currently supports rectangle regions only.");
        }

        using var source = OpenCvImageConvert.ToMat(image);
        // Both edges are clamped to the image, which intersects the rectangle with it. With X=-10
        // and Width=50 on a 30-wide image, x is 0, the right edge is 30 and width is 30. With
        // X=40, width is 0 and the exception below is thrown.
        var x = Math.Clamp((int)Math.Round(region.Bounds.X), 0, image.Width);
        var y = Math.Clamp((int)Math.Round(region.Bounds.Y), 0, image.Height);
        var width = Math.Clamp((int)Math.Round(region.Bounds.X) + (int)Math.Round(region.Bounds.Width), 0, image.Width) - x;
        var height = Math.Clamp((int)Math.Round(region.Bounds.Y) + (int)Math.Round(region.Bounds.Height), 0, image.Height) - y;
        if (width <= 0 || height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(region), "ROI does not intersect the source image.");
        }

        // This Mat is a view into source's pixels, not a copy.
        using var roi = new Mat(source, new Rect(x, y, width, height));
        return OpenCvImageConvert.CloneMetadata(image, roi);
    }
}
