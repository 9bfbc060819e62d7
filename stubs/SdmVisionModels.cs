// Stand-in for the SDM vision models (SDM.Vision.Models, not served here): only the members that the
// plug-in reads or writes. Collections and parameter bags start empty, never null.
namespace SDM.Vision.Models;

public enum VisionImagePixelFormat
{
    Unknown,
    Gray8,
    Gray16,
    Gray32f,
    Bgr24,
    Rgb24,
    Bgra32,
    Rgba32
}

public enum VisionImageFileFormat
{
    Auto,
    Bmp,
    Jpeg,
    Png,
    Tiff
}

[Flags]
public enum VisionAlgorithmCapability
{
    ImageIo = 1,
    Preprocessing = 2,
    TemplateMatching = 4,
    Measure = 8,
    GeometryDetection = 16,
    BarcodeRead = 32
}

public enum VisionRegionShape
{
    Rectangle,
    Ellipse
}

public enum VisionEdgeSearchDirection
{
    LeftToRight,
    RightToLeft,
    TopToBottom,
    BottomToTop
}

public enum VisionEdgePolarity
{
    Any,
    DarkToLight,
    LightToDark
}

/// <summary>An image as the host hands it around; BitsPerPixel counts the bits of one channel.</summary>
public sealed class CapturedImage
{
    public byte[] Data { get; set; } = [];
    public int Width { get; set; }
    public int Height { get; set; }
    public int Channels { get; set; }
    public int BitsPerPixel { get; set; }
    public VisionImagePixelFormat PixelFormat { get; set; }
    public string? SourcePath { get; set; }
    public DateTime Timestamp { get; set; }
    public string? CameraId { get; set; }
    public long FrameNumber { get; set; }
    public Dictionary<string, object> Metadata { get; set; } = new();
    public bool HasData => Data.Length > 0;
}

public sealed class VisionAlgorithmDescriptor
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Provider { get; set; } = string.Empty;
    public VisionAlgorithmCapability Capabilities { get; set; }
    public IReadOnlyDictionary<string, string> Metadata { get; set; } = new Dictionary<string, string>();
}

public readonly record struct VisionPoint(double X, double Y);

public readonly record struct VisionLine(VisionPoint Start, VisionPoint End);

public readonly record struct VisionCircle(VisionPoint Center, double Radius);

public readonly record struct VisionRect(double X, double Y, double Width, double Height);

public sealed class VisionRegion
{
    public VisionRegionShape Shape { get; set; }
    public VisionRect Bounds { get; set; }
}

public sealed class FindEdgeOptions
{
    public VisionRegion? SearchRegion { get; set; }
    public VisionEdgeSearchDirection Direction { get; set; }
    public VisionEdgePolarity Polarity { get; set; }
    public double Threshold { get; set; }
    public double SmoothingRadiusInPixels { get; set; }
}

public sealed class FindEdgeResult
{
    public bool Found { get; set; }
    public VisionPoint EdgePoint { get; set; }
    public double Strength { get; set; }
    public double AngleInDegrees { get; set; }
    public VisionLine SearchLine { get; set; }
    public IReadOnlyList<VisionPoint> EdgePoints { get; set; } = [];
    public string Message { get; set; } = string.Empty;
}

public sealed class FindCircleOptions
{
    public VisionRegion? SearchRegion { get; set; }
    public double MinRadiusInPixels { get; set; }
    public double MaxRadiusInPixels { get; set; }
    public double EdgeThreshold { get; set; }
    public IReadOnlyDictionary<string, object> Parameters { get; set; } = new Dictionary<string, object>();
}

public sealed class FindCircleResult
{
    public bool Found { get; set; }
    public VisionCircle Circle { get; set; }
    public double Score { get; set; }
    public double Error { get; set; }
    public IReadOnlyList<VisionPoint> EdgePoints { get; set; } = [];
    public string Message { get; set; } = string.Empty;
}

public sealed class LineResult
{
    public double StartX { get; set; }
    public double StartY { get; set; }
    public double EndX { get; set; }
    public double EndY { get; set; }
    /// <summary>Radians.</summary>
    public double Angle { get; set; }
    public double Length { get; set; }
    public double Error { get; set; }
    public int PointCount { get; set; }
}

public sealed class CircleResult
{
    public double CenterX { get; set; }
    public double CenterY { get; set; }
    public double Radius { get; set; }
    public double Error { get; set; }
    public int PointCount { get; set; }
}

public sealed class DistanceResult
{
    public double StartX { get; set; }
    public double StartY { get; set; }
    public double EndX { get; set; }
    public double EndY { get; set; }
    public double Distance { get; set; }
}

public sealed class BarcodeReadOptions
{
    public VisionRegion? Region { get; set; }
    /// <summary>Empty or "All" reads every type.</summary>
    public IReadOnlyList<string> BarcodeTypes { get; set; } = [];
}

public sealed class BarcodeResult
{
    public string BarcodeType { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public double Confidence { get; set; }
    public double CenterX { get; set; }
    public double CenterY { get; set; }
    public IReadOnlyList<(double X, double Y)> CornerPoints { get; set; } = [];
}

public sealed class MultiBarcodeResult
{
    public IReadOnlyList<BarcodeResult> Barcodes { get; set; } = [];
}

public sealed class TemplateCreateOptions
{
    public VisionRegion? Region { get; set; }
    public bool AllowRotation { get; set; }
    public bool AllowScale { get; set; }
    public IReadOnlyDictionary<string, object> Parameters { get; set; } = new Dictionary<string, object>();
}

public sealed class TemplateMatchOptions
{
    public VisionRegion? SearchRegion { get; set; }
    /// <summary>0 to 1.</summary>
    public double MinScore { get; set; } = 0.7;
    public int MaxCount { get; set; } = 1;
    /// <summary>Largest share of a better match's box that a match may overlap, 0 to 1.</summary>
    public double MaxOverlap { get; set; } = 0.5;
}

public sealed class MatchResult
{
    /// <summary>Centre of the match.</summary>
    public double X { get; set; }
    public double Y { get; set; }
    /// <summary>Radians.</summary>
    public double Angle { get; set; }
    public double Scale { get; set; }
    /// <summary>0 to 1.</summary>
    public double Score { get; set; }
}

public sealed class MultiMatchResult
{
    public IReadOnlyList<MatchResult> Matches { get; set; } = [];
}

/// <summary>A trained template, owned by the matcher that made it.</summary>
public abstract class TemplateModel : IDisposable
{
    protected TemplateModel(VisionAlgorithmDescriptor owner, IReadOnlyDictionary<string, object> metadata)
    {
        Owner = owner;
        Metadata = metadata;
    }

    public VisionAlgorithmDescriptor Owner { get; }

    public IReadOnlyDictionary<string, object> Metadata { get; }

    public abstract Task<MultiMatchResult> MatchAsync(
        CapturedImage searchImage,
        TemplateMatchOptions options,
        CancellationToken cancellationToken = default);

    public abstract void Dispose();
}
