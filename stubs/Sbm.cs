// Stand-in for the native SBM matching library (sbmdotnet, not served here). Matching is handed on to
// OpenCvSharp's Cv2.MatchTemplate with normalised correlation: NccModel at the trained pose only,
// ShapeModel over the trained angle and scale ranges (the template rotated and scaled, masked to its own
// pixels). Poses are match centres in the searched image, Angle in degrees (counter-clockwise as the image
// is shown, in (-180, 180]), Score 0 to 100. FindParams.Refine and RefineMethod are accepted and not applied.
using OpenCvSharp;

namespace Sbm;

public enum RefineMethod
{
    None,
    LeastSquares
}

public sealed class TrainParams
{
    public float AngleMin { get; set; }
    public float AngleMax { get; set; }
    public float AngleStep { get; set; } = 1f;
    public float ScaleMin { get; set; } = 1f;
    public float ScaleMax { get; set; } = 1f;
    public float ScaleStep { get; set; } = 0.1f;
}

public sealed class FindParams
{
    /// <summary>0 to 100.</summary>
    public float MinScore { get; set; }
    public int NumMatches { get; set; } = 1;
    /// <summary>A match whose box overlaps a better one's by more than this intersection over union is dropped.</summary>
    public float NmsIou { get; set; } = 0.5f;
    public bool Refine { get; set; }
    public RefineMethod RefineMethod { get; set; }
}

public readonly record struct Pose(float X, float Y, float Angle, float Scale, float Score);

public sealed class SbmException(int code, string message) : Exception(message)
{
    public int Code { get; } = code;
}

public abstract class MatchModel : IDisposable
{
    private const int CoarseSide = 16;
    private Mat? _template;
    private float[] _angles = [0f];
    private float[] _scales = [1f];

    protected abstract bool UsesPoseRanges { get; }

    private float TrainedAngleStep => _angles.Length > 1 ? _angles[1] - _angles[0] : 360f;

    public void Train(byte[] data, int width, int height, int channels, TrainParams trainParams)
    {
        var template = ToMat(data, width, height, channels);
        _template?.Dispose();
        _template = template;
        _angles = UsesPoseRanges ? Steps(trainParams.AngleMin, trainParams.AngleMax, trainParams.AngleStep, 360) : [0f];
        _scales = UsesPoseRanges ? Steps(trainParams.ScaleMin, trainParams.ScaleMax, trainParams.ScaleStep, float.MaxValue) : [1f];
    }

    /// <summary>Searches a copy shrunk by a power of two for candidates over every few angles, then the full image around each.</summary>
    public Pose[] Find(byte[] data, int width, int height, int channels, FindParams findParams)
    {
        var template = _template ?? throw new SbmException(-3, "The model is not trained.");
        using var search = ToMat(data, width, height, channels);
        if (template.Width > search.Width || template.Height > search.Height)
        {
            throw new SbmException(-4, "The template is larger than the search image.");
        }

        var factor = 1;
        while (Math.Min(template.Width, template.Height) / (factor * 2) >= CoarseSide && Math.Min(search.Width, search.Height) / (factor * 2) >= CoarseSide)
        {
            factor *= 2;
        }

        if (factor == 1)
        {
            return Suppress(Search(search, template, _angles, _scales, findParams.MinScore, findParams.NumMatches), findParams);
        }

        using var coarseSearch = search.Resize(new Size(search.Width / factor, search.Height / factor), 0, 0, InterpolationFlags.Area);
        using var coarseTemplate = template.Resize(new Size(template.Width / factor, template.Height / factor), 0, 0, InterpolationFlags.Area);
        var coarseStep = 180 / Math.PI * Math.Atan(2 / Math.Sqrt(Math.Pow(coarseTemplate.Width, 2) + Math.Pow(coarseTemplate.Height, 2)));
        var stride = Math.Max(1, (int)Math.Round(coarseStep / TrainedAngleStep));
        var coarse = Search(coarseSearch, coarseTemplate, _angles.Where((_, index) => index % stride == 0).ToArray(), _scales, findParams.MinScore * 0.7f, findParams.NumMatches);
        var refined = new List<(Pose Pose, Size Box)>();
        foreach (var (pose, _) in Suppress(coarse, findParams, findParams.NumMatches + 3))
        {
            var reach = (int)Math.Ceiling(Math.Sqrt(Math.Pow(template.Width, 2) + Math.Pow(template.Height, 2)) * pose.Scale / 2) + 2 * factor;
            var centerX = (int)Math.Round((pose.X + 0.5) * factor - 0.5);
            var centerY = (int)Math.Round((pose.Y + 0.5) * factor - 0.5);
            var window = new Rect(centerX - reach, centerY - reach, 2 * reach + 1, 2 * reach + 1).Intersect(new Rect(0, 0, search.Width, search.Height));
            using var part = new Mat(search, window);
            var angles = _angles.Where(angle => Math.Abs((angle - pose.Angle + 540) % 360 - 180) <= stride * TrainedAngleStep).ToArray();
            var scales = _scales.Where(scale => Math.Abs(scale - pose.Scale) < 1e-3).ToArray();
            refined.AddRange(Search(part, template, angles, scales, findParams.MinScore, 1)
                .Select(match => (match.Pose with { X = match.Pose.X + window.X, Y = match.Pose.Y + window.Y }, match.Box)));
        }

        return Suppress(refined, findParams);
    }

    public void Dispose()
    {
        _template?.Dispose();
        _template = null;
    }

    /// <summary>Up to count best places for each angle and scale, with a score of at least minScore.</summary>
    private static List<(Pose Pose, Size Box)> Search(Mat search, Mat template, float[] angles, float[] scales, float minScore, int count)
    {
        var candidates = new List<(Pose Pose, Size Box)>();
        foreach (var angle in angles)
        {
            foreach (var scale in scales)
            {
                using var mask = new Mat();
                using var rendered = Render(template, angle, scale, mask);
                if (rendered.Width > search.Width || rendered.Height > search.Height)
                {
                    continue;
                }

                using var scores = new Mat();
                Cv2.MatchTemplate(search, rendered, scores, TemplateMatchModes.CCoeffNormed, mask);
                Cv2.PatchNaNs(scores, 0);
                Cv2.Threshold(scores, scores, 1, 0, ThresholdTypes.TozeroInv);
                for (var index = 0; index < count; index++)
                {
                    Cv2.MinMaxLoc(scores, out _, out var best, out _, out var location);
                    if (best * 100 < minScore)
                    {
                        break;
                    }

                    var center = new Point2f(location.X + (rendered.Width - 1) / 2f, location.Y + (rendered.Height - 1) / 2f);
                    candidates.Add((new Pose(center.X, center.Y, angle > 180 ? angle - 360 : angle, scale, (float)(best * 100)), rendered.Size()));
                    var suppressed = new Rect(location.X - rendered.Width / 2, location.Y - rendered.Height / 2, rendered.Width, rendered.Height);
                    scores[suppressed.Intersect(new Rect(0, 0, scores.Width, scores.Height))].SetTo(-1);
                }
            }
        }

        return candidates;
    }

    /// <summary>The best matches first, dropping each whose box overlaps a better one's by more than NmsIou.</summary>
    private static Pose[] Suppress(List<(Pose Pose, Size Box)> candidates, FindParams findParams)
        => Suppress(candidates, findParams, findParams.NumMatches).Select(match => match.Pose).ToArray();

    private static List<(Pose Pose, Size Box)> Suppress(List<(Pose Pose, Size Box)> candidates, FindParams findParams, int count)
    {
        var kept = new List<(Pose Pose, Size Box)>();
        foreach (var candidate in candidates.OrderByDescending(candidate => candidate.Pose.Score))
        {
            if (kept.Count < count && kept.All(better => Iou(better, candidate) <= findParams.NmsIou))
            {
                kept.Add(candidate);
            }
        }

        return kept;
    }

    private static Mat ToMat(byte[] data, int width, int height, int channels)
    {
        if (data is null || width <= 0 || height <= 0 || channels != 1 || data.Length < width * height)
        {
            throw new SbmException(-1, "Expected one 8-bit channel with width * height bytes of data.");
        }

        using var view = Mat.FromPixelData(height, width, MatType.CV_8UC1, data);
        return view.Clone();
    }

    private static float[] Steps(float min, float max, float step, float span)
    {
        var count = step > 0 ? (int)Math.Floor((max - min) / step + 1e-3) + 1 : 1;
        return Enumerable.Range(0, Math.Max(1, count))
            .Select(index => min + index * step)
            .Where(value => value - min < span)
            .ToArray();
    }

    /// <summary>
    /// The template turned by angle and scaled about its centre, on a canvas that just holds it and keeps the
    /// template's centre on the same place between pixels; the mask marks its pixels and stays empty at the trained pose.
    /// </summary>
    private static Mat Render(Mat template, float angle, float scale, Mat mask)
    {
        if (angle == 0 && scale == 1)
        {
            return template.Clone();
        }

        var radians = angle * Math.PI / 180;
        var cos = Math.Abs(Math.Cos(radians)) * scale;
        var sin = Math.Abs(Math.Sin(radians)) * scale;
        int Side(double needed, int side) => side + 2 * (int)Math.Ceiling((needed - side) / 2);
        var size = new Size(
            Math.Max(1, Side(template.Width * cos + template.Height * sin, template.Width)),
            Math.Max(1, Side(template.Width * sin + template.Height * cos, template.Height)));
        using var transform = Cv2.GetRotationMatrix2D(new Point2f((template.Width - 1) / 2f, (template.Height - 1) / 2f), angle, scale);
        transform.Set(0, 2, transform.At<double>(0, 2) + (size.Width - template.Width) / 2);
        transform.Set(1, 2, transform.At<double>(1, 2) + (size.Height - template.Height) / 2);
        var rendered = new Mat();
        Cv2.WarpAffine(template, rendered, transform, size, InterpolationFlags.Linear, BorderTypes.Constant, Scalar.All(0));
        using var ones = new Mat(template.Size(), MatType.CV_8UC1, Scalar.All(255));
        Cv2.WarpAffine(ones, mask, transform, size, InterpolationFlags.Nearest, BorderTypes.Constant, Scalar.All(0));
        return rendered;
    }

    private static double Iou((Pose Pose, Size Box) first, (Pose Pose, Size Box) second)
    {
        Rect2d Box((Pose Pose, Size Box) match)
            => new(match.Pose.X - match.Box.Width / 2.0, match.Pose.Y - match.Box.Height / 2.0, match.Box.Width, match.Box.Height);
        var a = Box(first);
        var b = Box(second);
        var intersection = (a & b) is { Width: > 0, Height: > 0 } overlap ? overlap.Width * overlap.Height : 0;
        return intersection / (a.Width * a.Height + b.Width * b.Height - intersection);
    }
}

/// <summary>Normalised correlation at the trained pose only.</summary>
public sealed class NccModel : MatchModel
{
    protected override bool UsesPoseRanges => false;
}

/// <summary>Normalised correlation over the trained angle and scale ranges.</summary>
public sealed class ShapeModel : MatchModel
{
    protected override bool UsesPoseRanges => true;
}
