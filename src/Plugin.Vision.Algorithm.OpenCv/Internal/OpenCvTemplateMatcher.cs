/*
 * Trains and runs template matching through the SBM library. It picks a shape model when rotation,
 * scale or a "Pattern" mode is requested, and an NCC model otherwise. CreateTemplateAsync converts
 * the image to 8-bit gray, crops it to an optional rectangle, trains the model and hands it to a
 * private TemplateModel subclass that owns it. MatchAsync on that object repeats the gray
 * conversion and crop on the search image, calls Find and shifts the poses back to full-image
 * coordinates. The static constructor installs a DllImport resolver so the SBM native library is
 * loaded from the plugin's own folder.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using OpenCvSharp;
using SDM.Vision.Abstractions;
using SDM.Vision.Models;

namespace Plugin.Vision.Algorithm.OpenCv.Internal;

internal sealed class OpenCvTemplateMatcher : ITemplateMatcher
{
    private const string NativeLibraryName = "sbmdotnet_native";
    private static readonly object NativeResolverGate = new();
    /// <summary>
    /// The flag is read and set only under NativeResolverGate, so this class registers the resolver
    /// at most once; .NET throws if an assembly's resolver is set twice.
    /// </summary>
    private static bool _nativeResolverInstalled;

    /// <summary>
    /// This runs before any method of this class touches an SBM type, so the resolver is in place
    /// before those calls reach native code.
    /// </summary>
    static OpenCvTemplateMatcher()
    {
        EnsureNativeResolver();
    }

    public VisionAlgorithmDescriptor Descriptor { get; } = new()
    {
        Id = "sbm-template-matcher",
        Name = "SBM Template Matcher",
        Provider = "SBM",
        Capabilities = VisionAlgorithmCapability.TemplateMatching,
        Metadata = new Dictionary<string, string>
        {
            ["Engine"] = "SBM",
            ["SupportsRotation"] = "true",
            ["SupportsScale"] = "true"
        }
    };

    public Task<TemplateModel> CreateTemplateAsync(
        CapturedImage templateImage,
        TemplateCreateOptions options,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(templateImage);
        ArgumentNullException.ThrowIfNull(options);
        cancellationToken.ThrowIfCancellationRequested();

        var gray = EnsureGray8(templateImage);
        // The offsets are discarded because the template is trained only on the cropped pixels.
        var cropped = ApplyRegion(gray, options.Region, out _, out _);
        if (!cropped.HasData)
        {
            throw new InvalidOperationException("模板训练未完成：模板图为空。");
        }

        var useShape = UseShapeModel(options);
        // model stays null if the constructor itself throws, which is why the catch disposes with
        // a null check.
        Sbm.MatchModel model = null;
        try
        {
            model = useShape ? new Sbm.ShapeModel() : new Sbm.NccModel();
            model.Train(cropped.Data, cropped.Width, cropped.Height, 1, BuildTrainParams(options, useShape));
        }
        catch (Exception ex)
        {
            // A model whose training failed is released here. After success, ownership passes to
            // OpenCvTemplateModel, which disposes it.
            model?.Dispose();
            throw MapFailure(useShape ? "形状匹配未完成" : "模板训练未完成", ex);
        }

        // The work runs synchronously, so the returned Task is already completed.
        return Task.FromResult<TemplateModel>(new OpenCvTemplateModel(
            model,
            Descriptor,
            new Dictionary<string, object>
            {
                ["Width"] = cropped.Width,
                ["Height"] = cropped.Height,
                ["Engine"] = useShape ? "Shape" : "Ncc"
            }));
    }

    /// <summary>
    /// Allowing rotation or scale forces the shape model. Otherwise the Parameters "Mode" value
    /// selects it only when it equals "Pattern", compared case-insensitively.
    /// </summary>
    private static bool UseShapeModel(TemplateCreateOptions options)
    {
        return options.AllowRotation ||
               options.AllowScale ||
               string.Equals(ReadString(options.Parameters, "Mode"), "Pattern", StringComparison.OrdinalIgnoreCase);
    }

    private sealed class OpenCvTemplateModel : TemplateModel
    {
        /// <summary>
        /// This is set to null on Dispose, and MatchAsync checks it to throw
        /// ObjectDisposedException.
        /// </summary>
        private Sbm.MatchModel _model;

        public OpenCvTemplateModel(Sbm.MatchModel model, VisionAlgorithmDescriptor owner, IReadOnlyDictionary<string, object> metadata)
            : base(owner, metadata)
        {
            _model = model;
        }

        public override Task<MultiMatchResult> MatchAsync(
            CapturedImage searchImage,
            TemplateMatchOptions options,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(searchImage);
            ArgumentNullException.ThrowIfNull(options);
            cancellationToken.ThrowIfCancellationRequested();

            var model = _model ?? throw new ObjectDisposedException(nameof(OpenCvTemplateModel));
            // offsetX and offsetY hold the crop's top-left corner so that results can be shifted
            // back into the full search image.
            var searchRegion = ApplyRegion(EnsureGray8(searchImage), options.SearchRegion, out var offsetX, out var offsetY);
            if (!searchRegion.HasData) throw new InvalidOperationException("形状匹配未完成：搜索图为空。");

            try
            {
                // Refinement is requested only when the trained model is a shape model.
                var poses = model.Find(searchRegion.Data, searchRegion.Width, searchRegion.Height, 1, BuildFindParams(options, model is Sbm.ShapeModel));
                return Task.FromResult(new MultiMatchResult { Matches = poses.Select(pose => ToMatchResult(pose, offsetX, offsetY)).ToList() });
            }
            catch (Exception ex)
            {
                throw MapFailure("形状匹配未完成", ex);
            }
        }

        public override void Dispose()
        {
            // Exchange hands the model to exactly one caller, so repeated or concurrent Dispose
            // calls release it once.
            var model = Interlocked.Exchange(ref _model, null);
            model?.Dispose();
        }
    }

    /// <summary>
    /// NCC models train with no rotation and a scale fixed at 1. For shape models, "ScaleRange"
    /// defaults to 0.10 when scaling is allowed, which gives 0.9 to 1.1 in 0.1 steps. A range of
    /// 1.5 gives 0.01 to 2.5, since the lower bound floors at 0.01, and -0.2 gives 1.2 to 1.2.
    /// "AngleRange" defaults to 360 when rotation is allowed, and a negative value becomes 0.
    /// </summary>
    private static Sbm.TrainParams BuildTrainParams(TemplateCreateOptions options, bool useShape)
    {
        var angle = useShape ? ReadDouble(options.Parameters, "AngleRange", options.AllowRotation ? 360 : 0) : 0;
        var scale = useShape ? ReadDouble(options.Parameters, "ScaleRange", options.AllowScale ? 0.10 : 0) : 0;
        var scaleMin = Math.Max(0.01, 1.0 - scale);
        var scaleMax = Math.Max(scaleMin, 1.0 + scale);
        return new Sbm.TrainParams
        {
            AngleMin = 0f,
            AngleMax = (float)Math.Max(0, angle),
            AngleStep = 1f,
            ScaleMin = (float)scaleMin,
            ScaleMax = (float)scaleMax,
            ScaleStep = 0.1f
        };
    }

    /// <summary>
    /// MinScore and MaxOverlap are clamped to 0 to 1, and MinScore is scaled to the 0 to 100 range,
    /// so 0.7 becomes 70. A MaxCount below 1 still asks for one match.
    /// </summary>
    private static Sbm.FindParams BuildFindParams(TemplateMatchOptions options, bool useShape)
    {
        return new Sbm.FindParams
        {
            MinScore = (float)(Math.Clamp(options.MinScore, 0, 1) * 100),
            NumMatches = Math.Max(1, options.MaxCount),
            NmsIou = (float)Math.Clamp(options.MaxOverlap, 0, 1),
            Refine = useShape,
            RefineMethod = Sbm.RefineMethod.LeastSquares
        };
    }

    /// <summary>
    /// This reverses the units from BuildFindParams: degrees become radians (90 gives π/2) and the
    /// 0 to 100 score returns to 0 to 1. The crop offset is then added.
    /// </summary>
    private static MatchResult ToMatchResult(Sbm.Pose pose, int offsetX, int offsetY)
    {
        return new MatchResult
        {
            X = pose.X + offsetX,
            Y = pose.Y + offsetY,
            Angle = pose.Angle * Math.PI / 180.0,
            Scale = pose.Scale,
            Score = pose.Score / 100.0
        };
    }

    private static CapturedImage EnsureGray8(CapturedImage image)
    {
        // An image that is already 8-bit, single-channel gray is returned as the same instance,
        // without a copy.
        if (image.PixelFormat == VisionImagePixelFormat.Gray8 && image.Channels == 1 && image.BitsPerPixel == 8)
        {
            return image;
        }
        using var gray = OpenCvImageConvert.ToGray8Mat(image);
        return OpenCvImageConvert.CloneMetadata(image, gray);
    }

    /// <summary>
    /// A null or non-rectangular region leaves the image uncropped with zero offsets. Otherwise
    /// clamping intersects the rectangle with the image: X=-5 with Width=20 on a 10-wide image
    /// gives x=0 and width 10, and no overlap throws.
    /// </summary>
    private static CapturedImage ApplyRegion(CapturedImage image, VisionRegion region, out int offsetX, out int offsetY)
    {
        offsetX = 0;
        offsetY = 0;
        if (region is null || region.Shape != VisionRegionShape.Rectangle)
        {
            return image;
        }

        using var source = OpenCvImageConvert.ToMat(image);
        var x = Math.Clamp((int)Math.Round(region.Bounds.X), 0, image.Width);
        var y = Math.Clamp((int)Math.Round(region.Bounds.Y), 0, image.Height);
        var width = Math.Clamp((int)Math.Round(region.Bounds.X) + (int)Math.Round(region.Bounds.Width), 0, image.Width) - x;
        var height = Math.Clamp((int)Math.Round(region.Bounds.Y) + (int)Math.Round(region.Bounds.Height), 0, image.Height) - y;
        if (width <= 0 || height <= 0)
        {
            throw new InvalidOperationException("模板训练未完成：ROI 与图像没有交集。");
        }
        // The offsets change only after the intersection check passes, so a throw leaves them at
        // zero.
        offsetX = x;
        offsetY = y;
        using var roi = new Mat(source, new Rect(x, y, width, height));
        return OpenCvImageConvert.CloneMetadata(image, roi);
    }

    private static InvalidOperationException MapFailure(string action, Exception ex)
    {
        // Native load failures, SBM errors with code -100, other SBM errors and anything else each
        // get their own message. The original exception is kept as InnerException.
        var detail = ex switch
        {
            DllNotFoundException or BadImageFormatException => "SBM 原生库未加载",
            Sbm.SbmException { Code: -100 } => "SBM 原生库版本不匹配",
            Sbm.SbmException => "算法未返回有效结果",
            _ => "命令未执行完"
        };
        return new InvalidOperationException($"{action}：{detail}。", ex);
    }

    private static string ReadString(IReadOnlyDictionary<string, object> parameters, string key)
    {
        return parameters.TryGetValue(key, out var value) && value is not null ? value.ToString() : null;
    }

    private static double ReadDouble(IReadOnlyDictionary<string, object> parameters, string key, double defaultValue)
    {
        // Boxed double, float, int and long values are accepted, and strings are parsed with the
        // invariant culture. "0.2" gives 0.2, while "0,2" fails to parse and yields defaultValue,
        // as does any other value type.
        if (!parameters.TryGetValue(key, out var value) || value is null) return defaultValue;
        return value switch
        {
            double number => number,
            float number => number,
            int number => number,
            long number => number,
            string text when double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) => parsed,
            _ => defaultValue
        };
    }

    private static void EnsureNativeResolver()
    {
        lock (NativeResolverGate)
        {
            if (_nativeResolverInstalled) return;
            NativeLibrary.SetDllImportResolver(typeof(Sbm.ShapeModel).Assembly, ResolveNativeLibrary);
            _nativeResolverInstalled = true;
        }
    }

    private static IntPtr ResolveNativeLibrary(
        string libraryName,
        System.Reflection.Assembly assembly,
        DllImportSearchPath? searchPath)
    {
        // Returning IntPtr.Zero for other library names lets the runtime fall back to its default
        // probing.
        if (!IsSbmNative(libraryName)) return IntPtr.Zero;
        var pluginDir = Path.GetDirectoryName(typeof(OpenCvTemplateMatcher).Assembly.Location);
        // Assembly.Location can be empty, for example in single-file apps, and then default
        // probing is used.
        if (string.IsNullOrWhiteSpace(pluginDir)) return IntPtr.Zero;
        // Candidates are probed in order, first the plugin folder and then its win-x64 runtimes
        // subfolder. The first file that exists and loads wins.
        string[] candidates = [
            Path.Combine(pluginDir, "sbmdotnet_native.dll"),
            Path.Combine(pluginDir, "runtimes", "win-x64", "native", "sbmdotnet_native.dll")
        ];
        foreach (var candidate in candidates)
        {
            if (File.Exists(candidate) && NativeLibrary.TryLoad(candidate, out var handle))
            {
                return handle;
            }
        }
        return IntPtr.Zero;
    }

    private static bool IsSbmNative(string libraryName)
    {
        // The extension is stripped so that "sbmdotnet_native" and "sbmdotnet_native.dll" both
        // match, ignoring case.
        var fileName = Path.GetFileNameWithoutExtension(libraryName);
        return string.Equals(fileName, NativeLibraryName, StringComparison.OrdinalIgnoreCase);
    }
}
