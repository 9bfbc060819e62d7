// The host's part: loads the plug-in assembly by name, creates its [AutoRegister] modules, registers them
// into the Prism container, and runs one algorithm call per command on the files and values given.
using System.Collections;
using System.Globalization;
using System.Reflection;
using Prism.Ioc;
using Prism.Modularity;
using SDM.Plugin.SDK;
using SDM.Vision.Abstractions;
using SDM.Vision.Models;

// Printed to standard error whenever a UsageException reaches the catch below, with exit code 2.
const string Usage = """
    usage: PluginHost <command> ...
      algorithms
      convert <in> <out>
      encode <in> <bmp|jpeg|png|tiff> <out>
      gray <in> <out>
      threshold <in> <out> <value> [max]
      blur <in> <out> <radius>
      crop <in> <out> <x> <y> <w> <h>
      match <template> <search> [rotation] [scale] [pattern] [minScore] [maxCount]
      fit-line x,y x,y ...
      fit-circle x,y x,y x,y ...
      distance x,y x,y
      find-edge <image> <LeftToRight|RightToLeft|TopToBottom|BottomToTop> <Any|DarkToLight|LightToDark> <threshold> [x,y,w,h]
      find-circle <image> <minRadius> <maxRadius> <edgeThreshold>
      barcode <image> [type ...]
    """;

// Container that the plug-in's modules register into and that every command resolves its services
// from.
var container = new ServiceCollectionContainer();
// Takes every type in the named assembly that implements IModule and carries [AutoRegister], and
// creates each one with Activator.CreateInstance. This runs before the try, so a load or
// construction failure does not reach the error handler's exit codes.
var modules = Assembly.Load("Plugin.Vision.Algorithm.OpenCv").GetTypes()
    .Where(type => typeof(IModule).IsAssignableFrom(type) && type.IsDefined(typeof(AutoRegisterAttribute)))
    .Select(type => (IModule)Activator.CreateInstance(type)!)
    .ToList();
// Every module registers before any module is initialised, so OnInitialized in one module can
// resolve types that another module registered.
modules.ForEach(module => module.RegisterTypes(container));
modules.ForEach(module => module.OnInitialized(container));

// All four services are resolved before the command is read, even for commands that use none of
// them.
var codec = container.Resolve<IImageCodec>();
var preprocessor = container.Resolve<IImagePreprocessor>();
var geometry = container.Resolve<IGeometryMeasurement>();
var detector = container.Resolve<IImageGeometryDetector>();

try
{
    // With no arguments at all, Arg(0) throws UsageException and the usage text is printed.
    switch (Arg(0))
    {
        case "algorithms":
            foreach (var service in new[] { typeof(IImageCodec), typeof(IImagePreprocessor), typeof(ITemplateMatcher), typeof(IGeometryMeasurement), typeof(IImageGeometryDetector), typeof(IBarcodeReader) })
            {
                // The descriptor is reached through IVisionAlgorithm, so each of the six resolved
                // services must implement it or the cast throws.
                var descriptor = ((IVisionAlgorithm)container.Resolve(service)).Descriptor;
                Console.WriteLine($"{service.Name}: Id={descriptor.Id}, Provider={descriptor.Provider}");
            }

            break;
        case "convert":
            await Save(await codec.LoadAsync(Arg(1)), Arg(2));
            break;
        case "encode":
            // The format name is matched without regard to case, so "png" gives Png. The bytes are
            // then decoded again and the decoded size and format are printed, which checks that
            // the encoded data round-trips.
            var bytes = codec.Encode(await codec.LoadAsync(Arg(1)), Choice<VisionImageFileFormat>(2));
            await File.WriteAllBytesAsync(Arg(3), bytes);
            var decoded = codec.Decode(bytes);
            Console.WriteLine($"{Arg(3)}: {bytes.Length} bytes; decoded {decoded.Width}x{decoded.Height} {decoded.PixelFormat}");
            break;
        case "gray":
            await Save(preprocessor.ConvertPixelFormat(await codec.LoadAsync(Arg(1)), VisionImagePixelFormat.Gray8), Arg(2));
            break;
        case "threshold":
            // If no fifth argument is given, the maximum value is 255. Any arguments after it are
            // ignored.
            await Save(preprocessor.Threshold(await codec.LoadAsync(Arg(1)), Number(3), args.Length > 4 ? Number(4) : 255), Arg(2));
            break;
        case "blur":
            await Save(preprocessor.Blur(await codec.LoadAsync(Arg(1)), Number(3)), Arg(2));
            break;
        case "crop":
            await Save(preprocessor.Crop(await codec.LoadAsync(Arg(1)), Region(Number(3), Number(4), Number(5), Number(6))), Arg(2));
            break;
        case "match":
            // Only a leading run of flag words after the two paths counts as flags. For example,
            // "rotation 0.8 3" gives the flag rotation and the numbers 0.8 and 3. A flag placed
            // after a number fails to parse as a number, which is a usage error.
            var flags = args.Skip(3).TakeWhile(arg => arg is "rotation" or "scale" or "pattern").ToList();
            // Everything after the flags must parse as a number. Up to two numbers are used:
            // minScore, then maxCount.
            var numbers = args.Skip(3 + flags.Count).Select(Parse).ToList();
            if (numbers.Count > 2)
            {
                throw new UsageException();
            }

            var createOptions = new TemplateCreateOptions { AllowRotation = flags.Contains("rotation"), AllowScale = flags.Contains("scale") };
            if (flags.Contains("pattern"))
            {
                // "pattern" is passed to the plug-in only as the parameter Mode=Pattern.
                createOptions.Parameters = new Dictionary<string, object> { ["Mode"] = "Pattern" };
            }

            // The using block disposes the trained template once matching is done.
            using (var template = await container.Resolve<ITemplateMatcher>().CreateTemplateAsync(await codec.LoadAsync(Arg(1)), createOptions))
            {
                var matchOptions = new TemplateMatchOptions();
                // Any value not given keeps the default from TemplateMatchOptions. The cast
                // truncates maxCount, so 2.9 becomes 2.
                matchOptions.MinScore = numbers.Count > 0 ? numbers[0] : matchOptions.MinScore;
                matchOptions.MaxCount = numbers.Count > 1 ? (int)numbers[1] : matchOptions.MaxCount;
                Console.WriteLine($"template: {Show(template.Metadata)}");
                var result = await template.MatchAsync(await codec.LoadAsync(Arg(2)), matchOptions);
                Console.WriteLine($"{result.Matches.Count} match(es)");
                foreach (var match in result.Matches)
                {
                    // Show(match) prints Angle in radians, and this line adds it in degrees, so
                    // π/2 also appears as 90.
                    Console.WriteLine($"{Show(match)}, AngleInDegrees={match.Angle * 180 / Math.PI:0.##}");
                }
            }

            break;
        case "fit-line":
            Console.WriteLine(Show(geometry.FitLine(Points(1))));
            break;
        case "fit-circle":
            Console.WriteLine(Show(geometry.FitCircle(Points(1))));
            break;
        case "distance":
            var ends = Points(1);
            // Points already rejects an empty list, so this check only has to require exactly two
            // points.
            Console.WriteLine(Show(ends.Count == 2 ? geometry.MeasureDistance(ends[0], ends[1]) : throw new UsageException()));
            break;
        case "find-edge":
            // The optional search region is a single "x,y,w,h" argument, and any arguments after
            // it are ignored.
            var edgeOptions = new FindEdgeOptions
            {
                Direction = Choice<VisionEdgeSearchDirection>(2),
                Polarity = Choice<VisionEdgePolarity>(3),
                Threshold = Number(4),
                SearchRegion = args.Length > 5 ? Region(Numbers(5)) : null
            };
            Console.WriteLine(Show(await detector.FindEdgeAsync(await codec.LoadAsync(Arg(1)), edgeOptions)));
            break;
        case "find-circle":
            // No search region is set, so it stays null.
            var circleOptions = new FindCircleOptions { MinRadiusInPixels = Number(2), MaxRadiusInPixels = Number(3), EdgeThreshold = Number(4) };
            Console.WriteLine(Show(await detector.FindCircleAsync(await codec.LoadAsync(Arg(1)), circleOptions)));
            break;
        case "barcode":
            // Type names are passed on exactly as typed. If none are given, the list is empty.
            var barcodes = await container.Resolve<IBarcodeReader>().DecodeAsync(await codec.LoadAsync(Arg(1)), new BarcodeReadOptions { BarcodeTypes = args.Skip(2).ToList() });
            Console.WriteLine($"{barcodes.Barcodes.Count} barcode(s)");
            foreach (var barcode in barcodes.Barcodes)
            {
                Console.WriteLine(Show(barcode));
            }

            break;
        default:
            throw new UsageException();
    }

    // Exit codes are 0 for success, 2 for a usage error, and 1 for any other exception.
    return 0;
}
catch (UsageException)
{
    Console.Error.WriteLine(Usage);
    return 2;
}
catch (Exception exception)
{
    Console.Error.WriteLine($"error: {exception.GetType().Name}: {exception.Message}");
    // Prints one "caused by" line for each level of the inner-exception chain.
    for (var inner = exception.InnerException; inner is not null; inner = inner.InnerException)
    {
        Console.Error.WriteLine($"  caused by {inner.GetType().Name}: {inner.Message}");
    }

    return 1;
}

// Any missing positional argument becomes a usage error rather than an index exception.
string Arg(int index) => index < args.Length ? args[index] : throw new UsageException();

// Parsing uses the invariant culture, so a decimal point is required, as in "0.8" and not "0,8".
// Exponents and signs are accepted.
double Parse(string text) => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : throw new UsageException();

double Number(int index) => Parse(Arg(index));

// "3,4" gives [3, 4]. "3,,4" is a usage error because the empty piece does not parse.
double[] Numbers(int index) => Arg(index).Split(',').Select(Parse).ToArray();

// Enum.TryParse also accepts numeric text, including numbers that are not defined members of the
// enum.
T Choice<T>(int index) where T : struct, Enum => Enum.TryParse<T>(Arg(index), ignoreCase: true, out var value) ? value : throw new UsageException();

List<VisionPoint> Points(int from)
{
    // Every argument from the index "from" to the end is treated as a point. The offset from
    // Select maps each one back to its index in args, so with from = 1 the arguments at 1, 2, …
    // are parsed.
    var points = args.Skip(from).Select((_, offset) => Numbers(from + offset)).ToList();
    // At least one point is required, and each point needs exactly two numbers.
    return points.Count > 0 && points.All(xy => xy.Length == 2) ? points.Select(xy => new VisionPoint(xy[0], xy[1])).ToList() : throw new UsageException();
}

// Exactly four numbers are required: x, y, width and height. Shape keeps its default value.
VisionRegion Region(params double[] bounds)
    => bounds.Length == 4 ? new VisionRegion { Bounds = new VisionRect(bounds[0], bounds[1], bounds[2], bounds[3]) } : throw new UsageException();

async Task Save(CapturedImage image, string path)
{
    await codec.SaveAsync(image, path);
    Console.WriteLine($"{path}: {image.Width}x{image.Height} {image.PixelFormat}");
}

// Formats results recursively, and the order of the cases matters. String comes before IEnumerable
// because a string is enumerable. Dictionaries come before IEnumerable so they print as key=value
// pairs. Classes from SDM.Vision.Models are printed property by property through reflection, with
// a null property shown as empty, so a LineResult prints as "StartX=…, StartY=…, …". Numbers use
// the invariant culture.
static string Show(object value) => value switch
{
    string text => text,
    IDictionary dictionary => string.Join(", ", dictionary.Keys.Cast<object>().Select(key => $"{key}={Show(dictionary[key]!)}")),
    IEnumerable items => $"[{string.Join("; ", items.Cast<object>().Select(Show))}]",
    _ when value.GetType().Namespace == "SDM.Vision.Models" && value.GetType().IsClass
        => string.Join(", ", value.GetType().GetProperties().Select(property => $"{property.Name}={Show(property.GetValue(value) ?? "")}")),
    IFormattable number => number.ToString(null, CultureInfo.InvariantCulture),
    _ => value.ToString() ?? string.Empty
};

/// <summary>
/// Thrown for a malformed command line. It is caught to print the usage text.
/// </summary>
internal sealed class UsageException : Exception;
