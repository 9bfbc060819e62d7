using OpenCvSharp;
using SDM.Vision.Abstractions;
using SDM.Vision.Models;

namespace Plugin.Vision.Algorithm.OpenCv.Tests;

public class TemplateMatcherTests
{
    private static readonly VisionRegion TemplateRegion = new() { Bounds = new VisionRect(110, 80, 100, 100) };

    [Fact]
    public async Task NccTemplateIsFoundWhereItWasCut()
    {
        using var scene = Plugin.Scene();
        var matcher = Plugin.Resolve<ITemplateMatcher>();
        using var template = await matcher.CreateTemplateAsync(Plugin.Image(scene), new TemplateCreateOptions { Region = TemplateRegion });
        using var shifted = new Mat();
        Cv2.WarpAffine(scene, shifted, Mat.FromArray(new double[,] { { 1, 0, 30 }, { 0, 1, -20 } }), scene.Size(), borderValue: Scalar.All(40));

        var result = await template.MatchAsync(Plugin.Image(shifted), new TemplateMatchOptions());

        var match = Assert.Single(result.Matches);
        Assert.Equal(189.5, match.X, 1);
        Assert.Equal(109.5, match.Y, 1);
        Assert.Equal(0, match.Angle);
        Assert.True(match.Score > 0.99);
    }

    [Fact]
    public async Task ShapeTemplateFindsATurnedCopyAndItsAngle()
    {
        using var scene = Plugin.Scene();
        var matcher = Plugin.Resolve<ITemplateMatcher>();
        using var template = await matcher.CreateTemplateAsync(Plugin.Image(scene), new TemplateCreateOptions { Region = TemplateRegion, AllowRotation = true });
        using var turned = new Mat();
        Cv2.WarpAffine(scene, turned, Cv2.GetRotationMatrix2D(new Point2f(159.5f, 129.5f), 30, 1), scene.Size(), borderValue: Scalar.All(40));

        var result = await template.MatchAsync(Plugin.Image(turned), new TemplateMatchOptions());

        var match = Assert.Single(result.Matches);
        Assert.Equal(159.5, match.X, 0);
        Assert.Equal(129.5, match.Y, 0);
        Assert.Equal(30, match.Angle * 180 / Math.PI, 0);
        Assert.True(match.Score > 0.9);
    }
}
