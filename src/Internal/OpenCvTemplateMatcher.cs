/*
 * Matches an 8-bit grayscale template against search images with OpenCV and reports up to a
 * requested number of peaks whose score reaches a minimum. CreateTemplateAsync converts the
 * template image, keeps the result of CloneMetadata in a concurrent dictionary under a new id, and
 * returns a handle carrying that id. MatchAsync looks the id up, converts both images, runs
 * MatchTemplate and passes the score map to CollectMatches. CollectMatches repeatedly takes the
 * best remaining peak. After each peak it calls SuppressNeighborhood, so the next pick lands
 * elsewhere.
 */
using System.Collections.Concurrent;

using OpenCvSharp;

using BRAVANIA.Vision.Abstractions;
using BRAVANIA.Vision.Models;

namespace Plugin.Vision.Algorithm.OpenCv.Internal;

internal sealed class OpenCvTemplateMatcher : ITemplateMatcher
{
    /// <summary>
    /// Keyed by the id in the returned handle; MatchAsync throws InvalidOperationException for ids
    /// missing here, so a handle works only with the instance that created it.
    /// </summary>
    private readonly ConcurrentDictionary<string, CapturedImage> _templates = new();

    public VisionAlgorithmDescriptor Descriptor { get; } = new()
    {
        Id = "opencv-template-matcher",
        Name = "OpenCV Template Matcher",
        Provider = "OpenCvSharp",
        Capabilities = VisionAlgorithmCapability.TemplateMatching,
        Metadata = new Dictionary<string, string>
        {
            ["Engine"] = "OpenCvSharp",
            ["SupportsRotation"] = "false",
            ["SupportsScale"] = "false"
        }
    };

    public Task<TemplateModelHandle> CreateTemplateAsync(CapturedImage templateImage, TemplateCreateOptions options, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(templateImage);
        ArgumentNullException.ThrowIfNull(options);
        cancellationToken.ThrowIfCancellationRequested();

        using var template = OpenCvImageConvert.ToGray8Mat(templateImage);
        var storedImage = OpenCvImageConvert.CloneMetadata(templateImage, template);
        var id = Guid.NewGuid().ToString("N");
        _templates[id] = storedImage;
        // Method records the raw name, "NCC" when absent, not an OpenCV mode; MatchAsync resolves
        // the mode from its own options, so matching may use a different method.
        return Task.FromResult(new TemplateModelHandle(id, Descriptor, new Dictionary<string, object?>
        {
            ["Width"] = storedImage.Width,
            ["Height"] = storedImage.Height,
            ["PixelFormat"] = storedImage.PixelFormat.ToString(),
            ["Method"] = ResolveMethodName(options.Parameters)
        }));
    }

    public Task<MultiMatchResult> MatchAsync(CapturedImage searchImage, TemplateModelHandle template, TemplateMatchOptions options, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(searchImage);
        ArgumentNullException.ThrowIfNull(template);
        ArgumentNullException.ThrowIfNull(options);
        cancellationToken.ThrowIfCancellationRequested();

        if (!_templates.TryGetValue(template.Id, out var templateImage))
        {
            throw new InvalidOperationException($"Template model '{template.Id}' does not exist in {Descriptor.Id}.");
        }

        using var search = OpenCvImageConvert.ToGray8Mat(searchImage);
        using var templateMat = OpenCvImageConvert.ToGray8Mat(templateImage);
        // MatchTemplate needs the search image at least as large as the template in both
        // dimensions, so smaller inputs return an empty result.
        if (search.Width < templateMat.Width || search.Height < templateMat.Height)
        {
            return Task.FromResult(new MultiMatchResult());
        }

        var method = ResolveMethod(options.Parameters);
        using var result = new Mat();
        // The score map is (W-w+1)×(H-h+1): a 640×480 search and a 40×30 template give 601×451
        // entries, each scoring the template's top-left at that position.
        Cv2.MatchTemplate(search, templateMat, result, method);
        var matches = CollectMatches(result, templateMat.Width, templateMat.Height, method, options);
        return Task.FromResult(new MultiMatchResult { Matches = matches });
    }

    private static List<MatchResult> CollectMatches(Mat result, int templateWidth, int templateHeight, TemplateMatchModes method, TemplateMatchOptions options)
    {
        var matches = new List<MatchResult>();
        // Suppression writes into this copy, leaving the MatchTemplate output unchanged.
        using var working = result.Clone();
        // A MaxCount of zero or less still allows one match.
        var maxMatches = Math.Max(1, options.MaxCount);
        for (var index = 0; index < maxMatches; index++)
        {
            Cv2.MinMaxLoc(working, out var minVal, out var maxVal, out var minLoc, out var maxLoc);
            var lowerIsBetter = method is TemplateMatchModes.SqDiff or TemplateMatchModes.SqDiffNormed;
            // Scores become 0..1 with higher better: SqDiffNormed 0.2 gives 0.8, and negative
            // correlations clamp to 0.
            var score = lowerIsBetter ? 1 - Math.Clamp(minVal, 0, 1) : Math.Clamp(maxVal, 0, 1);
            var location = lowerIsBetter ? minLoc : maxLoc;
            // Each pass takes the best value left, so once one falls below MinScore no later pass
            // can pass and the loop stops.
            if (score < options.MinScore)
            {
                break;
            }

            matches.Add(new MatchResult
            {
                X = location.X + templateWidth / 2.0,
                Y = location.Y + templateHeight / 2.0,
                Angle = 0,
                Scale = 1,
                Score = score
            });

            SuppressNeighborhood(working, location, templateWidth, templateHeight, lowerIsBetter);
        }

        return matches;
    }

    private static void SuppressNeighborhood(Mat working, Point location, int templateWidth, int templateHeight, bool lowerIsBetter)
    {
        // A 40×30 template gives halves 20 and 15, so the box is 41×31 around the peak; Max(1, …)
        // keeps a 3×3 box for 1-pixel templates.
        var halfWidth = Math.Max(1, templateWidth / 2);
        var halfHeight = Math.Max(1, templateHeight / 2);
        var x = Math.Clamp(location.X - halfWidth, 0, working.Width - 1);
        var y = Math.Clamp(location.Y - halfHeight, 0, working.Height - 1);
        // Near the left or top edge the box start is clamped to 0 and its size kept, so it shifts
        // rather than shrinks, limited only by the far edge.
        var width = Math.Clamp(halfWidth * 2 + 1, 1, working.Width - x);
        var height = Math.Clamp(halfHeight * 2 + 1, 1, working.Height - y);
        using var zone = new Mat(working, new Rect(x, y, width, height));
        // Fills the zone with the worst possible value for the mode (1 for difference, -1 for
        // correlation) so the next MinMaxLoc cannot pick the same peak again.
        zone.SetTo(lowerIsBetter ? 1d : -1d);
    }

    private static TemplateMatchModes ResolveMethod(IReadOnlyDictionary<string, object?> parameters)
    {
        // Names compare case-insensitively; "SSD" and "SQDIFF" share one mode, and any other name,
        // including the default "NCC", uses CCoeffNormed.
        return ResolveMethodName(parameters).ToUpperInvariant() switch
        {
            "SSD" => TemplateMatchModes.SqDiffNormed,
            "SQDIFF" => TemplateMatchModes.SqDiffNormed,
            "CCOEFF" => TemplateMatchModes.CCoeffNormed,
            "CCORR" => TemplateMatchModes.CCorrNormed,
            _ => TemplateMatchModes.CCoeffNormed
        };
    }

    private static string ResolveMethodName(IReadOnlyDictionary<string, object?> parameters)
    {
        // A missing or null value, or one whose ToString returns null, yields "NCC".
        return parameters.TryGetValue("Method", out var methodValue) && methodValue != null
            ? methodValue.ToString() ?? "NCC"
            : "NCC";
    }
}
