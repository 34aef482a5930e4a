/*
 * Checks the recommendation core on the embedded data: the Demo comparison and its order, the
 * eight-chip limit and the settings round trip through JSON into a new Model. Each Check counts
 * one assertion and throws on failure. The JSON report goes to the path after "--output", or
 * beside the executable, and the method returns 0 on pass and 1 on failure.
 */
using System.Text.Json;

namespace AstralAssistant;

public static class SelfTest
{
    public static int Run(string[] args)
    {
        var output = args.SkipWhile(a => a != "--output").Skip(1).FirstOrDefault()
            ?? Path.Combine(AppContext.BaseDirectory, "self_test.json");
        var assertions = 0;
        void Check(bool condition, string message) { assertions++; if (!condition) throw new InvalidOperationException(message); }
        try
        {
            var data = Dataset.Load();
            var model = new Model(data, new Settings());
            model.Demo();
            var demo = new[] { 50010, 50052, 50040 };
            Check(model.Results.Select(r => r.Chip.Id).Order().SequenceEqual(demo.Order()) && model.Results.All(r => r.Score is not null),
                "Demo compares its three scored candidates");
            // Highest combined score first, as the engine ranks them.
            Check(model.Results.Zip(model.Results.Skip(1)).All(p => p.First.Value >= p.Second.Value)
                && model.Results.SequenceEqual(data.Recommend(120, "82017", "all", demo)), "Demo keeps the engine's order");
            model.Clear();
            foreach (var chip in data.Chips.Take(9)) model.Toggle(chip.Id);
            Check(model.SelectedChips.Count == 8 && model.Results.Count == 8 && model.Status.Contains("最多比较8个"), "A ninth candidate is refused");
            model.SelectedLevel = model.Levels.First(l => l.Id == "1");
            var restarted = new Model(data, JsonSerializer.Deserialize<Settings>(JsonSerializer.Serialize(model.Save()))!);
            Check(restarted.SelectedChips.Select(c => c.Chip.Id).SequenceEqual(model.SelectedChips.Select(c => c.Chip.Id))
                && restarted.SelectedHero == model.SelectedHero && restarted.SelectedMap == model.SelectedMap
                && restarted.SelectedLevel == model.SelectedLevel && restarted.Results.SequenceEqual(model.Results), "Settings round trip restores the comparison");
            File.WriteAllText(output, JsonSerializer.Serialize(new { passed = true, assertions, embeddedData = data.Snapshot }, new JsonSerializerOptions { WriteIndented = true }));
            return 0;
        }
        catch (Exception ex) { File.WriteAllText(output, JsonSerializer.Serialize(new { passed = false, assertions, error = ex.ToString() }, new JsonSerializerOptions { WriteIndented = true })); return 1; }
    }
}
