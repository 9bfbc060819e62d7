/*
 * Tests the barcode reader taken from the plug-in's container on synthetic pages. Page draws each
 * code with ZXing.Net and centres it on a white grey page, and each test calls DecodeAsync with
 * BarcodeReadOptions. The tests check the decoded type, content, position and corners, filtering
 * by type names, clipping of regions, and rejection of regions that are outside the image or not
 * rectangles.
 */
using OpenCvSharp;
using SDM.Vision.Abstractions;
using SDM.Vision.Models;
using BarcodeFormat = ZXing.BarcodeFormat;
using BarcodeWriterPixelData = ZXing.BarcodeWriterPixelData;
using ZXing.Common;

namespace Plugin.Vision.Algorithm.OpenCv.Tests;

public class BarcodeReaderTests
{
    private readonly IBarcodeReader _reader = Plugin.Resolve<IBarcodeReader>();

    /// <summary>A code drawn by ZXing.Net, centred in a white 1024x768 page.</summary>
    private static CapturedImage Page(BarcodeFormat format, string content, int width, int height)
    {
        // The writer returns BGRA pixels with a 10-module quiet zone, and the centring below uses
        // the returned Width and Height rather than the requested size.
        var pixels = new BarcodeWriterPixelData { Format = format, Options = new EncodingOptions { Width = width, Height = height, Margin = 10 } }.Write(content);
        using var bgra = Mat.FromPixelData(pixels.Height, pixels.Width, MatType.CV_8UC4, pixels.Pixels);
        using var page = new Mat(768, 1024, MatType.CV_8UC1, Scalar.All(255));
        // This is a view into page's memory, so the conversion below writes the code straight into
        // the page. Because the view already has the right size and one channel, OpenCV fills it
        // in place instead of allocating a new Mat. For a 400x200 result the offset is (312, 284),
        // which puts the centre at (512, 384).
        using var code = new Mat(page, new Rect((1024 - pixels.Width) / 2, (768 - pixels.Height) / 2, pixels.Width, pixels.Height));
        Cv2.CvtColor(bgra, code, ColorConversionCodes.BGRA2GRAY);
        return Plugin.Image(page);
    }

    [Fact]
    public async Task Ean13IsReadWithItsTypeAndPlace()
    {
        var result = await _reader.DecodeAsync(Page(BarcodeFormat.EAN_13, "4006381333931", 400, 200), new BarcodeReadOptions());

        var barcode = Assert.Single(result.Barcodes);
        Assert.Equal(("EAN_13", "4006381333931"), (barcode.BarcodeType, barcode.Content));
        // The centre computed in Page is (512, 384), and the decoder may be off by up to 50 pixels
        // on each axis.
        Assert.InRange(barcode.CenterX, 462, 562);
        Assert.InRange(barcode.CenterY, 334, 434);
        Assert.Equal(4, barcode.CornerPoints.Count);
    }

    [Fact]
    public async Task QrCodeIsRead()
    {
        var result = await _reader.DecodeAsync(Page(BarcodeFormat.QR_CODE, "SDM-42", 300, 300), new BarcodeReadOptions());

        var barcode = Assert.Single(result.Barcodes);
        Assert.Equal(("QR_CODE", "SDM-42"), (barcode.BarcodeType, barcode.Content));
        // A 300x300 code is also centred on x 512, but here the allowed error is only 20 pixels.
        Assert.InRange(barcode.CenterX, 492, 532);
    }

    [Fact]
    public async Task OnlyRequestedTypesAreReadAndRegionPointsStayInImageCoordinates()
    {
        var image = Page(BarcodeFormat.EAN_13, "4006381333931", 400, 200);
        // The region covers x 112 to 912 and y 84 to 684, so it holds the whole code. The CenterX
        // check below shows that results come back in full-image coordinates, not in region
        // coordinates.
        var region = new VisionRegion { Bounds = new VisionRect(112, 84, 800, 600) };

        // "ean-13" still selects EAN_13, so the type names match regardless of case and of the '-'
        // or '_' separator.
        var requested = await _reader.DecodeAsync(image, new BarcodeReadOptions { BarcodeTypes = ["ean-13"], Region = region });
        // Including "All" cancels the QR_CODE-only filter, so the EAN code is still found.
        var all = await _reader.DecodeAsync(image, new BarcodeReadOptions { BarcodeTypes = ["QR_CODE", "All"] });
        var absent = await _reader.DecodeAsync(image, new BarcodeReadOptions { BarcodeTypes = ["QR_CODE"] });
        // The region is clipped to x 0 to 600 instead of being rejected. The code spans about x
        // 312 to 712, so it is only partly inside and nothing is decoded.
        var leftHalf = await _reader.DecodeAsync(image, new BarcodeReadOptions { Region = new VisionRegion { Bounds = new VisionRect(-400, 0, 1000, 768) } });

        Assert.InRange(Assert.Single(requested.Barcodes).CenterX, 462, 562);
        Assert.Single(all.Barcodes);
        Assert.Empty(absent.Barcodes);
        Assert.Empty(leftHalf.Barcodes);
    }

    [Fact]
    public async Task RegionOutsideTheImageOrNotARectangleIsRejected()
    {
        var image = Plugin.Image(Plugin.Scene());

        // The scene is 320 pixels wide, so a region that starts at x 400 lies wholly outside the
        // image and throws. An ellipse region throws NotSupportedException.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => _reader.DecodeAsync(image, new BarcodeReadOptions { Region = new VisionRegion { Bounds = new VisionRect(400, 0, 10, 10) } }));
        await Assert.ThrowsAsync<NotSupportedException>(() => _reader.DecodeAsync(image, new BarcodeReadOptions { Region = new VisionRegion { Shape = VisionRegionShape.Ellipse } }));
    }
}
