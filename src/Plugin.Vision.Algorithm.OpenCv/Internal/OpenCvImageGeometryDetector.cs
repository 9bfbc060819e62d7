/*
 * Detects straight edges and circles in a captured image with OpenCV. Both searches convert the
 * image to 8-bit grayscale, cut out an optional rectangular search region as its own Mat, and
 * shift results back to full-image coordinates with the region's offsets. Edge finding scans every
 * row or column of the smoothed region for the first intensity step that passes the polarity and
 * threshold test, then fits a line through those hits; circle finding median-blurs the region,
 * runs Hough circle detection and reports the largest circle. Both methods run synchronously and
 * return already completed tasks.
 */
using OpenCvSharp;
using SDM.Vision.Abstractions;
using SDM.Vision.Models;

namespace Plugin.Vision.Algorithm.OpenCv.Internal;

internal sealed class OpenCvImageGeometryDetector : IImageGeometryDetector
{
    /// <summary>
    /// At least two scan hits are required before a line is fitted and the edge is reported as
    /// found.
    /// </summary>
    private const int MinimumEdgePointCount = 2;
    /// <summary>
    /// 72 samples place one outline point every 5 degrees.
    /// </summary>
    private const int CirclePointSampleCount = 72;
    private readonly OpenCvGeometryMeasurement _geometryMeasurement = new();

    public VisionAlgorithmDescriptor Descriptor { get; } = new()
    {
        Id = "opencv-image-geometry-detector",
        Name = "OpenCV Image Geometry Detector",
        Provider = "OpenCvSharp",
        Capabilities = VisionAlgorithmCapability.GeometryDetection,
        Metadata = new Dictionary<string, string>
        {
            ["Engine"] = "OpenCvSharp",
            ["FindEdge"] = "GradientScan",
            ["FindCircle"] = "Cv2.HoughCircles"
        }
    };

    public Task<FindEdgeResult> FindEdgeAsync(CapturedImage image, FindEdgeOptions options, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentNullException.ThrowIfNull(options);
        cancellationToken.ThrowIfCancellationRequested();

        using var gray = OpenCvImageConvert.ToGray8Mat(image);
        using var roi = CreateRoiMat(gray, options.SearchRegion, out var offsetX, out var offsetY);
        using var smoothed = ApplySmoothing(roi, options.SmoothingRadiusInPixels);
        var threshold = Math.Max(0, options.Threshold);
        // Left/right directions scan along each row and so find vertical edges; top/bottom
        // directions scan along each column.
        var edgePoints = options.Direction is VisionEdgeSearchDirection.LeftToRight or VisionEdgeSearchDirection.RightToLeft
            ? ScanVerticalEdges(smoothed, offsetX, offsetY, options.Direction, options.Polarity, threshold, cancellationToken)
            : ScanHorizontalEdges(smoothed, offsetX, offsetY, options.Direction, options.Polarity, threshold, cancellationToken);

        // The search line depends only on the region size and direction, and it is returned on
        // both the found and not-found paths.
        var searchLine = CreateSearchLine(roi.Width, roi.Height, offsetX, offsetY, options.Direction);
        if (edgePoints.Count < MinimumEdgePointCount)
        {
            return Task.FromResult(new FindEdgeResult
            {
                Found = false,
                SearchLine = searchLine,
                EdgePoints = edgePoints,
                Message = $"No edge with strength >= {threshold:F2} was found."
            });
        }

        var line = _geometryMeasurement.FitLine(edgePoints);
        // EdgePoint is the mean of all hit positions, while the angle comes from the fitted line,
        // whose Angle is converted from radians to degrees.
        var averagePoint = new VisionPoint(edgePoints.Average(point => point.X), edgePoints.Average(point => point.Y));
        var strength = EstimateAverageStrength(smoothed, edgePoints, offsetX, offsetY, options.Direction);
        return Task.FromResult(new FindEdgeResult
        {
            Found = true,
            EdgePoint = averagePoint,
            Strength = strength,
            AngleInDegrees = line.Angle * 180 / Math.PI,
            SearchLine = searchLine,
            EdgePoints = edgePoints,
            Message = string.Empty
        });
    }

    public Task<FindCircleResult> FindCircleAsync(CapturedImage image, FindCircleOptions options, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentNullException.ThrowIfNull(options);
        cancellationToken.ThrowIfCancellationRequested();
        // Zero or negative minimums and inverted ranges are rejected before any image work; e.g.
        // min 10 with max 5 throws.
        if (options.MinRadiusInPixels <= 0 || options.MaxRadiusInPixels < options.MinRadiusInPixels)
        {
            throw new ArgumentOutOfRangeException(nameof(options), "Circle radius range is invalid.");
        }

        using var gray = OpenCvImageConvert.ToGray8Mat(image);
        using var roi = CreateRoiMat(gray, options.SearchRegion, out var offsetX, out var offsetY);
        using var blurred = new Mat();
        Cv2.MedianBlur(roi, blurred, 5);
        var minRadius = (int)Math.Round(options.MinRadiusInPixels);
        var maxRadius = (int)Math.Round(options.MaxRadiusInPixels);
        // Each tuning value can be overridden through options.Parameters. The defaults keep
        // centers at least one minimum diameter apart and use twice EdgeThreshold for Canny and
        // EdgeThreshold for the accumulator. Canny, accumulator and dp are floored at 1, so
        // EdgeThreshold 0 gives 1 and 1, and MinRadius 10 gives a center distance of 20.
        var minCenterDistance = ReadDouble(options.Parameters, "MinCenterDistance", Math.Max(minRadius * 2, 1));
        var cannyThreshold = Math.Max(1, ReadDouble(options.Parameters, "CannyThreshold", options.EdgeThreshold * 2));
        var accumulatorThreshold = Math.Max(1, ReadDouble(options.Parameters, "AccumulatorThreshold", options.EdgeThreshold));
        var dp = Math.Max(1, ReadDouble(options.Parameters, "Dp", 1.2));
        var circles = Cv2.HoughCircles(blurred, HoughModes.Gradient, dp, minCenterDistance, cannyThreshold, accumulatorThreshold, minRadius, maxRadius);
        if (circles.Length == 0)
        {
            return Task.FromResult(new FindCircleResult
            {
                Found = false,
                Message = $"No circle was found in radius range [{minRadius}, {maxRadius}]."
            });
        }

        // When several circles are returned the largest radius wins, and its center is shifted by
        // the region offsets into full-image coordinates.
        var best = circles.OrderByDescending(candidate => candidate.Radius).First();
        var circle = new VisionCircle(
            new VisionPoint(best.Center.X + offsetX, best.Center.Y + offsetY),
            best.Radius);
        // Edge points are generated from the chosen circle rather than read from the image.
        var edgePoints = SampleCirclePoints(circle);
        return Task.FromResult(new FindCircleResult
        {
            Found = true,
            Circle = circle,
            Score = 1,
            Error = 0,
            EdgePoints = edgePoints,
            Message = string.Empty
        });
    }

    private static Mat ApplySmoothing(Mat source, double smoothingRadiusInPixels)
    {
        // The radius maps to an odd Gaussian kernel, e.g. 2 gives 5x5, and sigma 0 lets OpenCV
        // derive sigma from the kernel size. A radius that rounds to zero or below skips blurring
        // but still returns a new Mat, which the caller disposes independently of source.
        var radius = Math.Max(0, (int)Math.Round(smoothingRadiusInPixels));
        if (radius == 0)
        {
            return source.Clone();
        }

        var kernelSize = radius * 2 + 1;
        var output = new Mat();
        Cv2.GaussianBlur(source, output, new Size(kernelSize, kernelSize), 0, 0, BorderTypes.Reflect101);
        return output;
    }

    private static Mat CreateRoiMat(Mat source, VisionRegion? region, out int offsetX, out int offsetY)
    {
        // Without a region the whole image is cloned and offsets are zero, so coordinates are
        // already full-image.
        if (region is null)
        {
            offsetX = 0;
            offsetY = 0;
            return source.Clone();
        }

        if (region.Shape != VisionRegionShape.Rectangle)
        {
            throw new NotSupportedException("OpenCV geometry detector currently supports rectangle search regions only.");
        }

        // Region bounds are rounded and clipped to the image; e.g. X -10 and Width 50 on a
        // 640-wide image give x 0 and width 40. A region wholly outside the image leaves width or
        // height at zero and throws.
        var x = Math.Clamp((int)Math.Round(region.Bounds.X), 0, source.Width);
        var y = Math.Clamp((int)Math.Round(region.Bounds.Y), 0, source.Height);
        var width = Math.Clamp((int)Math.Round(region.Bounds.X) + (int)Math.Round(region.Bounds.Width), 0, source.Width) - x;
        var height = Math.Clamp((int)Math.Round(region.Bounds.Y) + (int)Math.Round(region.Bounds.Height), 0, source.Height) - y;
        if (width <= 0 || height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(region), "Search region does not intersect the source image.");
        }

        offsetX = x;
        offsetY = y;
        // The sub-Mat view shares source memory; cloning gives the ROI its own continuous data,
        // independent of the view disposed here.
        using var rect = new Mat(source, new Rect(x, y, width, height));
        return rect.Clone();
    }

    private static List<VisionPoint> ScanVerticalEdges(Mat image, int offsetX, int offsetY, VisionEdgeSearchDirection direction, VisionEdgePolarity polarity, double threshold, CancellationToken cancellationToken)
    {
        var results = new List<VisionPoint>();
        // Fewer than two columns leave no neighbour pair to compare, so no points are produced.
        if (image.Width < 2)
        {
            return results;
        }

        for (var y = 0; y < image.Height; y++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var start = direction == VisionEdgeSearchDirection.LeftToRight ? 0 : image.Width - 1;
            var end = direction == VisionEdgeSearchDirection.LeftToRight ? image.Width - 1 : 0;
            var step = direction == VisionEdgeSearchDirection.LeftToRight ? 1 : -1;
            // The loop stops one pixel before the far border because each step compares pixel x
            // with x + step. Only the first qualifying step per row is kept, placed halfway
            // between the two pixels; e.g. LeftToRight with 20 at x 3 and 200 at x 4 gives
            // gradient 180 and X = 3.5 + offsetX.
            for (var x = start; x != end; x += step)
            {
                // The gradient is measured along the scan direction, so polarity is relative to
                // it: RightToLeft with DarkToLight needs the left pixel brighter.
                var gradient = image.At<byte>(y, x + step) - image.At<byte>(y, x);
                if (!MatchesPolarity(gradient, polarity, threshold))
                {
                    continue;
                }

                results.Add(new VisionPoint(x + offsetX + step * 0.5, y + offsetY));
                break;
            }
        }

        return results;
    }

    private static List<VisionPoint> ScanHorizontalEdges(Mat image, int offsetX, int offsetY, VisionEdgeSearchDirection direction, VisionEdgePolarity polarity, double threshold, CancellationToken cancellationToken)
    {
        var results = new List<VisionPoint>();
        if (image.Height < 2)
        {
            return results;
        }

        for (var x = 0; x < image.Width; x++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var start = direction == VisionEdgeSearchDirection.TopToBottom ? 0 : image.Height - 1;
            var end = direction == VisionEdgeSearchDirection.TopToBottom ? image.Height - 1 : 0;
            var step = direction == VisionEdgeSearchDirection.TopToBottom ? 1 : -1;
            // Same scan as the row version, per column, comparing y with y + step and placing the
            // hit at the half-pixel row.
            for (var y = start; y != end; y += step)
            {
                var gradient = image.At<byte>(y + step, x) - image.At<byte>(y, x);
                if (!MatchesPolarity(gradient, polarity, threshold))
                {
                    continue;
                }

                results.Add(new VisionPoint(x + offsetX, y + offsetY + step * 0.5));
                break;
            }
        }

        return results;
    }

    /// <summary>
    /// Any polarity other than the two named ones accepts steps of either sign; e.g. at threshold
    /// 30, gradient -50 passes LightToDark and the default case but fails DarkToLight.
    /// </summary>
    private static bool MatchesPolarity(int gradient, VisionEdgePolarity polarity, double threshold)
        => polarity switch
        {
            VisionEdgePolarity.DarkToLight => gradient >= threshold,
            VisionEdgePolarity.LightToDark => -gradient >= threshold,
            _ => Math.Abs(gradient) >= threshold
        };

    private static double EstimateAverageStrength(Mat image, IReadOnlyList<VisionPoint> points, int offsetX, int offsetY, VisionEdgeSearchDirection direction)
    {
        var values = new List<double>(points.Count);
        foreach (var point in points)
        {
            // Hits sit on half-pixel positions, and Math.Round's default to-even rounding picks
            // one of the two pixels, so 3.5 and 4.5 both give 4. Strength is the absolute central
            // difference across that pixel, with neighbours clamped at the region border.
            var x = (int)Math.Round(point.X - offsetX);
            var y = (int)Math.Round(point.Y - offsetY);
            if (direction is VisionEdgeSearchDirection.LeftToRight or VisionEdgeSearchDirection.RightToLeft)
            {
                var left = Math.Clamp(x - 1, 0, image.Width - 1);
                var right = Math.Clamp(x + 1, 0, image.Width - 1);
                values.Add(Math.Abs(image.At<byte>(y, right) - image.At<byte>(y, left)));
            }
            else
            {
                var top = Math.Clamp(y - 1, 0, image.Height - 1);
                var bottom = Math.Clamp(y + 1, 0, image.Height - 1);
                values.Add(Math.Abs(image.At<byte>(bottom, x) - image.At<byte>(top, x)));
            }
        }

        return values.Count == 0 ? 0 : values.Average();
    }

    /// <summary>
    /// The line runs through the middle of the region along the scan direction, in full-image
    /// coordinates; LeftToRight and any unlisted value take the default left-to-right line.
    /// </summary>
    private static VisionLine CreateSearchLine(int width, int height, int offsetX, int offsetY, VisionEdgeSearchDirection direction)
        => direction switch
        {
            VisionEdgeSearchDirection.RightToLeft => new VisionLine(new VisionPoint(offsetX + width - 1, offsetY + height / 2.0), new VisionPoint(offsetX, offsetY + height / 2.0)),
            VisionEdgeSearchDirection.TopToBottom => new VisionLine(new VisionPoint(offsetX + width / 2.0, offsetY), new VisionPoint(offsetX + width / 2.0, offsetY + height - 1)),
            VisionEdgeSearchDirection.BottomToTop => new VisionLine(new VisionPoint(offsetX + width / 2.0, offsetY + height - 1), new VisionPoint(offsetX + width / 2.0, offsetY)),
            _ => new VisionLine(new VisionPoint(offsetX, offsetY + height / 2.0), new VisionPoint(offsetX + width - 1, offsetY + height / 2.0))
        };

    private static IReadOnlyList<VisionPoint> SampleCirclePoints(VisionCircle circle)
    {
        var points = new List<VisionPoint>(CirclePointSampleCount);
        for (var index = 0; index < CirclePointSampleCount; index++)
        {
            var angle = index * Math.PI * 2 / CirclePointSampleCount;
            points.Add(new VisionPoint(circle.Center.X + Math.Cos(angle) * circle.Radius, circle.Center.Y + Math.Sin(angle) * circle.Radius));
        }

        return points;
    }

    /// <summary>
    /// Accepts double, float, int, long or a string that double.TryParse accepts under the current
    /// culture; missing keys, null and any other value return defaultValue.
    /// </summary>
    private static double ReadDouble(IReadOnlyDictionary<string, object> parameters, string key, double defaultValue)
    {
        if (!parameters.TryGetValue(key, out var value) || value is null)
        {
            return defaultValue;
        }

        return value switch
        {
            double number => number,
            float number => number,
            int number => number,
            long number => number,
            string text when double.TryParse(text, out var parsed) => parsed,
            _ => defaultValue
        };
    }
}
