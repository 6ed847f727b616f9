/*
 * Checks template matching on synthetic Gray8 images made from one generated pattern. It creates
 * NCC and SSD templates and matches them against a search image holding two copies, expecting
 * centre coordinates in order of score. It also covers a handle whose Id the matcher doesn't know
 * and a template larger than the image.
 */
using static Plugin.Vision.Algorithm.OpenCv.Tests.PluginHost;

namespace Plugin.Vision.Algorithm.OpenCv.Tests;

public sealed class TemplateMatcherTests
{
    private readonly ITemplateMatcher _matcher = Resolve<ITemplateMatcher>();

    /// <summary>
    /// Pixel values vary with x, y and their product, so the pattern isn't flat and stands apart
    /// from the zero background.
    /// </summary>
    private static byte Pattern(int x, int y) => (byte)((x * 37 + y * 91 + x * y * 13) % 256);

    [Fact]
    public async Task Both_copies_of_a_pattern_are_found_at_their_centres_best_first()
    {
        // The template is 12 pixels wide and 10 high, so its centre lies 6 right of and 5 below
        // its top-left corner.
        var template = Gray(12, 10, Pattern);
        // The second copy has one pixel changed, so it scores below the first.
        var search = Gray(100, 60, (x, y) =>
            x is >= 10 and < 22 && y is >= 8 and < 18 ? Pattern(x - 10, y - 8)
            : x is >= 60 and < 72 && y is >= 40 and < 50 ? (x, y) == (61, 41) ? (byte)0 : Pattern(x - 60, y - 40)
            : (byte)0);

        // A template created without parameters reports NCC as its method. Passing Method = SSD
        // switches it to SSD.
        var ncc = await _matcher.CreateTemplateAsync(template, new TemplateCreateOptions());
        Assert.Equal("NCC", ncc.Metadata["Method"]);
        var ssdOptions = new Dictionary<string, object?> { ["Method"] = "SSD" };
        var ssd = await _matcher.CreateTemplateAsync(template, new TemplateCreateOptions { Parameters = ssdOptions });
        Assert.Equal("SSD", ssd.Metadata["Method"]);

        foreach (var (handle, parameters) in new[] { (ncc, new Dictionary<string, object?>()), (ssd, ssdOptions) })
        {
            // MaxCount allows three matches but only two are expected, so MinScore 0.8 has to
            // remove every other position. The SSD run passes the same parameters again when
            // matching.
            var result = await _matcher.MatchAsync(search, handle, new TemplateMatchOptions { MaxCount = 3, MinScore = 0.8, Parameters = parameters });
            // Copies start at (10, 8) and (60, 40), so their centres are (16, 13) and (66, 45).
            Assert.Equal([(16d, 13d), (66d, 45d)], result.Matches.Select(match => (match.X, match.Y)));
            // The copy with one altered pixel must score lower and come second.
            Assert.True(result.Matches[0].Score > result.Matches[1].Score);
        }
    }

    [Fact]
    public async Task Unknown_template_is_refused_and_a_template_bigger_than_the_image_finds_nothing()
    {
        var handle = await _matcher.CreateTemplateAsync(Gray(12, 10, Pattern), new TemplateCreateOptions());
        // The with expression copies the handle under an Id the matcher never created, and
        // matching with it must throw InvalidOperationException.
        var unknown = handle with { Id = "missing" };
        await Assert.ThrowsAsync<InvalidOperationException>(() => _matcher.MatchAsync(Gray(20, 20, Pattern), unknown, new TemplateMatchOptions()));
        // The 8 × 8 image is smaller than the 12 × 10 template, which must give an empty list
        // rather than an exception.
        Assert.Empty((await _matcher.MatchAsync(Gray(8, 8, Pattern), handle, new TemplateMatchOptions())).Matches);
    }
}
