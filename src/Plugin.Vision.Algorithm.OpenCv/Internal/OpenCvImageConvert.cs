/*
 * Converts images between the plugin's CapturedImage byte-buffer model and OpenCvSharp Mat
 * objects. ToMat and ToGray8Mat load pixel buffers into OpenCV, ToCapturedImage copies a Mat's
 * pixels back out, and CloneMetadata wraps an OpenCV result while carrying over camera, frame and
 * metadata from the input image. BitsPerPixel is stored per channel, so an 8-bit three-channel
 * image has BitsPerPixel 8, not 24, and both directions size buffers on that basis.
 */
using System.Runtime.InteropServices;
using OpenCvSharp;
using SDM.Vision.Models;

namespace Plugin.Vision.Algorithm.OpenCv.Internal;

internal static class OpenCvImageConvert
{
    public static CapturedImage ToCapturedImage(Mat mat, string? sourcePath = null)
    {
        ArgumentNullException.ThrowIfNull(mat);
        if (mat.Empty())
        {
            throw new ArgumentException("OpenCV image is empty.", nameof(mat));
        }

        // Cloning yields a continuous Mat, so Total() * ElemSize() bytes can be copied from Data
        // in one block even when the input is a sub-region view with row gaps.
        using var continuous = mat.Clone();
        var channels = continuous.Channels();
        var pixelFormat = ResolvePixelFormat(continuous.Type(), channels);
        // checked makes an image larger than int.MaxValue bytes throw OverflowException rather
        // than allocate a wrong-size array.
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
                _ => 8
            },
            PixelFormat = pixelFormat,
            SourcePath = sourcePath,
            Timestamp = DateTime.Now
        };
    }

    public static Mat ToMat(CapturedImage image)
    {
        ArgumentNullException.ThrowIfNull(image);
        if (!image.HasData)
        {
            throw new ArgumentException("Image has no pixel data.", nameof(image));
        }

        // Float32 is the only format whose Mat type depends on Channels; every other format fixes
        // the channel count, and Rgb/Rgba buffers load unchanged into the same Mat types as
        // Bgr/Bgra.
        var type = image.PixelFormat switch
        {
            VisionImagePixelFormat.Gray8 => MatType.CV_8UC1,
            VisionImagePixelFormat.Bgr24 or VisionImagePixelFormat.Rgb24 => MatType.CV_8UC3,
            VisionImagePixelFormat.Bgra32 or VisionImagePixelFormat.Rgba32 => MatType.CV_8UC4,
            VisionImagePixelFormat.Gray16 => MatType.CV_16UC1,
            VisionImagePixelFormat.Gray32f => image.Channels switch
            {
                1 => MatType.CV_32FC1,
                3 => MatType.CV_32FC3,
                4 => MatType.CV_32FC4,
                _ => throw new NotSupportedException($"OpenCV adapter does not support Float32 with {image.Channels} channels.")
            },
            _ => throw new NotSupportedException($"OpenCV adapter does not support {image.PixelFormat}.")
        };

        // Rows are assumed tightly packed; e.g. 640x480 Bgr24 with Channels 3 and BitsPerPixel 8
        // needs 480*640*3*1 = 921600 bytes, and Gray16 uses 2 bytes per channel. Longer buffers
        // are accepted and only this prefix is copied.
        var expectedLength = checked(image.Height * image.Width * Math.Max(1, image.Channels) * Math.Max(1, image.BitsPerPixel / 8));
        if (image.Data.Length < expectedLength)
        {
            throw new ArgumentException($"Image data length {image.Data.Length} is smaller than expected {expectedLength}.", nameof(image));
        }

        var mat = new Mat(image.Height, image.Width, type);
        Marshal.Copy(image.Data, 0, mat.Data, expectedLength);
        return mat;
    }

    public static Mat ToGray8Mat(CapturedImage image)
    {
        // ToMat validates the buffer and rejects unsupported formats first; Gray16 and Gray32f
        // pass ToMat but then reach the default case below.
        using var source = ToMat(image);
        if (image.PixelFormat == VisionImagePixelFormat.Gray8)
        {
            // The clone stays valid after source is disposed by the using declaration.
            return source.Clone();
        }

        var result = new Mat();
        switch (image.PixelFormat)
        {
            case VisionImagePixelFormat.Bgr24:
                Cv2.CvtColor(source, result, ColorConversionCodes.BGR2GRAY);
                break;
            case VisionImagePixelFormat.Rgb24:
                Cv2.CvtColor(source, result, ColorConversionCodes.RGB2GRAY);
                break;
            case VisionImagePixelFormat.Bgra32:
                Cv2.CvtColor(source, result, ColorConversionCodes.BGRA2GRAY);
                break;
            case VisionImagePixelFormat.Rgba32:
                Cv2.CvtColor(source, result, ColorConversionCodes.RGBA2GRAY);
                break;
            default:
                throw new NotSupportedException($"OpenCV adapter cannot convert {image.PixelFormat} to Gray8.");
        }
        return result;
    }

    /// <summary>
    /// Keeps the source's pixel format only when channel count and bits per channel match, so an
    /// Rgb24 input processed into a 3-channel 8-bit Mat stays Rgb24 instead of the Bgr24 that
    /// ResolvePixelFormat assumes. Source metadata is copied first and AlgorithmProvider is written
    /// last, replacing any incoming value under that key.
    /// </summary>
    public static CapturedImage CloneMetadata(CapturedImage source, Mat outputMat)
    {
        var result = ToCapturedImage(outputMat, source.SourcePath);
        if (result.Channels == source.Channels && result.BitsPerPixel == source.BitsPerPixel)
        {
            result.PixelFormat = source.PixelFormat;
        }

        result.CameraId = source.CameraId;
        result.FrameNumber = source.FrameNumber;
        foreach (var item in source.Metadata)
        {
            result.Metadata[item.Key] = item.Value;
        }

        result.Metadata["AlgorithmProvider"] = "OpenCvSharp";
        return result;
    }

    /// <summary>
    /// 8-bit Mats are assumed to be in BGR order, and any 32-bit float Mat is reported as Gray32f
    /// whatever its channel count, which ToMat later resolves through Channels.
    /// </summary>
    private static VisionImagePixelFormat ResolvePixelFormat(MatType type, int channels)
    {
        var depth = type.Depth;
        if (depth == MatType.CV_8U)
        {
            return channels switch
            {
                1 => VisionImagePixelFormat.Gray8,
                3 => VisionImagePixelFormat.Bgr24,
                4 => VisionImagePixelFormat.Bgra32,
                _ => VisionImagePixelFormat.Unknown
            };
        }

        if (depth == MatType.CV_16U && channels == 1)
        {
            return VisionImagePixelFormat.Gray16;
        }

        if (depth == MatType.CV_32F)
        {
            return VisionImagePixelFormat.Gray32f;
        }

        return VisionImagePixelFormat.Unknown;
    }
}
