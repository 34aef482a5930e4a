/*
 * Runs a command-line self-test that drives real WPF bindings against Model, round-trips saved
 * settings, checks rate validation and recommendation labels, and tests the restore safeguards of
 * AnimationInstallation on throwaway files. Each Assert counts one check and throws on the first
 * failure. The outcome goes to a JSON report: pass with the assertion count, or failure with the
 * exception text. The report is written to the path after "--output", or else beside the
 * executable, and the method returns 0 on pass and 1 on failure. The temporary folder is deleted
 * in every case.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
namespace AstralAssistant;
public static class AnimationSelfTest
{
    public static int Run(string[] args)
    {
        // The report path is the argument that follows "--output"; if the flag is absent or comes
        // last, the default path is used.
        var output = args.SkipWhile(a => a != "--output").Skip(1).FirstOrDefault() ?? Path.Combine(AppContext.BaseDirectory, "animation_ui_verification.json");
        var root = Path.Combine(Path.GetTempPath(), "AstralAnimationRestore-" + Guid.NewGuid());
        Directory.CreateDirectory(root);
        int checks = 0;
        // The counter rises before each check is tested, so a passing run reports how many checks
        // ran.
        void Assert(bool condition, string name) { checks++; if (!condition) throw new InvalidOperationException(name); }
        try
        {
            var app = new Application();
            var data = Dataset.Load();
            var model = new Model(data, new Settings());
            // The slider mirrors the rate range of 1 to 5 in steps of 0.1 with snapping, so values
            // set through it land on tenths.
            var slider = new Slider { Minimum = 1.0, Maximum = 5.0, TickFrequency = 0.1, IsSnapToTickEnabled = true, DataContext = model };
            slider.SetBinding(Slider.ValueProperty, new Binding("AnimationRate") { Mode = BindingMode.TwoWay });
            // A fresh Settings object is expected to bind as a speed of 2.0.
            Assert(slider.Value == 2.0, "Default speed bound");
            slider.Value = 2.7;
            Assert(model.AnimationRate == 2.7, "Fractional slider value reaches actual settings");
            slider.Value = 1.0;
            Assert(model.AnimationRate == 1.0, "Slider minimum is original speed");
            slider.Value = 5.0;
            Assert(model.AnimationRate == 5.0, "Slider maximum reaches settings");
            var enableBox = new CheckBox { DataContext = model };
            enableBox.SetBinding(ToggleButton.IsCheckedProperty, new Binding("AnimationEnabled") { Mode = BindingMode.TwoWay });
            enableBox.IsChecked = false;
            Assert(!model.AnimationEnabled, "Disable reaches model");
            // The saved settings go through JSON and back, as a write to disk and a later read
            // would.
            var settingsRoundTrip = JsonSerializer.Deserialize<Settings>(JsonSerializer.Serialize(model.Save()))!;
            Assert(!settingsRoundTrip.AnimationEnabled && settingsRoundTrip.AnimationRate == 5.0, "Animation settings roundtrip preserves 5x");
            Assert(new Model(data, settingsRoundTrip).AnimationRate == 5.0, "A saved 5x setting survives restarting the assistant");
            var originalRecommendations = model.Results.Count; model.AnimationEnabled = true; model.AnimationRate = 1.5;
            Assert(model.Results.Count == originalRecommendations, "Animation controls preserve recommendations");
            // The model must ignore NaN, infinity and the out-of-range 0.9 and 5.1, keeping the
            // previous 1.5.
            model.AnimationRate = double.NaN; Assert(model.AnimationRate == 1.5, "Unsupported speed ignored");
            foreach (var invalid in new[] { double.PositiveInfinity, 0.9, 5.1 })
            {
                model.AnimationRate = invalid;
                Assert(model.AnimationRate == 1.5, $"Invalid rate ignored: {invalid}");
            }
            // A setting of 2.73 is expected to be stored as 2.7.
            model.AnimationRate = 2.73;
            Assert(model.AnimationRate == 2.7, "Rate is quantized to tenths");
            Assert(new Model(data, model.Save()).AnimationRate == 2.7, "Fractional saved setting survives restart");
            var chip = data.Chips.First();
            // Each label goes into a Recommendation built from the same small-sample score. Labels
            // containing 正收益 must map to 1, those containing 负收益 to -1, and the neutral label to
            // 0.
            foreach (var direction in new[] { "正收益显著", "偏向正收益", "无明显偏向", "偏向负收益", "负收益显著" })
            {
                var weakSample = new Recommendation(chip, new Score(120, chip.Id, 1, 1, 1, 99, 80, 60, direction));
                Assert(weakSample.SmallSample && weakSample.Earnings.Contains("样本不足"), "Small samples keep the annotation");
                Assert(weakSample.BenefitDirection == (direction.Contains("正收益") ? 1 : direction.Contains("负收益") ? -1 : 0), "Benefit color follows website label, including small samples");
            }

            // Two files with the text "patched" and "original" act as the game file and its
            // backup, and hashing them puts the record in the installed state.
            var target = Path.Combine(root, "__data"); var backup = Path.Combine(root, "backup");
            File.WriteAllText(target, "patched"); File.WriteAllText(backup, "original");
            var record = new AnimationInstallation { Format = 1, TargetPath = target, BackupPath = backup, OriginalSha256 = Hash(backup), PatchedSha256 = Hash(target) };
            // When the game reports running, the restore must throw before any file is touched.
            var running = false; try { record.RestoreVerifiedFiles(() => true); } catch (InvalidOperationException) { running = true; }
            Assert(running && File.ReadAllText(target) == "patched", "Running game blocks restoration before file changes");
            Assert(record.Matches(), "Installed hash detected"); record.RestoreVerifiedFiles(() => false);
            Assert(File.ReadAllText(target) == "original", "Restore exact backup");
            // The second restore returns early, because the target already hashes as original.
            record.RestoreVerifiedFiles(() => false); Assert(File.ReadAllText(target) == "original", "Restore idempotent");
            // Content that is neither original nor patched simulates a game update, which the
            // restore must leave in place.
            File.WriteAllText(target, "game update"); var rejected = false;
            try { record.RestoreVerifiedFiles(() => false); } catch (InvalidOperationException) { rejected = true; }
            Assert(rejected && File.ReadAllText(target) == "game update", "New game version cannot be overwritten");
            // The backup is altered so its hash no longer equals OriginalSha256, and the restore
            // must refuse it.
            File.WriteAllText(target, "patched"); File.WriteAllText(backup, "corrupted");
            rejected = false; try { record.RestoreVerifiedFiles(() => false); } catch (InvalidOperationException) { rejected = true; }
            Assert(rejected && File.ReadAllText(target) == "patched", "Invalid backup cannot replace game");
            // realGameVerified is false because only temporary files were exercised, not a real
            // game installation.
            File.WriteAllText(output, JsonSerializer.Serialize(new { passed = true, assertions = checks, actualWpfBindings = true, restorationVerified = true, realGameVerified = false }, new JsonSerializerOptions { WriteIndented = true }));
            app.Shutdown(); return 0;
        }
        catch (Exception exception) { File.WriteAllText(output, JsonSerializer.Serialize(new { passed = false, error = exception.ToString() }, new JsonSerializerOptions { WriteIndented = true })); return 1; }
        finally { Directory.Delete(root, true); }
    }
    /// <summary>
    /// This hashes the same way as AnimationInstallation, so the recorded hashes compare equal to
    /// the ones computed there.
    /// </summary>
    internal static string Hash(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));
}
