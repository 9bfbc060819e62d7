/*
 * Loads, saves, encodes and decodes images through OpenCV, with OpenCvImageConvert moving data
 * between CapturedImage and Mat. Before writing or encoding, RGB and RGBA images are reordered to
 * BGR and BGRA, the channel order OpenCV's writers expect. That conversion returns either a new
 * Mat, which the caller must dispose, or the same Mat, which its using statement already owns; the
 * finally blocks tell the two apart by reference.
 */
using OpenCvSharp;
using SDM.Vision.Abstractions;
using SDM.Vision.Models;

namespace Plugin.Vision.Algorithm.OpenCv.Internal;

internal sealed class OpenCvImageCodec : IImageCodec
{
    public VisionAlgorithmDescriptor Descriptor { get; } = new()
    {
        Id = "opencv-image-codec",
        Name = "OpenCV Image Codec",
        Provider = "OpenCvSharp",
        Capabilities = VisionAlgorithmCapability.ImageIo,
        Metadata = new Dictionary<string, string>
        {
            ["Engine"] = "OpenCvSharp",
            ["Formats"] = "bmp,jpeg,png,tiff,webp"
        }
    };

    public Task<CapturedImage> LoadAsync(
        string path,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("Image path cannot be empty.", nameof(path));
        }

        // A directory path gets its own error here, before OpenCV tries to read it.
        if (Directory.Exists(path))
        {
            throw new IOException($"Image path points to a directory: {path}");
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Unchanged keeps the stored channel count and bit depth, alpha included.
        using var mat = Cv2.ImRead(path, ImreadModes.Unchanged);
        return Task.FromResult(OpenCvImageConvert.ToCapturedImage(mat, path));
    }

    public Task SaveAsync(
        CapturedImage image,
        string path,
        VisionImageFileFormat format = VisionImageFileFormat.Auto,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(image);
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("Image path cannot be empty.", nameof(path));
        }

        cancellationToken.ThrowIfCancellationRequested();
        using var mat = OpenCvImageConvert.ToMat(image);
        var writable = ConvertToOpenCvChannelOrder(mat, image.PixelFormat);
        try
        {
            // ImWrite picks the file format from the path's extension.
            if (!Cv2.ImWrite(path, writable))
            {
                throw new IOException($"OpenCV failed to write image: {path}");
            }
        }
        finally
        {
            // Only a Mat created by the channel conversion is disposed here; the original is
            // disposed by its using statement.
            if (!ReferenceEquals(writable, mat))
            {
                writable.Dispose();
            }
        }

        return Task.CompletedTask;
    }

    public CapturedImage Decode(
        ReadOnlyMemory<byte> encodedData,
        VisionImageFileFormat format = VisionImageFileFormat.Auto)
    {
        if (encodedData.IsEmpty)
        {
            throw new ArgumentException("Encoded image data cannot be empty.", nameof(encodedData));
        }

        // Wraps the encoded bytes as an N×1 single-channel byte Mat, the buffer form ImDecode
        // reads.
        using var compressed = Mat.FromPixelData(
            encodedData.Length,
            1,
            MatType.CV_8UC1,
            encodedData.ToArray());
        using var mat = Cv2.ImDecode(compressed, ImreadModes.Unchanged);
        return OpenCvImageConvert.ToCapturedImage(mat);
    }

    public byte[] Encode(CapturedImage image, VisionImageFileFormat format)
    {
        ArgumentNullException.ThrowIfNull(image);
        using var source = OpenCvImageConvert.ToMat(image);
        var writable = ConvertToOpenCvChannelOrder(source, image.PixelFormat);
        try
        {
            // ImEncode picks the encoder from the extension, so Auto produces PNG bytes.
            Cv2.ImEncode(ResolveExtension(format), writable, out var buffer);
            return buffer;
        }
        finally
        {
            if (!ReferenceEquals(writable, source))
            {
                writable.Dispose();
            }
        }
    }

    /// <summary>
    /// Pixel formats other than Rgb24 and Rgba32 return the input Mat itself, not a copy.
    /// </summary>
    private static Mat ConvertToOpenCvChannelOrder(Mat mat, VisionImagePixelFormat pixelFormat)
    {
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

    /// <summary>
    /// Auto falls back to PNG; any other value, such as webp, throws NotSupportedException.
    /// </summary>
    private static string ResolveExtension(VisionImageFileFormat format) => format switch
    {
        VisionImageFileFormat.Bmp => ".bmp",
        VisionImageFileFormat.Jpeg => ".jpg",
        VisionImageFileFormat.Tiff => ".tiff",
        VisionImageFileFormat.Png or VisionImageFileFormat.Auto => ".png",
        _ => throw new NotSupportedException($"OpenCV image codec does not support encoding format {format}.")
    };
}
