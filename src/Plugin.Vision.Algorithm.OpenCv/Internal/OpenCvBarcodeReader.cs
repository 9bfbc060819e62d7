/*
 * Reads linear barcodes and QR codes from a captured image with OpenCvSharp's detectors.
 * DecodeAsync turns the image into an 8-bit gray Mat and cuts out the optional rectangular region.
 * It then runs the linear detector and the QR detector on that same region, and both append to one
 * shared result list. Every corner is shifted by the region offset so it refers to the full image.
 * Results with the same normalized type and content, compared without case, collapse to the first
 * one found, so a linear result stays ahead of a QR result with the same key.
 */
using OpenCvSharp;
using SDM.Vision.Abstractions;
using SDM.Vision.Models;

namespace Plugin.Vision.Algorithm.OpenCv.Internal;

internal sealed class OpenCvBarcodeReader : IBarcodeReader
{
    public VisionAlgorithmDescriptor Descriptor { get; } = new()
    {
        Id = "opencv-barcode-reader",
        Name = "OpenCV Barcode Reader",
        Provider = "OpenCvSharp",
        Capabilities = VisionAlgorithmCapability.BarcodeRead,
        Metadata = new Dictionary<string, string>
        {
            ["Engine"] = "OpenCvSharp",
            ["Detectors"] = "BarcodeDetector,QRCodeDetector",
            ["ExternalPackage"] = "None"
        }
    };

    public Task<MultiBarcodeResult> DecodeAsync(
        CapturedImage image,
        BarcodeReadOptions options,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentNullException.ThrowIfNull(options);
        // Cancellation is checked once, before any work; the decoding below runs synchronously and
        // cannot be stopped partway.
        cancellationToken.ThrowIfCancellationRequested();

        using var source = OpenCvImageConvert.ToGray8Mat(image);
        // The offsets are the region's top-left corner in source pixels, or zero without a region.
        // Both detectors need them to map their corners back.
        using var mat = CreateRoiMat(source, options.Region, out var offsetX, out var offsetY);
        var barcodes = new List<BarcodeResult>();

        DecodeLinearBarcodes(mat, offsetX, offsetY, options, barcodes);
        DecodeQrCode(mat, offsetX, offsetY, options, barcodes);

        // The key uses the type as already normalized by CreateResult. For example, "EAN_13:abc"
        // and "ean_13:ABC" fall into one group, and only the first added survives.
        return Task.FromResult(new MultiBarcodeResult
        {
            Barcodes = barcodes
                .GroupBy(barcode => $"{barcode.BarcodeType}:{barcode.Content}", StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToList()
        });
    }

    private static void DecodeLinearBarcodes(
        Mat image,
        int offsetX,
        int offsetY,
        BarcodeReadOptions options,
        List<BarcodeResult> barcodes)
    {
        // A new detector is created and disposed on every call, so no detector state carries over
        // between calls.
        using var detector = new BarcodeDetector(string.Empty, string.Empty);
        detector.DetectAndDecode(image, out var points, out var decoded, out var formats);

        // Null outputs become empty arrays, so the loop and ExtractCorners can index without null
        // checks.
        points ??= Array.Empty<Point2f>();
        decoded ??= Array.Empty<string>();
        formats ??= Array.Empty<string>();

        // The decoded texts drive the loop; formats and points may be shorter and are checked per
        // index.
        for (var index = 0; index < decoded.Length; index++)
        {
            if (string.IsNullOrWhiteSpace(decoded[index]))
            {
                continue;
            }

            // A missing format becomes "BARCODE". That passes the type filter only when no types
            // are requested, "All" is requested or "BARCODE" itself is listed.
            var type = index < formats.Length && !string.IsNullOrWhiteSpace(formats[index])
                ? formats[index]
                : "BARCODE";
            if (!IsRequestedType(type, options.BarcodeTypes))
            {
                continue;
            }

            var corners = ExtractCorners(points, index, offsetX, offsetY);
            barcodes.Add(CreateResult(type, decoded[index], corners));
        }
    }

    private static void DecodeQrCode(
        Mat image,
        int offsetX,
        int offsetY,
        BarcodeReadOptions options,
        List<BarcodeResult> barcodes)
    {
        // Checking first means the QR detector is never built or run when QR codes are not wanted.
        if (!IsRequestedType("QR_CODE", options.BarcodeTypes))
        {
            return;
        }

        using var detector = new QRCodeDetector();
        using var straightQrCode = new Mat();
        // This call decodes a single QR code, so at most one QR result is added per image.
        var content = detector.DetectAndDecode(image, out var corners, straightQrCode);
        corners ??= Array.Empty<Point2f>();
        if (string.IsNullOrWhiteSpace(content))
        {
            return;
        }

        var cornerPoints = corners
            .Select(point => ((double)point.X + offsetX, (double)point.Y + offsetY))
            .ToList();
        barcodes.Add(CreateResult("QR_CODE", content, cornerPoints));
    }

    /// <summary>
    /// The center is the mean of the corners, or (0, 0) when there are none. Corners (0,0), (10,0),
    /// (10,4), (0,4) give center (5, 2). Confidence is always reported as 1.
    /// </summary>
    private static BarcodeResult CreateResult(
        string type,
        string content,
        List<(double X, double Y)> corners)
    {
        var centerX = corners.Count == 0 ? 0d : corners.Average(point => point.X);
        var centerY = corners.Count == 0 ? 0d : corners.Average(point => point.Y);
        return new BarcodeResult
        {
            BarcodeType = NormalizeType(type),
            Content = content,
            Confidence = 1d,
            CenterX = centerX,
            CenterY = centerY,
            CornerPoints = corners
        };
    }

    /// <summary>
    /// The detector lays points out four per result, so result i takes points 4i to 4i+3. With 8
    /// points, index 1 gets points 4 to 7. If there are too few points, result 0 takes all of them
    /// and any later result gets no corners.
    /// </summary>
    private static List<(double X, double Y)> ExtractCorners(
        Point2f[] points,
        int resultIndex,
        int offsetX,
        int offsetY)
    {
        if (points.Length >= (resultIndex + 1) * 4)
        {
            return points
                .Skip(resultIndex * 4)
                .Take(4)
                .Select(point => ((double)point.X + offsetX, (double)point.Y + offsetY))
                .ToList();
        }

        if (resultIndex == 0 && points.Length > 0)
        {
            return points.Select(point => ((double)point.X + offsetX, (double)point.Y + offsetY)).ToList();
        }

        return [];
    }

    /// <summary>
    /// Rounds the region bounds, clamps both edges to the image and measures the size from the
    /// clamped edges. On a 100-pixel-wide image, X = -10 and Width = 50 give x = 0, a right edge of
    /// 40 and a width of 40. A region wholly outside the image leaves a width or height of zero or
    /// less and throws.
    /// </summary>
    private static Mat CreateRoiMat(Mat source, VisionRegion? region, out int offsetX, out int offsetY)
    {
        if (region is null)
        {
            offsetX = 0;
            offsetY = 0;
            // A full copy is returned even without a region, so the caller always owns and
            // disposes a separate Mat.
            return source.Clone();
        }

        if (region.Shape != VisionRegionShape.Rectangle)
        {
            throw new NotSupportedException("OpenCV barcode reader currently supports rectangle regions only.");
        }

        var x = Math.Clamp((int)Math.Round(region.Bounds.X), 0, source.Width);
        var y = Math.Clamp((int)Math.Round(region.Bounds.Y), 0, source.Height);
        var width = Math.Clamp((int)Math.Round(region.Bounds.X) + (int)Math.Round(region.Bounds.Width), 0, source.Width) - x;
        var height = Math.Clamp((int)Math.Round(region.Bounds.Y) + (int)Math.Round(region.Bounds.Height), 0, source.Height) - y;
        if (width <= 0 || height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(region), "Barcode region does not intersect the source image.");
        }

        offsetX = x;
        offsetY = y;
        // The view shares the source's pixels; the clone detaches it so the result stays valid
        // after the view and the source are disposed.
        using var view = new Mat(source, new Rect(x, y, width, height));
        return view.Clone();
    }

    /// <summary>
    /// An empty request list or an "All" entry accepts every type; otherwise both sides are
    /// normalized before the case-insensitive comparison.
    /// </summary>
    private static bool IsRequestedType(string barcodeType, IReadOnlyList<string> requestedTypes)
    {
        if (requestedTypes.Count == 0 ||
            requestedTypes.Any(type => string.Equals(type, "All", StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        var normalized = NormalizeType(barcodeType);
        return requestedTypes.Any(requested => string.Equals(NormalizeType(requested), normalized, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Hyphens and spaces become underscores and letters are upper-cased, so "EAN-13" becomes
    /// "EAN_13" and "qr code" becomes "QR_CODE".
    /// </summary>
    private static string NormalizeType(string barcodeType)
    {
        return barcodeType
            .Replace("-", "_", StringComparison.Ordinal)
            .Replace(" ", "_", StringComparison.Ordinal)
            .ToUpperInvariant();
    }
}
