/*
 * Tests line and circle fitting and point distance with points that lie exactly on known shapes,
 * so the fit error is close to zero, and checks the minimum number of points each fit needs.
 */
using SDM.Vision.Abstractions;
using SDM.Vision.Models;

namespace Plugin.Vision.Algorithm.OpenCv.Tests;

public class GeometryMeasurementTests
{
    private readonly IGeometryMeasurement _measurement = Plugin.Resolve<IGeometryMeasurement>();

    [Fact]
    public void LineIsFittedThroughItsPoints()
    {
        // These points lie on y = 2x + 1, so tan(Angle) is 2. The segment from (0,1) to (3,7) has
        // length √(9+36) = √45, and StartX + EndX = 3 whichever end comes first.
        var line = _measurement.FitLine([new(0, 1), new(1, 3), new(2, 5), new(3, 7)]);

        Assert.Equal(2, Math.Tan(line.Angle), 3);
        Assert.Equal(Math.Sqrt(45), line.Length, 3);
        Assert.Equal(0, line.Error, 3);
        Assert.Equal(4, line.PointCount);
        Assert.Equal(3, line.StartX + line.EndX, 3);
    }

    [Fact]
    public void CircleIsFittedThroughItsPoints()
    {
        // These are the four compass points of the circle with centre (5, -3) and radius 4.
        var circle = _measurement.FitCircle([new(9, -3), new(5, 1), new(1, -3), new(5, -7)]);

        Assert.Equal(5, circle.CenterX, 2);
        Assert.Equal(-3, circle.CenterY, 2);
        Assert.Equal(4, circle.Radius, 2);
        Assert.Equal(0, circle.Error, 2);

        // Three points on a quarter arc of the circle with centre (50, 50) and radius 20, since
        // 64.1421 ≈ 50 + 20·cos 45°. Three points are the least a circle fit accepts.
        var arc = _measurement.FitCircle([new(70, 50), new(64.1421, 64.1421), new(50, 70)]);

        Assert.Equal((50, 50, 20), (Math.Round(arc.CenterX, 2), Math.Round(arc.CenterY, 2), Math.Round(arc.Radius, 2)));
    }

    [Fact]
    public void DistanceIsMeasuredBetweenTwoPoints()
    {
        Assert.Equal(5, _measurement.MeasureDistance(new VisionPoint(1, 2), new VisionPoint(4, 6)).Distance);
    }

    [Fact]
    public void TooFewPointsAreRejected()
    {
        // A line needs at least two points and a circle at least three.
        Assert.Throws<ArgumentException>(() => _measurement.FitLine([new(0, 0)]));
        Assert.Throws<ArgumentException>(() => _measurement.FitCircle([new(0, 0), new(1, 1)]));
    }
}
