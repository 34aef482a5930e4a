/*
 * Turns one OCR frame into exact chip hits with screen positions, plus suggestions for names that
 * are only partly legible. Each line is normalized and searched for every catalogue name, hits
 * nested inside a longer hit are dropped, and each surviving hit is mapped back to its word boxes
 * by walking the normalized word lengths. Lines without an exact name can yield suggestions,
 * either from names that share a prefix before '-' or from names one character off. At the end
 * hits are deduplicated by id, and a pick title or calibration narrows them to the largest row
 * cluster.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace AstralAssistant;

public sealed record OcrLine(string Text, List<OcrWord> Words);

public sealed record OcrFrame(List<OcrLine> Lines);

public sealed record ChipHit(Chip Chip, double X, double Y, bool Exact);

public sealed record RecognitionResult(List<ChipHit> Hits, List<Chip> Suggestions, bool CandidateScene)
{
    /// <summary>
    /// Sorting the ids makes the same set of hits give the same string in any order: ids b and a
    /// give "a,b".
    /// </summary>
    public string Signature => string.Join(",", Hits.Select(h => h.Chip.Id).OrderBy(id => id));
}

public static class CandidateMatcher
{
    /// <summary>
    /// Both OCR text and catalogue names pass through here, so every comparison and every offset
    /// below is in this normalized form.
    /// </summary>
    public static string Normalize(string text)
    {
        var nfkc = text.Normalize(NormalizationForm.FormKC);
        var cleaned = Regex.Replace(nfkc, @"[^\p{L}\p{Nd}]", "").ToLowerInvariant();
        // OCR can split 冲 into 冫中.
        return cleaned.Replace("冫中", "冲");
    }

    public static RecognitionResult Match(OcrFrame frame, IReadOnlyList<Chip> catalog, bool calibrated)
    {
        var hits = new List<ChipHit>();
        var suggestions = new List<Chip>();
        // Only affects whether the row clustering at the end may be applied.
        var pickTitle = frame.Lines.Select(l => Normalize(l.Text))
            .Any(t => new[] { "选择筹码", "筹码选择", "获取筹码", "筹码获取", "挑选筹码", "选择一个筹码" }
                .Any(t.Contains));

        foreach (var line in frame.Lines)
        {
            // Concatenating words keeps the match offsets aligned with the word walk below. When
            // the line text is used instead, no word is selected and no exact hit is added, but
            // the match still blocks suggestions for that line.
            var normalized = Normalize(string.Concat(line.Words.Select(w => w.Text)));
            if (normalized.Length == 0) normalized = Normalize(line.Text);
            var lineHits = new List<(Chip Chip, int Start, int Length)>();
            foreach (var chip in catalog)
            {
                var name = Normalize(chip.Name);
                var idx = normalized.IndexOf(name, StringComparison.Ordinal);
                if (idx >= 0) lineHits.Add((chip, idx, name.Length));
            }

            // Drop substrings contained in a longer hit on the same line.
            foreach (var item in lineHits.Where(h => !lineHits.Any(o => o.Length > h.Length && o.Start <= h.Start && o.Start + o.Length >= h.Start + h.Length)))
            {
                // A word is selected when its normalized span [position, end) overlaps the match.
                // With words "ab" and "cd" and a match at 2 with length 2, only "cd" is selected.
                // end is the normalized length of the words so far, so a 冫 and 中 split across two
                // words count once, as in the joined line.
                var position = 0;
                var words = "";
                var selected = new List<OcrWord>();
                foreach (var word in line.Words)
                {
                    words += word.Text;
                    var end = Normalize(words).Length;
                    if (end > item.Start && position < item.Start + item.Length) selected.Add(word);
                    position = end;
                }
                if (selected.Count > 0)
                    hits.Add(new ChipHit(item.Chip, selected.Average(w => w.X + w.Width / 2), selected.Min(w => w.Y), true));
            }

            var hitIds = lineHits.Select(h => h.Chip.Id).ToHashSet();
            var variantSuggested = false;
            // Names without '-' form their own key.
            foreach (var group in catalog.GroupBy(c => Normalize(c.Name.Split('-')[0])))
            {
                if (group.Count() < 2 || group.Key.Length < 2 || !normalized.Contains(group.Key) || group.Any(c => hitIds.Contains(c.Id))) continue;
                variantSuggested = true;
                var variants = group.ToList();
                // Prefer the single variant whose suffix is also legible.
                var legible = variants.Where(c => normalized.Contains(Normalize(c.Name.Split('-').Last()))).ToList();
                // With variants x-a and x-b where only "a" is legible, only x-a is suggested;
                // otherwise both are.
                suggestions.AddRange(legible.Count == 1 ? legible : variants);
            }
            // Only substitutions count: "abd" suggests "abc", but "abcd" does not.
            if (!variantSuggested && lineHits.Count == 0 && normalized.Length is >= 3 and <= 12)
            {
                // Names of the same length differing in a single character are suggested.
                foreach (var related in catalog.Where(c => Normalize(c.Name).Length == normalized.Length
                    && normalized.Zip(Normalize(c.Name)).Count(p => p.First != p.Second) == 1))
                    suggestions.Add(related);
            }
        }

        // Keeps the first hit per id in line order.
        hits = hits.GroupBy(h => h.Chip.Id).Select(g => g.First()).ToList();
        // Each hit gathers all hits within 42 px of its Y. The largest group wins, with ties going
        // to the earliest, and no hits give an empty list.
        var confident = hits
            .Select(h => hits.Where(o => Math.Abs(o.Y - h.Y) <= 42).ToList())
            .OrderByDescending(g => g.Count).FirstOrDefault() ?? new List<ChipHit>();
        var candidateScene = (pickTitle || calibrated) && confident.Count >= 2 && confident.Count <= 8;
        var chosen = candidateScene ? confident : hits;
        return new RecognitionResult(chosen,
            suggestions.Where(s => !chosen.Any(h => h.Chip.Id == s.Id)).DistinctBy(c => c.Id).Take(12).ToList(),
            candidateScene);
    }
}
