/*
 * Tests the edge and circle detector on drawn images. Square supplies a bright square on a dark
 * ground. Edge tests check the sub-pixel position, angle, strength and the number of points per
 * search direction and polarity, along with region clipping and misses. Circle tests check a drawn
 * disc, rejection of bad radius ranges, and a blank image that yields no circle.
 */
using OpenCvSharp;
using SDM.Vision.Abstractions;
using SDM.Vision.Models;

namespace Plugin.Vision.Algorithm.OpenCv.Tests;

public class ImageGeometryDetectorTests
{
    private readonly IImageGeometryDetector _detector = Plugin.Resolve<IImageGeometryDetector>();

    /// <summary>A light square, x and y from 100 to 199, on a dark 300x300 ground.</summary>
    private static CapturedImage Square()
    {
        using var image = new Mat(300, 300, MatType.CV_8UC1, Scalar.All(30));
        // A thickness of -1 fills the square, so the grey steps from 30 to 220 along every row and
        // column from 100 to 199.
        Cv2.Rectangle(image, new Rect(100, 100, 100, 100), Scalar.All(220), -1);
        return Plugin.Image(image);
    }

    [Fact]
    public async Task StepEdgeIsFoundWithItsPositionAndAngle()
    {
        var result = await _detector.FindEdgeAsync(Square(), new FindEdgeOptions { Direction = VisionEdgeSearchDirection.LeftToRight, Polarity = VisionEdgePolarity.DarkToLight, Threshold = 50 });

        Assert.True(result.Found);
        // Scanning left to right, the rise falls between columns 99 and 100, so x is 99.5. The
        // edge points cover rows 100 to 199, so their mean y is 149.5 and there are 100 of them.
        // The strength is 220 - 30 = 190, and the edge runs vertically, which gives 90°.
        Assert.Equal(new VisionPoint(99.5, 149.5), result.EdgePoint);
        Assert.Equal(90, Math.Abs(result.AngleInDegrees), 3);
        Assert.Equal(190, result.Strength);
        Assert.Equal(100, result.EdgePoints.Count);
    }

    [Theory]
    [InlineData(VisionEdgeSearchDirection.RightToLeft, VisionEdgePolarity.DarkToLight, 199.5, 149.5)]
    [InlineData(VisionEdgeSearchDirection.TopToBottom, VisionEdgePolarity.LightToDark, 149.5, 199.5)]
    [InlineData(VisionEdgeSearchDirection.BottomToTop, VisionEdgePolarity.Any, 149.5, 199.5)]
    public async Task EdgeIsSearchedFromEachSideForItsPolarity(VisionEdgeSearchDirection direction, VisionEdgePolarity polarity, double x, double y)
    {
        var result = await _detector.FindEdgeAsync(Square(), new FindEdgeOptions { Direction = direction, Polarity = polarity, Threshold = 50 });

        Assert.True(result.Found);
        Assert.Equal(new VisionPoint(x, y), result.EdgePoint);
    }

    [Fact]
    public async Task EdgeIsSearchedInsideTheRegionOnlyAndMayBeMissing()
    {
        // The region spans x 150 to 250 and y 120 to 159, starting inside the square. With the
        // default direction, the only step it meets is the right side, which is light to dark.
        var region = new VisionRegion { Bounds = new VisionRect(150, 120, 100, 40) };

        var inside = await _detector.FindEdgeAsync(Square(), new FindEdgeOptions { SearchRegion = region, Polarity = VisionEdgePolarity.LightToDark, Threshold = 50 });
        var wrongPolarity = await _detector.FindEdgeAsync(Square(), new FindEdgeOptions { SearchRegion = region, Polarity = VisionEdgePolarity.DarkToLight, Threshold = 50 });
        var tooWeak = await _detector.FindEdgeAsync(Square(), new FindEdgeOptions { Threshold = 200 });
        var leftOfTheSquare = await _detector.FindEdgeAsync(Square(), new FindEdgeOptions { SearchRegion = new VisionRegion { Bounds = new VisionRect(-130, 120, 200, 40) }, Threshold = 50 });

        // Rows 120 to 159 give 40 points with a mean y of 139.5.
        Assert.Equal(new VisionPoint(199.5, 139.5), inside.EdgePoint);
        Assert.Equal(40, inside.EdgePoints.Count);
        Assert.False(wrongPolarity.Found);
        // The step is only 190, so a threshold of 200 finds nothing and the result says so in its
        // Message.
        Assert.False(tooWeak.Found);
        // The region from x -130 is clipped to x 0 to 70, which holds no part of the square, so
        // the result is "not found" rather than an exception.
        Assert.False(leftOfTheSquare.Found);
        Assert.Contains("No edge", tooWeak.Message);
    }

    [Fact]
    public async Task DiscIsFoundWithItsCentreAndRadius()
    {
        using var image = new Mat(240, 320, MatType.CV_8UC1, Scalar.All(20));
        // A filled, anti-aliased disc of radius 50 centred at (160, 120).
        Cv2.Circle(image, new Point(160, 120), 50, Scalar.All(230), -1, LineTypes.AntiAlias);

        var result = await _detector.FindCircleAsync(Plugin.Image(image), new FindCircleOptions { MinRadiusInPixels = 20, MaxRadiusInPixels = 80, EdgeThreshold = 50 });

        Assert.True(result.Found);
        Assert.InRange(result.Circle.Center.X, 159, 161);
        Assert.InRange(result.Circle.Center.Y, 119, 121);
        Assert.InRange(result.Circle.Radius, 48, 52);
    }

    [Fact]
    public async Task BadRadiusRangeIsRejectedAndABlankImageHasNoCircle()
    {
        var blank = Plugin.Image(new Mat(100, 100, MatType.CV_8UC1, Scalar.All(90)));

        // A minimum radius of 0 is rejected, and so is a minimum above the maximum.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => _detector.FindCircleAsync(blank, new FindCircleOptions { MinRadiusInPixels = 0, MaxRadiusInPixels = 10 }));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => _detector.FindCircleAsync(blank, new FindCircleOptions { MinRadiusInPixels = 20, MaxRadiusInPixels = 10 }));
        // A uniform image has no edges, so valid options give Found false instead of an exception.
        var result = await _detector.FindCircleAsync(blank, new FindCircleOptions { MinRadiusInPixels = 5, MaxRadiusInPixels = 40, EdgeThreshold = 50 });
        Assert.False(result.Found);
    }

    [Fact]
    public async Task RegionOutsideTheImageOrNotARectangleIsRejected()
    {
        // x 300 equals the image width, so this region starts past the last column.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => _detector.FindEdgeAsync(Square(), new FindEdgeOptions { SearchRegion = new VisionRegion { Bounds = new VisionRect(300, 0, 10, 10) } }));
        await Assert.ThrowsAsync<NotSupportedException>(() => _detector.FindCircleAsync(Square(), new FindCircleOptions { MinRadiusInPixels = 5, MaxRadiusInPixels = 40, SearchRegion = new VisionRegion { Shape = VisionRegionShape.Ellipse } }));
    }
}
