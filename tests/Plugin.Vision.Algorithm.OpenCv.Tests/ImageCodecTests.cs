/*
 * Tests the image codec: a file round trip that converts RGB to OpenCV's BGR order, in-memory PNG
 * encoding and decoding, and rejection of blank paths, directories and empty data.
 */
using SDM.Vision.Abstractions;
using SDM.Vision.Models;

namespace Plugin.Vision.Algorithm.OpenCv.Tests;

public class ImageCodecTests
{
    private readonly IImageCodec _codec = Plugin.Resolve<IImageCodec>();

    [Fact]
    public async Task RgbImageIsSavedInOpenCvChannelOrderAndLoadsBack()
    {
        var path = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}.png");
        // Two RGB pixels: (10,20,30) and (40,50,60).
        var rgb = new CapturedImage { Data = [10, 20, 30, 40, 50, 60], Width = 2, Height = 1, Channels = 3, BitsPerPixel = 8, PixelFormat = VisionImagePixelFormat.Rgb24 };

        await _codec.SaveAsync(rgb, path);
        var loaded = await _codec.LoadAsync(path);
        // The file is deleted before the asserts, so a failing assert does not leave it in the
        // temp folder.
        File.Delete(path);

        Assert.Equal(VisionImagePixelFormat.Bgr24, loaded.PixelFormat);
        Assert.Equal((2, 1, path), (loaded.Width, loaded.Height, loaded.SourcePath));
        // The file loads as Bgr24 with each pixel's bytes reversed. BGR (30,20,10) is the same
        // colour as RGB (10,20,30), so the colours survive the round trip.
        Assert.Equal(new byte[] { 30, 20, 10, 60, 50, 40 }, loaded.Data);
    }

    [Fact]
    public void EncodedImageDecodesToTheSamePixels()
    {
        using var scene = Plugin.Scene();
        var image = Plugin.Image(scene);

        var bytes = _codec.Encode(image, VisionImageFileFormat.Png);
        var decoded = _codec.Decode(bytes);

        // These are the first four bytes of the PNG signature.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, bytes[..4]);
        Assert.Equal((image.Width, image.Height, VisionImagePixelFormat.Gray8), (decoded.Width, decoded.Height, decoded.PixelFormat));
        // PNG is lossless, so the decoded Gray8 pixels match byte for byte.
        Assert.Equal(image.Data, decoded.Data);
    }

    [Fact]
    public async Task EmptyPathDirectoryAndEmptyDataAreRejected()
    {
        // A whitespace path throws ArgumentException and a directory path throws IOException. An
        // empty save path and empty encoded data also throw ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => _codec.LoadAsync(" "));
        await Assert.ThrowsAsync<IOException>(() => _codec.LoadAsync(Path.GetTempPath()));
        await Assert.ThrowsAsync<ArgumentException>(() => _codec.SaveAsync(Plugin.Image(Plugin.Scene()), ""));
        Assert.Throws<ArgumentException>(() => _codec.Decode(ReadOnlyMemory<byte>.Empty));
    }
}
