/*
 * Recognition: OcrWorker.exe under Mono reading a committed PNG of rendered chip names, the rules
 * of CandidateMatcher that decide what may fill the candidates, and RecognitionStability.
 */
using System.Diagnostics;
using System.Text.Json;

namespace AstralAssistant.Tests;

public class RecognitionTests
{
    [Fact]
    public void OcrWorkerReadsChineseChipNamesAndSurvivesABadLine()
    {
        // The worker runs under mono, with UTF-8 without a byte order mark in both directions, so
        // each reply line parses as JSON.
        var start = new ProcessStartInfo("mono", Path.Combine(AppContext.BaseDirectory, "OcrWorker.exe"))
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
            StandardInputEncoding = new System.Text.UTF8Encoding(false), StandardOutputEncoding = new System.Text.UTF8Encoding(false)
        };
        using var worker = Process.Start(start)!;
        try
        {
            // The worker announces readiness on its first line before any input is sent.
            Assert.True(JsonDocument.Parse(worker.StandardOutput.ReadLine()!).RootElement.GetProperty("ready").GetBoolean());
            // A line that is not base64 image data must produce an error reply. The next reply
            // must still belong to the PNG, one reply per input line in order.
            worker.StandardInput.WriteLine("这不是图片");
            worker.StandardInput.WriteLine(Convert.ToBase64String(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "chips.png"))));
            worker.StandardInput.Flush();
            Assert.True(JsonDocument.Parse(worker.StandardOutput.ReadLine()!).RootElement.TryGetProperty("error", out _));
            var reply = JsonDocument.Parse(worker.StandardOutput.ReadLine()!).RootElement;
            var words = reply.GetProperty("lines").EnumerateArray().SelectMany(l => l.GetProperty("words").EnumerateArray()).ToList();
            // The names are searched in the normalized text of all words joined together, so a
            // name split across words still matches.
            var text = CandidateMatcher.Normalize(string.Concat(words.Select(w => w.GetProperty("text").GetString())));
            Assert.All(new[] { "普通瞄具", "缓冲盾牌", "美工刀初级" }, name => Assert.Contains(name, text));
            Assert.All(words, w => Assert.True(w.GetProperty("width").GetDouble() > 0 && w.GetProperty("height").GetDouble() > 0));
        }
        finally { worker.Kill(); }
    }

    private static OcrLine Line(string text, int x, int y) => new(text, new List<OcrWord> { new(text, x, y, text.Length * 25, 30) });

    private static RecognitionResult Match(bool calibrated, params OcrLine[] lines) =>
        CandidateMatcher.Match(new OcrFrame(lines.ToList()), Dataset.Load().Chips, calibrated);

    [Fact]
    public void MatcherFillsOnlyAnAnchoredOrCalibratedRow()
    {
        OcrLine[] row = { Line("普通瞄具", 100, 100), Line("缓冲盾牌", 500, 110), Line("美工刀-初级", 900, 100) };
        // Three names on one row are not a candidate scene without calibration or a title.
        Assert.False(Match(false, row).CandidateScene);
        Assert.True(Match(true, row).CandidateScene);
        var anchored = Match(false, row.Prepend(Line("选择筹码", 60, 20)).ToArray());
        Assert.True(anchored.CandidateScene);
        // The signature lists the ids in ascending order, not in screen order: 普通瞄具 sits leftmost,
        // yet 50052 comes last.
        Assert.Equal("50010,50040,50052", anchored.Signature);
        // One name under the title is a tooltip, and names on different rows are an inventory.
        Assert.False(Match(false, Line("选择筹码", 0, 0), Line("普通瞄具", 0, 100)).CandidateScene);
        Assert.False(Match(false, Line("选择筹码", 0, 0), Line("普通瞄具", 100, 100), Line("缓冲盾牌", 500, 300)).CandidateScene);
        // Even when calibrated, no lines means no scene.
        Assert.False(Match(true).CandidateScene);
    }

    [Fact]
    public void MatcherSuggestsWhatItCannotReadExactly()
    {
        // A name without its tier gives no hit and suggests all three tiers, 50060 to 50062.
        var tiers = Match(false, Line("拳击手套", 0, 100));
        Assert.Empty(tiers.Hits);
        Assert.Equal(new[] { 50060, 50061, 50062 }, tiers.Suggestions.Select(c => c.Id).Order());
        Assert.Equal(50061, Match(false, Line("拳击手套中级", 0, 100)).Hits.Single().Chip.Id);
        // One wrong character gives no hit, and the intended chip 50052 is only suggested.
        var misspelled = Match(false, Line("普通描具", 0, 100));
        Assert.Empty(misspelled.Hits);
        Assert.Contains(misspelled.Suggestions, c => c.Id == 50052);
        // The longer name wins over the name it contains.
        Assert.Equal(50080, Match(false, Line("缓冲盾牌-强化", 0, 100)).Hits.Single().Chip.Id);
    }

    [Fact]
    public void StabilityNeedsTheSameRowTwiceInARow()
    {
        var stability = new RecognitionStability();
        // True comes only on the second identical observation in a row.
        Assert.False(stability.Observe("1,2"));
        Assert.True(stability.Observe("1,2"));
        Assert.False(stability.Observe("1,3"));
        // An empty row breaks the run, so the following "1,3" starts again from the first
        // sighting. Empty rows never count.
        Assert.False(stability.Observe(""));
        Assert.False(stability.Observe("1,3"));
        Assert.False(stability.Observe(""));
        Assert.False(stability.Observe(""));
    }
}
