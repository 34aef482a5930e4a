/*
 * Checks the candidate-chip recogniser in two ways. First it renders a chip-selection screen as a
 * bitmap, reads it with the OCR engine, and expects three specific chip ids plus the same
 * signature on a second read. Then it feeds hand-built OCR frames to the matcher to check when
 * autofill must be refused. Smaller checks cover the stability gate and the crop-region
 * validation. A JSON report with the outcome is written whether the run passes or fails.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text.Json;

namespace AstralAssistant;

public static class OcrSelfTest
{
    static void Check(bool test, string message)
    {
        if (!test) throw new InvalidOperationException(message);
    }

    /// <summary>
    /// Builds a one-word line whose box is 25 pixels wide per character and 30 pixels high, so
    /// names placed on the same y coordinate form an aligned row.
    /// </summary>
    static OcrLine Line(string text, int x, int y) =>
        new(text, new List<OcrWord> { new(text, x, y, text.Length * 25, 30) });

    public static async Task<int> RunAsync(string[] args)
    {
        // The report path is the argument after --output, defaulting to a file beside the
        // executable; it is resolved first so the catch block can also write to it.
        var output = args.SkipWhile(a => a != "--output").Skip(1).FirstOrDefault()
            ?? Path.Combine(AppContext.BaseDirectory, "ocr_verification.json");
        try
        {
            var data = Dataset.Load();
            // The timer starts after the dataset load, so the reported first-recognition time
            // covers rendering, saving, the OCR set-up and the first read and match.
            var watch = System.Diagnostics.Stopwatch.StartNew();
            using var image = new Bitmap(1500, 600);
            using (var graphics = Graphics.FromImage(image))
            {
                using var title = new Font("Microsoft YaHei UI", 36);
                using var name = new Font("Microsoft YaHei UI", 27);
                using var hint = new Font("Microsoft YaHei UI", 12);
                using var panel = new SolidBrush(Color.FromArgb(60, 49, 65));
                graphics.Clear(Color.FromArgb(34, 29, 43));
                graphics.DrawString("选择筹码", title, Brushes.White, 60, 45);
                var chips = new[] { "普通瞄具", "缓冲盾牌", "美工刀-初级" };
                for (var i = 0; i < chips.Length; i++)
                {
                    // Three panels 480 pixels apart, each with a name at the same height and a
                    // small hint below it, give an aligned row under the title.
                    graphics.FillRectangle(panel, 45 + i * 480, 180, 450, 260);
                    graphics.DrawString(chips[i], name, Brushes.White, 70 + i * 480, 245);
                    graphics.DrawString("请从以上筹码中选择",
                        hint, Brushes.LightPink, 70 + i * 480, 380);
                }
            }
            // The rendered image is saved beside the report, and its path is included in that
            // report.
            var fixture = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(output))!, "ocr_candidate_test.png");
            image.Save(fixture, ImageFormat.Png);

            using var ocr = new WindowsOcr();
            var read = await ocr.ReadAsync(GameCapture.ToPng(image));
            var result = CandidateMatcher.Match(read, data.Chips, false);
            var expected = new[] { 50010, 50040, 50052 };
            // Hit ids are sorted before comparing, so the order the OCR reads the panels in does
            // not matter.
            Check(result.CandidateScene && result.Hits.Select(h => h.Chip.Id).OrderBy(i => i).SequenceEqual(expected),
                "Rendered Chinese OCR candidates: " + string.Join(" / ", read.Lines.Select(l => l.Text)));
            var elapsed = watch.ElapsedMilliseconds;
            // A second read of the same image must give an equal signature.
            Check(CandidateMatcher.Match(await ocr.ReadAsync(GameCapture.ToPng(image)), data.Chips, false).Signature ==
                result.Signature, "Persistent OCR response");

            var inventory = new OcrFrame(new List<OcrLine> { Line("普通瞄具", 100, 100), Line("缓冲盾牌", 500, 100), Line("美工刀-初级", 900, 100) });
            // The same three aligned names without the title must not count as a candidate scene
            // unless the third argument is true.
            Check(!CandidateMatcher.Match(inventory, data.Chips, false).CandidateScene,
                "Inventory without anchor must not autofill");
            Check(CandidateMatcher.Match(inventory, data.Chips, true).CandidateScene, "User-calibrated candidate row");
            Check(!CandidateMatcher.Match(new OcrFrame(new List<OcrLine> { Line("选择筹码", 0, 0), Line("普通瞄具", 0, 100) }),
                data.Chips, false).CandidateScene, "Single tooltip must not autofill");
            var ambiguous = CandidateMatcher.Match(new OcrFrame(new List<OcrLine> { Line("拳击手套", 0, 100) }), data.Chips, false);
            // This name must give no hits and exactly three suggestions, so the user has to
            // choose.
            Check(ambiguous.Hits.Count == 0 && ambiguous.Suggestions.Count == 3,
                "Ambiguous tier must require confirmation: " + string.Join(",", ambiguous.Suggestions.Select(c => c.Name)));
            // The name differs from the first rendered chip by one character, so it may only be
            // suggested and not matched.
            var misspelled = CandidateMatcher.Match(new OcrFrame(new List<OcrLine> { Line("普通描具", 0, 100) }), data.Chips, false);
            Check(misspelled.Hits.Count == 0 && misspelled.Suggestions.Any(s => s.Id == 50052),
                "Fuzzy name must require confirmation");
            // The name is taken from the dataset, so the check follows whatever text chip 50080
            // has.
            var exact = CandidateMatcher.Match(new OcrFrame(new List<OcrLine> { Line(data.Chips.First(c => c.Id == 50080).Name, 0, 100) }), data.Chips, false);
            Check(exact.Hits.Count == 1 && exact.Hits[0].Chip.Id == 50080, "Prefer longest exact variant");
            // An empty frame is never a candidate scene, even with the calibration flag set.
            Check(!CandidateMatcher.Match(new OcrFrame(new List<OcrLine>()), data.Chips, true).CandidateScene, "Empty image");
            Check(!CandidateMatcher.Match(new OcrFrame(new List<OcrLine> { Line("选择筹码", 0, 0), Line("普通瞄具", 100, 100),
                Line("缓冲盾牌", 500, 300) }), data.Chips, false).CandidateScene, "Nonaligned inventory names");
            var stability = new RecognitionStability();
            // The first sighting of a signature is rejected and an immediate repeat is accepted.
            Check(!stability.Observe("1,2") && stability.Observe("1,2"), "Require stable repeated frame");
            // A different signature or an empty one resets the count, so a repeat after either
            // needs a new confirmation.
            Check(!stability.Observe("1,3") && !stability.Observe("") && !stability.Observe("1,3"),
                "Reset after candidate change or missing screen");
            // The region must be a finite area inside the 0 to 1 range; a negative origin, a size
            // of 2 or a NaN coordinate make it invalid.
            Check(new CaptureRegion(.1, .1, .8, .5).Valid &&
                  !new CaptureRegion(-.1, 0, .5, .5).Valid &&
                  !new CaptureRegion(0, 0, 2, 2).Valid && !new CaptureRegion(double.NaN, 0, .5, .5).Valid,
                "Validate crop settings");
            File.WriteAllText(output, JsonSerializer.Serialize(new
            {
                passed = true,
                localChineseOcr = true,
                persistentWorker = true,
                firstRecognitionMilliseconds = elapsed,
                recognized = expected,
                ambiguousTierRequiresConfirmation = true,
                fuzzyRequiresConfirmation = true,
                inventoryAutofillBlocked = true,
                stableFrameRequired = true,
                fixture,
                liveGameAccuracyTested = false
            }, new JsonSerializerOptions { WriteIndented = true }));
            return 0;
        }
        catch (Exception e)
        {
            // On failure a minimal report is still written, with passed set to false and the full
            // exception text.
            File.WriteAllText(output,
                JsonSerializer.Serialize(new { passed = false, error = e.ToString() }));
            return 1;
        }
    }
}
