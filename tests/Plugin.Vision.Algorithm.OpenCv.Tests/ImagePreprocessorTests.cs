/*
 * Tests the preprocessor's pixel-format conversion, threshold, blur and crop on small hand-built
 * images, along with the provider metadata and rejection of unsupported formats and region shapes.
 */
using OpenCvSharp;
using SDM.Vision.Abstractions;
using SDM.Vision.Models;

namespace Plugin.Vision.Algorithm.OpenCv.Tests;

public class ImagePreprocessorTests
{
    private readonly IImagePreprocessor _preprocessor = Plugin.Resolve<IImagePreprocessor>();

    [Fact]
    public void ColourImageConvertsToGray8AndSameFormatIsACopy()
    {
        // In OpenCV's BGR order, Scalar(255, 0, 0) is pure blue.
        using var blue = new Mat(2, 3, MatType.CV_8UC3, new Scalar(255, 0, 0));
        var image = Plugin.Image(blue);

        var gray = _preprocessor.ConvertPixelFormat(image, VisionImagePixelFormat.Gray8);
        // Converting to the same format returns a copy of the data.
        var copy = _preprocessor.ConvertPixelFormat(image, VisionImagePixelFormat.Bgr24);

        Assert.Equal((VisionImagePixelFormat.Gray8, 1), (gray.PixelFormat, gray.Channels));
        // The blue weight in the usual grey formula is 0.114, and 0.114 × 255 ≈ 29.07, which
        // rounds to 29.
        Assert.All(gray.Data, value => Assert.Equal(29, value));
        Assert.Equal(image.Data, copy.Data);
        Assert.Equal("OpenCvSharp", gray.Metadata["AlgorithmProvider"]);
        var red = new CapturedImage { Data = [255, 0, 0], Width = 1, Height = 1, Channels = 3, BitsPerPixel = 8, PixelFormat = VisionImagePixelFormat.Rgb24 };
        // An Rgb24 image converted to Rgb24 keeps its format rather than being reported as BGR.
        Assert.Equal(VisionImagePixelFormat.Rgb24, _preprocessor.ConvertPixelFormat(red, VisionImagePixelFormat.Rgb24).PixelFormat);
    }

    [Fact]
    public void ThresholdSetsPixelsAboveTheValueToMax()
    {
        var image = new CapturedImage { Data = [99, 100, 101, 250], Width = 4, Height = 1, Channels = 1, BitsPerPixel = 8, PixelFormat = VisionImagePixelFormat.Gray8 };

        // Only values strictly above 100 become 128, so 100 itself maps to 0.
        Assert.Equal(new byte[] { 0, 0, 128, 128 }, _preprocessor.Threshold(image, 100, 128).Data);
    }

    [Fact]
    public void BlurSoftensAStep()
    {
        using var step = new Mat(9, 9, MatType.CV_8UC1, Scalar.All(0));
        // Columns 5 to 8 are set to 200, so the step lies between columns 4 and 5.
        step.ColRange(5, 9).SetTo(Scalar.All(200));

        var blurred = _preprocessor.Blur(Plugin.Image(step), 2);

        // Row 4 is the middle row, so the image border does not affect the columns checked.
        var row = blurred.Data.Skip(4 * 9).Take(9).ToArray();
        Assert.Equal(0, row[0]);
        Assert.Equal(200, row[8]);
        // Both pixels beside the step take in-between values, while the far columns 0 and 8 stay
        // unchanged.
        Assert.InRange(row[4], 1, 99);
        Assert.InRange(row[5], 101, 199);
    }

    [Fact]
    public void CropKeepsTheRectangle()
    {
        using var scene = Plugin.Scene();

        // The region spans 250 to 350 by 200 to 300, and the scene is 320x240, so it is clipped to
        // 70x40. At takes (row, column), so it reads the crop's top-left pixel.
        var cropped = _preprocessor.Crop(Plugin.Image(scene), new VisionRegion { Bounds = new VisionRect(250, 200, 100, 100) });

        Assert.Equal((70, 40), (cropped.Width, cropped.Height));
        Assert.Equal(scene.At<byte>(200, 250), cropped.Data[0]);
        // A region that starts at (-10, -5) is clipped to the 10x5 part inside the image.
        var corner = _preprocessor.Crop(Plugin.Image(scene), new VisionRegion { Bounds = new VisionRect(-10, -5, 20, 10) });
        Assert.Equal((10, 5), (corner.Width, corner.Height));
    }

    [Fact]
    public void UnsupportedConversionsAndRegionsAreRejected()
    {
        var image = Plugin.Image(Plugin.Scene());

        // Gray8 to Rgb24 is not a supported conversion.
        Assert.Throws<NotSupportedException>(() => _preprocessor.ConvertPixelFormat(image, VisionImagePixelFormat.Rgb24));
        // Blur accepts only 8-bit data, so Gray16 is refused.
        Assert.Throws<NotSupportedException>(() => _preprocessor.Blur(new CapturedImage { Data = new byte[8], Width = 2, Height = 2, Channels = 1, BitsPerPixel = 16, PixelFormat = VisionImagePixelFormat.Gray16 }, 1));
        Assert.Throws<ArgumentOutOfRangeException>(() => _preprocessor.Crop(image, new VisionRegion { Bounds = new VisionRect(400, 0, 10, 10) }));
        // An ellipse is refused even when it has valid bounds.
        Assert.Throws<NotSupportedException>(() => _preprocessor.Crop(image, new VisionRegion { Shape = VisionRegionShape.Ellipse, Bounds = new VisionRect(0, 0, 10, 10) }));
    }
}
