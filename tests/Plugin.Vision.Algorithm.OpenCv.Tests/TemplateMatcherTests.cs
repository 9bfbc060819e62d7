/*
 * Tests the template matcher on Plugin.Scene: a plain match of a shifted copy, a rotation-aware
 * match of a turned copy, pattern mode with two copies, and failures for bad regions, templates
 * too large for the search area and disposed templates. CreateTemplateAsync builds a model from a
 * region, and MatchAsync on that model returns matches with centres in full-image coordinates.
 */
using OpenCvSharp;
using SDM.Vision.Abstractions;
using SDM.Vision.Models;

namespace Plugin.Vision.Algorithm.OpenCv.Tests;

public class TemplateMatcherTests
{
    /// <summary>
    /// The region covers pixels 110 to 209 and 80 to 179, so the template's centre is (159.5,
    /// 129.5).
    /// </summary>
    private static readonly VisionRegion TemplateRegion = new() { Bounds = new VisionRect(110, 80, 100, 100) };

    [Fact]
    public async Task NccTemplateIsFoundWhereItWasCut()
    {
        using var scene = Plugin.Scene();
        var matcher = Plugin.Resolve<ITemplateMatcher>();
        using var template = await matcher.CreateTemplateAsync(Plugin.Image(scene), new TemplateCreateOptions { Region = TemplateRegion });
        using var shifted = new Mat();
        // This shifts the scene 30 pixels right and 20 pixels up and fills the gap with the ground
        // value 40. The expected centre becomes (189.5, 109.5).
        Cv2.WarpAffine(scene, shifted, Mat.FromArray(new double[,] { { 1, 0, 30 }, { 0, 1, -20 } }), scene.Size(), borderValue: Scalar.All(40));

        var result = await template.MatchAsync(Plugin.Image(shifted), new TemplateMatchOptions());
        // The search region covers x 100 to 300 and y 40 to 200 and holds the whole shifted copy.
        // The match still comes back at the same full-image point.
        var inRegion = await template.MatchAsync(Plugin.Image(shifted), new TemplateMatchOptions { SearchRegion = new VisionRegion { Bounds = new VisionRect(100, 40, 200, 160) } });
        // The region is clipped to x 0 to 80 and y 0 to 90, so the model is 80 by 90.
        using var corner = await matcher.CreateTemplateAsync(Plugin.Image(scene), new TemplateCreateOptions { Region = new VisionRegion { Bounds = new VisionRect(-20, -10, 100, 100) } });

        var match = Assert.Single(result.Matches);
        Assert.Equal(189.5, match.X, 1);
        Assert.Equal(109.5, match.Y, 1);
        // Without AllowRotation, the matched angle is 0.
        Assert.Equal(0, match.Angle);
        Assert.True(match.Score > 0.99);
        Assert.Equal((match.X, match.Y), (Assert.Single(inRegion.Matches).X, inRegion.Matches[0].Y));
        Assert.Equal((80, 90), (corner.Metadata["Width"], corner.Metadata["Height"]));
    }

    [Fact]
    public async Task ShapeTemplateFindsATurnedCopyAndItsAngle()
    {
        using var scene = Plugin.Scene();
        var matcher = Plugin.Resolve<ITemplateMatcher>();
        using var template = await matcher.CreateTemplateAsync(Plugin.Image(scene), new TemplateCreateOptions { Region = TemplateRegion, AllowRotation = true });
        using var turned = new Mat();
        // The scene is turned 30° about the template's centre, so the match stays at (159.5,
        // 129.5). The angle is returned in radians, hence the conversion to degrees.
        Cv2.WarpAffine(scene, turned, Cv2.GetRotationMatrix2D(new Point2f(159.5f, 129.5f), 30, 1), scene.Size(), borderValue: Scalar.All(40));

        var result = await template.MatchAsync(Plugin.Image(turned), new TemplateMatchOptions());

        var match = Assert.Single(result.Matches);
        Assert.Equal(159.5, match.X, 0);
        Assert.Equal(129.5, match.Y, 0);
        Assert.Equal(30, match.Angle * 180 / Math.PI, 0);
        Assert.True(match.Score > 0.9);
    }

    [Fact]
    public async Task PatternModeFindsEachCopyAboveMinScoreUpToMaxCount()
    {
        using var scene = Plugin.Scene();
        using var twice = new Mat(240, 640, MatType.CV_8UC1, Scalar.All(40));
        // Two copies of the scene sit side by side, so the template's centres are at x 159.5 and
        // 479.5.
        scene.CopyTo(twice[new Rect(0, 0, 320, 240)]);
        scene.CopyTo(twice[new Rect(320, 0, 320, 240)]);
        var matcher = Plugin.Resolve<ITemplateMatcher>();
        // Mode "Pattern" is passed through Parameters and yields a model whose Engine metadata is
        // "Shape".
        var pattern = new TemplateCreateOptions { Region = TemplateRegion, Parameters = new Dictionary<string, object> { ["Mode"] = "Pattern" } };
        using var template = await matcher.CreateTemplateAsync(Plugin.Image(scene), pattern);

        // Only two copies exist, so MaxCount 3 returns two matches, while MaxCount 1 caps the
        // result at one.
        var three = await template.MatchAsync(Plugin.Image(twice), new TemplateMatchOptions { MinScore = 0.9, MaxCount = 3 });
        var one = await template.MatchAsync(Plugin.Image(twice), new TemplateMatchOptions { MinScore = 0.9, MaxCount = 1 });

        Assert.Equal("Shape", template.Metadata["Engine"]);
        Assert.Equal([159.5, 479.5], three.Matches.Select(match => match.X).Order());
        Assert.Single(one.Matches);
    }

    [Fact]
    public async Task BadRegionsTooLargeTemplatesAndDisposedModelsFail()
    {
        var matcher = Plugin.Resolve<ITemplateMatcher>();
        var scene = Plugin.Image(Plugin.Scene());
        // With no region, the template is the whole 320x240 scene.
        var template = await matcher.CreateTemplateAsync(scene, new TemplateCreateOptions());

        // Unlike the other services, the matcher reports a region outside the image as
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => matcher.CreateTemplateAsync(scene, new TemplateCreateOptions { Region = new VisionRegion { Bounds = new VisionRect(400, 0, 10, 10) } }));
        // A 100x100 search region is smaller than the whole-scene template. The Sbm engine's
        // SbmException comes back wrapped in InvalidOperationException.
        var tooLarge = await Assert.ThrowsAsync<InvalidOperationException>(() => template.MatchAsync(scene, new TemplateMatchOptions { SearchRegion = TemplateRegion }));
        Assert.IsType<Sbm.SbmException>(tooLarge.InnerException);
        template.Dispose();
        // Once disposed, the model refuses further matching.
        await Assert.ThrowsAsync<ObjectDisposedException>(() => template.MatchAsync(scene, new TemplateMatchOptions()));
    }
}
