/*
 * Reads chip candidates from the game's screen when the mod sends none. PollAsync runs every two
 * seconds: while automatic recognition is on, no live mod signal exists and the game is in front,
 * it captures the game (only the calibrated region when one is set), reads it with the OCR worker
 * and matches the text against the chip catalogue; a candidate row seen twice in a row replaces
 * the candidates once for each row, and shows the automatic recommendation whenever that row is on
 * screen and the strip is hidden. The poll hides the strip it showed whenever it would not show it
 * now (recognition off, the game not in front, no candidate scene); while the mod's signal is live,
 * the strip is the mod path's to show and hide.
 * RecognizeAsync does the same on request with the assistant's windows hidden, and with calibrate
 * stores a region around the candidate row it found. ImportAsync reads a screenshot file the user
 * picks. One reading runs at a time.
 */
using System.Drawing;

namespace AstralAssistant;

public sealed class RecognitionController : IDisposable
{
    private readonly AssistantApp app;
    private readonly WindowsOcr ocr = new();
    private readonly RecognitionStability stability = new();
    private bool busy, shown;
    /// <summary>The signature of the row that the poll applied last, or "" after a non-candidate scene.</summary>
    private string applied = "";

    public RecognitionController(AssistantApp host) { app = host; }

    private Model Model => app.Model;

    public async Task PollAsync()
    {
        if (busy || app.Exiting) return;
        if (app.Choices?.HasLiveSignal == true) { shown = false; return; }
        var window = GameCapture.FindGame();
        bool front = Model.AutoRecognize && GameCapture.IsForeground(window);
        // The active mini window counts as in front, as it does for the mod path, so focusing it
        // keeps the strip.
        if (!front && !(Model.AutoRecognize && app.IsRecommendationActive)) HideShown();
        if (!front) return;
        busy = true;
        try
        {
            byte[] png;
            using (var image = GameCapture.Capture(window, Model.OcrRegion)) png = GameCapture.ToPng(image);
            var result = CandidateMatcher.Match(await ocr.ReadAsync(png), Model.Chips, Model.OcrRegion is not null);
            // Only a candidate scene counts; anything else resets the confirmation, forgets the
            // applied row and hides the strip.
            if (!result.CandidateScene) { applied = ""; HideShown(); }
            // A row is applied once, so chips the user removes or clears are not put back every poll;
            // the strip comes back whenever that row is on screen and the strip is hidden.
            if (!stability.Observe(result.CandidateScene ? result.Signature : "") || app.Exiting || (result.Signature == applied && shown)) return;
            if (result.Signature != applied) Show(result, "自动识别到");
            applied = result.Signature;
            app.ShowAutomaticRecommendation();
            shown = true;
        }
        catch (Exception ex) { SettingsStore.Log(ex); }
        finally { busy = false; }
    }

    public Task RecognizeAsync(bool calibrate) => Read(calibrate ? "正在校准识别区域…" : "正在识别当前筹码…", async () =>
    {
        var window = GameCapture.FindGame();
        if (window == IntPtr.Zero) { Model.RecognitionStatus = "没有找到游戏窗口，请先启动游戏。"; return; }
        byte[] png;
        Size size;
        var visible = app.HideForCapture();
        try
        {
            // Gives the hidden windows time to leave the screen before it is copied.
            await Task.Delay(250);
            using var image = GameCapture.Capture(window, calibrate ? null : Model.OcrRegion);
            png = GameCapture.ToPng(image);
            size = image.Size;
        }
        finally { app.RestoreAfterCapture(visible); }
        var result = CandidateMatcher.Match(await ocr.ReadAsync(png), Model.Chips, calibrate || Model.OcrRegion is not null);
        if (calibrate) Calibrate(result, size);
        else Show(result, "识别到");
    });

    public Task ImportAsync()
    {
        if (busy) return Task.CompletedTask;
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = "导入游戏截图", Filter = "图片|*.png;*.jpg;*.jpeg;*.bmp" };
        if (dialog.ShowDialog() != true) return Task.CompletedTask;
        return Read("正在识别截图…", async () =>
            Show(CandidateMatcher.Match(await ocr.ReadAsync(await File.ReadAllBytesAsync(dialog.FileName)), Model.Chips, false), "截图中识别到"));
    }

    public void ResetRegion()
    {
        Model.SetRecognitionRegion(null!);
        Model.RecognitionStatus = "已重置识别区域 · 识别整个游戏窗口";
    }

    /// <summary>Runs one requested reading; its failure becomes the status.</summary>
    private async Task Read(string status, Func<Task> work)
    {
        if (busy) return;
        busy = true;
        Model.IsRecognizing = true;
        Model.RecognitionStatus = status;
        try { await work(); }
        catch (Exception ex) { SettingsStore.Log(ex); Model.RecognitionStatus = ex.Message; }
        finally { busy = false; Model.IsRecognizing = false; }
    }

    /// <summary>
    /// The region reaches well beyond the names of the candidate row, so small layout shifts stay
    /// inside it.
    /// </summary>
    private void Calibrate(RecognitionResult result, Size size)
    {
        if (!result.CandidateScene) { Model.RecognitionStatus = "没有找到候选筹码行，请在选择筹码时校准。"; return; }
        double left = Math.Max(0, result.Hits.Min(h => h.X) / size.Width - .15), right = Math.Min(1, result.Hits.Max(h => h.X) / size.Width + .15);
        double top = Math.Max(0, result.Hits.Min(h => h.Y) / size.Height - .1), bottom = Math.Min(1, result.Hits.Max(h => h.Y) / size.Height + .15);
        var region = new CaptureRegion(left, top, right - left, bottom - top);
        if (!region.Valid) { Model.RecognitionStatus = "候选筹码行过小，请在完整的选择画面校准。"; return; }
        Model.SetRecognitionRegion(region);
        Show(result, "已校准识别区域 · 识别到");
    }

    private void Show(RecognitionResult result, string found)
    {
        Model.RecognitionSuggestions.Clear();
        foreach (var chip in result.Suggestions) Model.RecognitionSuggestions.Add(chip);
        if (result.Hits.Count > 0) Model.ReplaceCandidates(result.Hits.Select(h => h.Chip.Id));
        Model.RecognitionStatus = result.Hits.Count > 0 ? $"{found} {result.Hits.Count} 个筹码" + (result.Suggestions.Count > 0 ? " · 另有筹码待确认" : "")
            : result.Suggestions.Count > 0 ? "没有完全识别的筹码，请确认下方建议" : "没有识别到筹码，可以手动选择";
    }

    private void HideShown()
    {
        if (shown) app.HideAutomaticRecommendation();
        shown = false;
    }

    public void Dispose() => ocr.Dispose();
}
