/*
 * Fits lines and circles to point sets and measures the distance between two points. FitLine takes
 * its direction from OpenCV's L2 line fit, then projects every point onto that line to find the
 * segment ends and the perpendicular residuals. FitCircle solves a linear least squares system for
 * the circle coefficients. Both report the root mean square distance of the points from the fitted
 * shape. The methods share no state.
 */
using OpenCvSharp;
using SDM.Vision.Abstractions;
using SDM.Vision.Models;

namespace Plugin.Vision.Algorithm.OpenCv.Internal;

internal sealed class OpenCvGeometryMeasurement : IGeometryMeasurement
{
    public VisionAlgorithmDescriptor Descriptor { get; } = new()
    {
        Id = "opencv-geometry-measurement",
        Name = "OpenCV Geometry Measurement",
        Provider = "OpenCvSharp",
        Capabilities = VisionAlgorithmCapability.Measure,
        Metadata = new Dictionary<string, string>
        {
            ["Engine"] = "OpenCvSharp",
            ["FitLine"] = "Cv2.FitLine",
            ["FitCircle"] = "Cv2.Solve"
        }
    };

    public LineResult FitLine(IReadOnlyList<VisionPoint> points)
    {
        ArgumentNullException.ThrowIfNull(points);
        if (points.Count < 2)
        {
            throw new ArgumentException("At least two points are required to fit a line.", nameof(points));
        }

        var cvPoints = points.Select(point => new Point2f((float)point.X, (float)point.Y)).ToArray();
        // The result holds a direction (Vx, Vy) and a point (X1, Y1) on the line; distance type L2
        // makes this an ordinary least squares fit.
        var line = Cv2.FitLine(cvPoints, DistanceTypes.L2, 0, 0.01, 0.01);
        var vx = line.Vx;
        var vy = line.Vy;
        // Normalizing to unit length makes the projections below true distances; a zero-length
        // direction gives no usable line.
        var directionLength = Math.Sqrt(vx * vx + vy * vy);
        if (directionLength <= double.Epsilon)
        {
            throw new InvalidOperationException("OpenCV returned a degenerate line.");
        }

        vx /= directionLength;
        vy /= directionLength;

        // Each point's signed distance along the line from this origin is its scale. The smallest
        // and largest scales give a segment that spans every input point. For points (0,0) and
        // (10,0) with origin (5,0) and direction (1,0), the scales are -5 and 5, the ends are
        // (0,0) and (10,0) and the length is 10.
        var originX = line.X1;
        var originY = line.Y1;
        var minScale = double.PositiveInfinity;
        var maxScale = double.NegativeInfinity;
        var squaredErrorSum = 0d;

        foreach (var point in points)
        {
            var dx = point.X - originX;
            var dy = point.Y - originY;
            var scale = dx * vx + dy * vy;
            minScale = Math.Min(minScale, scale);
            maxScale = Math.Max(maxScale, scale);

            // With a unit direction, this cross product is the point's perpendicular distance from
            // the line.
            var error = Math.Abs(dx * vy - dy * vx);
            squaredErrorSum += error * error;
        }

        var startX = originX + minScale * vx;
        var startY = originY + minScale * vy;
        var endX = originX + maxScale * vx;
        var endY = originY + maxScale * vy;
        var length = Math.Sqrt(Math.Pow(endX - startX, 2) + Math.Pow(endY - startY, 2));

        // The angle is in radians from start to end, so its sign follows the direction OpenCV
        // returned. Error is the root mean square of the perpendicular distances.
        return new LineResult
        {
            StartX = startX,
            StartY = startY,
            EndX = endX,
            EndY = endY,
            Angle = Math.Atan2(endY - startY, endX - startX),
            Length = length,
            Error = Math.Sqrt(squaredErrorSum / points.Count),
            PointCount = points.Count
        };
    }

    public CircleResult FitCircle(IReadOnlyList<VisionPoint> points)
    {
        ArgumentNullException.ThrowIfNull(points);
        if (points.Count < 3)
        {
            throw new ArgumentException("At least three points are required to fit a circle.", nameof(points));
        }

        // Least squares over x² + y² + D·x + E·y + F = 0, so that a partial arc gives its own circle.
        using var system = Mat.FromPixelData(points.Count, 3, MatType.CV_64FC1, points.SelectMany(point => new[] { point.X, point.Y, 1d }).ToArray());
        // Each row states [x, y, 1]·[D, E, F] = -(x² + y²), one equation per point.
        using var values = Mat.FromPixelData(points.Count, 1, MatType.CV_64FC1, points.Select(point => -(point.X * point.X + point.Y * point.Y)).ToArray());
        using var solution = new Mat();
        // The Normal flag solves the normal equations of this overdetermined system. The call
        // reports failure when the system is singular, for example when all points lie on one
        // line.
        var solved = Cv2.Solve(system, values, solution, DecompTypes.LU | DecompTypes.Normal);
        // The center is (-D/2, -E/2) and radius² = cx² + cy² - F. The circle x² + y² - 2x - 4y - 4
        // = 0 gives center (1, 2) and radius² = 1 + 4 + 4 = 9, so the radius is 3.
        var center = solved ? new Point2d(-solution.At<double>(0) / 2, -solution.At<double>(1) / 2) : default;
        var radius = solved ? Math.Sqrt(center.X * center.X + center.Y * center.Y - solution.At<double>(2)) : 0;
        // A failed solve leaves the radius at 0, so it also ends here.
        if (radius <= 0)
        {
            throw new InvalidOperationException("OpenCV returned a degenerate circle.");
        }

        // The error is the root mean square of how far each point's distance from the center
        // differs from the radius.
        var squaredErrorSum = points.Sum(point =>
        {
            var dx = point.X - center.X;
            var dy = point.Y - center.Y;
            var distance = Math.Sqrt(dx * dx + dy * dy);
            return Math.Pow(distance - radius, 2);
        });

        return new CircleResult
        {
            CenterX = center.X,
            CenterY = center.Y,
            Radius = radius,
            Error = Math.Sqrt(squaredErrorSum / points.Count),
            PointCount = points.Count
        };
    }

    /// <summary>
    /// Plain Euclidean distance with no checks; two identical points give 0.
    /// </summary>
    public DistanceResult MeasureDistance(VisionPoint start, VisionPoint end)
    {
        var dx = end.X - start.X;
        var dy = end.Y - start.Y;
        return new DistanceResult
        {
            StartX = start.X,
            StartY = start.Y,
            EndX = end.X,
            EndY = end.Y,
            Distance = Math.Sqrt(dx * dx + dy * dy)
        };
    }
}
