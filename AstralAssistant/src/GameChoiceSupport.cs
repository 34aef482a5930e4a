/*
 * Reads the mod's pipe-separated candidate file on each poll and turns it into a validated
 * snapshot. A consumer then applies the snapshot to the recommendation model and shows or hides
 * the popup. Poll opens the file only while the game runs. The overlay bridge then adjusts the
 * snapshot from its actions, and the same value goes to Apply and Publish. The consumer remembers
 * the newest session and revision so older writes are ignored, and it tracks which selection it
 * placed so it clears only that. A null snapshot resets all of this state.
 */
namespace AstralAssistant;

/// <summary>Immutable, validated copy of the mod's current candidate-choice state.</summary>
public sealed record GameChoiceSnapshot(
    string Session,
    long Revision,
    string State,
    int Hero,
    int Map,
    int Level,
    int Round,
    int Rerolls,
    int[] Candidates)
{
    /// <summary>
    /// Identifies one write; an unchanged Key lets Apply skip reapplying candidates and rewriting
    /// status text.
    /// </summary>
    public string Key => Session + ":" + Revision;

    /// <summary>Returns null instead of throwing for old, stopped, torn and corrupted writes.
    /// Freshness is enforced here as well.</summary>
    public static GameChoiceSnapshot? Parse(string text, DateTime now)
    {
        // Expects exactly 11 fields: marker "1", write tick, session GUID in N format, revision,
        // state, five ids and the candidate list. The tick may not lie in the future or be more
        // than 40,000,000 ticks (4 seconds) old, so a stopped mod yields null.
        string[] fields = text.Split('|');
        if (fields.Length != 11 || fields[0] != "1" || !long.TryParse(fields[1], out long tick) ||
            tick <= 0 || tick > now.Ticks || now.Ticks - tick > 40_000_000 ||
            !Guid.TryParseExact(fields[2], "N", out _) || !long.TryParse(fields[3], out long revision) ||
            revision < 1 || fields[4] is not ("open" or "closed" or "refreshing"))
            return null;

        // Fields 5 to 9 become Hero, Map, Level, Round and Rerolls in that order;
        // NumberStyles.None rejects signs and spaces, so "-1" or " 3" fail.
        var ids = new int[5];
        for (int i = 0; i < 5; i++)
            if (!int.TryParse(fields[5 + i], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out ids[i])) return null;

        var candidates = Array.Empty<int>();
        // An open state needs 1 to 8 distinct positive candidates and a positive hero, so
        // "12,7,12" fails the Distinct check. Other states must carry an empty last field.
        if (fields[4] == "open")
        {
            string[] parts = fields[10].Split(',');
            if (parts.Length is < 1 or > 8 || ids[0] <= 0) return null;
            candidates = new int[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                if (!int.TryParse(parts[i], System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out candidates[i]) ||
                    candidates[i] <= 0) return null;
            if (candidates.Distinct().Count() != candidates.Length) return null;
        }
        else if (fields[10].Length != 0) return null;

        return new GameChoiceSnapshot(
            fields[2], revision, fields[4], ids[0], ids[1], ids[2], ids[3], ids[4], candidates);
    }
}

/// <summary>Applies validated mod snapshots to Model.</summary>
public sealed class GameChoiceConsumer
{
    private readonly Model model;
    private readonly Action show;
    private readonly Action hide;
    /// <summary>
    /// applied is the Key last pushed into the model, seen is the Key whose status was last
    /// written, and session is the newest accepted session.
    /// </summary>
    private string applied = "", seen = "", session = "";
    private long revision;
    /// <summary>
    /// True between a show call and the next hide call, so each callback fires once per transition.
    /// </summary>
    private bool presented;
    /// <summary>
    /// Candidate ids this consumer placed in the model.
    /// </summary>
    private int[] owned = Array.Empty<int>();
    public bool Connected { get; private set; }

    public GameChoiceConsumer(Model state, Action showPopup, Action hidePopup)
    {
        model = state; show = showPopup; hide = hidePopup;
    }

    private void ClearOwned()
    {
        // Do not erase a distinct manual/universe selection just because mod data became stale.
        if (owned.Length > 0 && model.SelectedChips.Select(c => c.Chip.Id).OrderBy(i => i)
            .SequenceEqual(owned.OrderBy(i => i))) model.Clear();
        // The comparison sorts both sides, so selection order does not matter; ownership is
        // dropped either way.
        owned = Array.Empty<int>();
    }

    private void Hide()
    {
        if (!presented) return;
        hide();
        presented = false;
    }

    public void Apply(GameChoiceSnapshot? snapshot, bool foreground)
    {
        Connected = snapshot is not null;
        if (snapshot is null)
        {
            Hide(); ClearOwned(); applied = seen = session = ""; revision = 0;
            return;
        }
        // Within one session a lower revision is a stale read and is dropped with no side effects;
        // a new session restarts the ordering.
        if (snapshot.Session == session && snapshot.Revision < revision) return;
        session = snapshot.Session; revision = snapshot.Revision;

        // Clearing applied means that turning auto-recognition back on reapplies the current
        // snapshot; the model selection is left untouched.
        if (!model.AutoRecognize)
        {
            Hide(); applied = "";
            return;
        }
        if (snapshot.State != "open")
        {
            Hide(); ClearOwned(); applied = "";
            // Writing status only once per Key keeps repeated polls of the same write from
            // overwriting later status changes.
            if (seen != snapshot.Key)
                model.RecognitionStatus = snapshot.State == "refreshing" ? "正在等待新的候选筹码…" :
                    "游戏内连接正常 · 等待筹码选择";
            seen = snapshot.Key;
            return;
        }
        // Retry when either the snapshot changes or the selected hero differs from the mod's hero.
        if (applied != snapshot.Key || model.SelectedHero.Id != snapshot.Hero)
        {
            // Only ids found in model.Chips are passed on, so of candidates 3, 9 and 15 with 15
            // unknown, two are applied and the partial-data note follows.
            var candidates = snapshot.Candidates.Where(id => model.Chips.Any(c => c.Id == id)).ToArray();
            if (!model.ApplyGameCandidates(snapshot.Hero, snapshot.Map, snapshot.Level, candidates) ||
                candidates.Length == 0)
            {
                // applied stays unchanged on failure, so the next poll retries the same Key.
                Hide(); ClearOwned();
                model.RecognitionStatus = "已收到游戏候选，当前角色或筹码尚无推荐数据";
                return;
            }
            owned = candidates; applied = snapshot.Key;
            model.RecognitionSuggestions.Clear();
            // The suffix notes a missing hero score when no result has one; otherwise it gives the
            // partial-data note when ids were filtered out.
            model.RecognitionStatus = $"游戏内已读取 {candidates.Length} 个候选 · 第 {snapshot.Round} 回合" +
                (model.Results.All(r => r.Score is null) ? $" · {model.SelectedHero.Name}暂无评分" :
                 candidates.Length < snapshot.Candidates.Length ? " · 部分新筹码暂无数据" : "");
        }
        seen = snapshot.Key;

        // Follow-game consent gates visibility. It never gates reading exact candidates.
        if (foreground && model.FollowGame)
        {
            if (!presented) { show(); presented = true; }
        }
        else Hide();
    }
}

/// <summary>Polls the mod's candidate file and overlay actions and feeds them to the consumer.</summary>
public sealed class GameChoiceBridge : IDisposable
{
    private readonly AssistantApp app;
    private readonly GameChoiceConsumer consumer;
    private readonly GameOverlayBridge overlay;

    public GameChoiceBridge(AssistantApp host)
    {
        app = host;
        overlay = new GameOverlayBridge(host.Model, null, 38473);
        // The show callback opens the companion popup only when the overlay reports no native UI;
        // hide is always forwarded.
        consumer = new GameChoiceConsumer(host.Model,
            () => { if (!overlay.HasNativeUi) host.ShowAutomaticRecommendation(); },
            host.HideAutomaticRecommendation);
    }

    public bool HasLiveSignal => consumer.Connected;

    public void Poll()
    {
        GameChoiceSnapshot? snapshot = null;
        bool running = GameService.IsGameRunning();
        try
        {
            if (running)
            {
                // The sharing flags let the mod keep writing or replace the file while it is open
                // here. A file over 8192 bytes is skipped, leaving snapshot null.
                using var stream = new FileStream(Path.Combine(SettingsStore.DirectoryPath, "candidate_state.txt"),
                    FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                if (stream.Length <= 8192)
                {
                    using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
                    snapshot = GameChoiceSnapshot.Parse(
                        reader.ReadToEnd(), DateTime.UtcNow);
                }
            }
        }
        catch (IOException) { }                     // common while mod atomically replaces
        catch (UnauthorizedAccessException) { }

        // Actions must be read even when the snapshot is absent or closed.
        snapshot = overlay.ReadActions(snapshot, DateTime.UtcNow, running);
        // foreground also counts an active recommendation, so focusing the companion does not hide
        // its own popup. Native UI counts as not in front, so the popup comes back when it goes.
        consumer.Apply(snapshot,
            (GameCapture.IsForeground(GameCapture.FindGame()) || app.IsRecommendationActive) && !overlay.HasNativeUi);
        if (overlay.HasNativeUi)
        {
            // Native UI takes over; keep the companion popup off the screen.
            app.HideAutomaticRecommendation();
        }
        // Publish gets the same snapshot that the consumer just applied.
        overlay.Publish(snapshot);
    }

    public void Dispose() => overlay.Dispose();
}
