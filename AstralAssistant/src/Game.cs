/*
 * Holds the helper's view state, keeps it in step with the selected character, map, level band and
 * up to eight candidate chips, and stores settings locally. Model is built from a Dataset and
 * saved Settings. Each ChipChoice calls back into OnChoice when toggled, and Refresh rebuilds the
 * selected list and the recommendations. Bulk changes set the updating flag so that only one
 * Refresh runs at the end. Model raises SettingsChanged whenever persistable state changes, and
 * Save turns that state into Settings. SettingsStore writes those Settings as JSON under local app
 * data and appends exceptions to an error log.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace AstralAssistant;

public sealed class Model : Notify
{
    public Dataset Data { get; private set; }
    public List<Hero> Heroes => Data.Heroes;
    public List<Choice> Maps => Data.Maps;
    public List<Choice> Levels => Data.Levels;
    public List<Chip> Chips => Data.Chips;

    /// <summary>
    /// Accepts only finite rates from 1 to 5 inclusive, so NaN and infinities are rejected.
    /// </summary>
    public static bool ValidAnimationRate(double value)
        => double.IsFinite(value) && value is >= 1 and <= 5;
    /// <summary>
    /// Raised by the persistable setters and by every Refresh, so a listener can call Save and
    /// store the result.
    /// </summary>
    public event Action SettingsChanged;

    private List<ChipChoice> allChoices;
    private Hero hero;
    private Choice map, level;
    private int tier;
    private string search = "";
    private string status = "游戏内候选会自动同步，也可手动补选筹码。";
    private string gameStatus = "游戏尚未运行 · 助手已待命";
    /// <summary>
    /// While true, OnChoice ignores selection callbacks. Bulk changes then skip the per-chip
    /// Refresh and the eight-chip limit check.
    /// </summary>
    private bool updating;
    private bool followGame;
    private bool miniTopmost;
    private bool autoRecognize;
    private bool isRecognizing;
    private bool anonymousUsage;
    private bool animationEnabled;
    private bool animationInstalled;
    private double animationRate;
    private string recognitionStatus = "等待筹码选择 · 自动读取候选";
    private string animationStatus = "正在检查动画模块…";
    private string dataUpdateStatus = "正在使用内置推荐数据…";
    private string moduleUpdateStatus = "游戏兼容模块可独立更新";
    private string appUpdateStatus = "正在检查助手新版本…";
    private string appUpdateNotes = "";
    private string appUpdateHeadline = "发现新版本";
    private string appUpdateAction = "下载并更新";
    private bool hasAppUpdate;
    private bool canCancelAppDownload;
    private string appUpdateTransfer = "";
    private double appUpdateProgress;
    private AppUpdatePhase appUpdatePhase = AppUpdatePhase.None;

    public bool AnimationEnabled
    {
        get => animationEnabled;
        set
        {
            if (animationEnabled == value) return;
            animationEnabled = value;
            Changed(nameof(AnimationEnabled));
            SettingsChanged?.Invoke();
        }
    }
    public double AnimationRate
    {
        get => animationRate;
        set
        {
            // Invalid rates are silently ignored. Valid ones are rounded to one decimal, away from
            // zero, so 2.25 becomes 2.3. The equality check runs after rounding, so setting 2.31
            // when the rate is 2.3 raises nothing.
            if (!ValidAnimationRate(value)) return;
            value = Math.Round(value, 1, MidpointRounding.AwayFromZero);
            if (animationRate == value) return;
            animationRate = value;
            Changed(nameof(AnimationRate));
            SettingsChanged?.Invoke();
        }
    }
    /// <summary>
    /// These plain setters raise Changed on every assignment, even when the value is unchanged.
    /// </summary>
    public bool AnimationInstalled { get => animationInstalled; set { animationInstalled = value; Changed(nameof(AnimationInstalled)); } }
    public string AnimationStatus { get => animationStatus; set { animationStatus = value; Changed(nameof(AnimationStatus)); } }
    public string DataUpdateStatus { get => dataUpdateStatus; set { dataUpdateStatus = value; Changed(nameof(DataUpdateStatus)); } }
    public string ModuleUpdateStatus { get => moduleUpdateStatus; set { moduleUpdateStatus = value; Changed(nameof(ModuleUpdateStatus)); } }
    public string AppVersionDisplay => $"星趴助手 {AppUpdateService.CurrentVersion} · by 青柠";
    public string AppUpdateStatus { get => appUpdateStatus; set { appUpdateStatus = value; Changed(nameof(AppUpdateStatus)); } }
    public string AppUpdateNotes { get => appUpdateNotes; set { appUpdateNotes = value; Changed(nameof(AppUpdateNotes)); } }
    public string AppUpdateHeadline
    {
        get => appUpdateHeadline;
        // The headline is also the header text for phases without their own wording, so that
        // property is notified as well.
        set { appUpdateHeadline = value; Changed(nameof(AppUpdateHeadline)); Changed(nameof(AppUpdateHeaderText)); }
    }
    public string AppUpdateAction { get => appUpdateAction; set { appUpdateAction = value; Changed(nameof(AppUpdateAction)); } }
    public bool HasAppUpdate
    {
        get => hasAppUpdate;
        // The install and header properties depend on this flag, so they are notified together
        // with it.
        set { hasAppUpdate = value; Changed(nameof(HasAppUpdate)); Changed(nameof(CanInstallAppUpdate)); Changed(nameof(ShowAppUpdateHeader)); }
    }

    public AppUpdatePhase AppUpdatePhase
    {
        get => appUpdatePhase;
        set
        {
            // Every derived property below reads the phase, so each is notified here. A new
            // phase-based property has to be added to this list.
            if (appUpdatePhase == value) return;
            appUpdatePhase = value;
            Changed(nameof(AppUpdatePhase));
            Changed(nameof(IsAppUpdateBusy));
            Changed(nameof(CanCheckAppUpdate));
            Changed(nameof(CanInstallAppUpdate));
            Changed(nameof(AppUpdateIndeterminate));
            Changed(nameof(ShowAppUpdateHeader));
            Changed(nameof(AppUpdateHeaderText));
        }
    }

    public bool IsAppUpdateBusy => AppUpdatePhase is AppUpdatePhase.Checking or AppUpdatePhase.Connecting
        or AppUpdatePhase.Downloading or AppUpdatePhase.Verifying or AppUpdatePhase.Installing;
    public bool CanCheckAppUpdate => !IsAppUpdateBusy;
    public bool CanInstallAppUpdate => HasAppUpdate && !IsAppUpdateBusy;
    public bool ShowAppUpdateHeader => HasAppUpdate || AppUpdatePhase == AppUpdatePhase.Checking;

    /// <summary>
    /// None and Available fall through to the headline, which is the text shown when an update has
    /// been found.
    /// </summary>
    public string AppUpdateHeaderText => AppUpdatePhase switch
    {
        AppUpdatePhase.Checking => "正在检查更新…",
        AppUpdatePhase.Connecting or AppUpdatePhase.Downloading
            or AppUpdatePhase.Verifying or AppUpdatePhase.Installing => "更新进度",
        AppUpdatePhase.Ready => "完成更新",
        AppUpdatePhase.Failed => "查看更新",
        _ => AppUpdateHeadline,
    };

    /// <summary>
    /// Downloading is left out because AppUpdateProgress reports a measurable value during that
    /// phase.
    /// </summary>
    public bool AppUpdateIndeterminate => AppUpdatePhase is AppUpdatePhase.Connecting
        or AppUpdatePhase.Verifying or AppUpdatePhase.Installing;
    public bool CanCancelAppDownload
    {
        get => canCancelAppDownload;
        set { canCancelAppDownload = value; Changed(nameof(CanCancelAppDownload)); }
    }
    public string AppUpdateTransfer { get => appUpdateTransfer; set { appUpdateTransfer = value; Changed(nameof(AppUpdateTransfer)); } }
    public double AppUpdateProgress { get => appUpdateProgress; set { appUpdateProgress = value; Changed(nameof(AppUpdateProgress)); } }

    public ObservableCollection<ChipChoice> VisibleChips { get; } = new();
    public ObservableCollection<ChipChoice> SelectedChips { get; } = new();
    public ObservableCollection<Recommendation> Results { get; } = new();

    /// <summary>
    /// Hero falls back to id 120 when the saved id is not positive. The map falls back to "82017"
    /// and the level to "all", and those First calls throw if the dataset lacks the fallback. An
    /// invalid saved rate becomes 2. At most eight distinct saved candidates are restored, and
    /// unknown ids are skipped.
    /// </summary>
    public Model(Dataset data, Settings settings)
    {
        Data = data;
        hero = Data.ResolveHero(settings.Hero > 0 ? settings.Hero : 120);
        map = Maps.FirstOrDefault(m => m.Id == settings.Map) ?? Maps.First(m => m.Id == "82017");
        level = Levels.FirstOrDefault(m => m.Id == settings.Level) ?? Levels.First(m => m.Id == "all");
        followGame = settings.FollowGame; miniTopmost = settings.MiniTopmost; anonymousUsage = settings.AnonymousUsage;
        autoRecognize = settings.AutoRecognize;
        // A saved capture region is kept only when it reports itself valid; otherwise none is
        // used.
        OcrRegion = settings.OcrRegion is { Valid: true } ? settings.OcrRegion : null;
        animationEnabled = settings.AnimationEnabled;
        animationRate = ValidAnimationRate(settings.AnimationRate)
            ? Math.Round(settings.AnimationRate, 1, MidpointRounding.AwayFromZero) : 2;
        // Each choice receives OnChoice as its callback, so every later toggle passes through the
        // limit check and Refresh.
        allChoices = Chips.Select(chip => new ChipChoice(chip, OnChoice)).ToList();
        updating = true;
        foreach (var id in settings.Candidates.Distinct().Take(8))
        {
            var choice = allChoices.FirstOrDefault(c => c.Chip.Id == id);
            if (choice != null) choice.Selected = true;
        }
        updating = false;
        Filter(); Refresh();
    }

    /// <summary>
    /// Null or unchanged values are ignored. Any real change reruns the recommendation through
    /// Refresh.
    /// </summary>
    public Hero SelectedHero { get => hero; set { if (value == null || value == hero) return; hero = value; Changed(nameof(SelectedHero)); Refresh(); } }
    public Choice SelectedMap { get => map; set { if (value == null || value == map) return; map = value; Changed(nameof(SelectedMap)); Refresh(); } }
    public Choice SelectedLevel { get => level; set { if (value == null || value == level) return; level = value; Changed(nameof(SelectedLevel)); Refresh(); } }
    public string Search { get => search; set { search = value ?? ""; Changed(nameof(Search)); Filter(); } }
    /// <summary>
    /// A tier of 0 means every tier in Filter.
    /// </summary>
    public int Tier { get => tier; set { tier = value; Changed(nameof(Tier)); Filter(); } }
    public string Status { get => status; private set { status = value; Changed(nameof(Status)); } }
    public string GameStatus { get => gameStatus; set { gameStatus = value; Changed(nameof(GameStatus)); } }
    public bool FollowGame { get => followGame; set { followGame = value; Changed(nameof(FollowGame)); SettingsChanged?.Invoke(); } }
    public bool AnonymousUsage { get => anonymousUsage; set { if (anonymousUsage == value) return; anonymousUsage = value; Changed(nameof(AnonymousUsage)); SettingsChanged?.Invoke(); } }
    public bool MiniTopmost { get => miniTopmost; set { miniTopmost = value; Changed(nameof(MiniTopmost)); SettingsChanged?.Invoke(); } }
    public bool AutoRecognize { get => autoRecognize; set { autoRecognize = value; Changed(nameof(AutoRecognize)); RecognitionStatus = value ? "等待游戏中的筹码选择画面" : "自动识别已暂停，可点击识别当前筹码"; SettingsChanged?.Invoke(); } }
    public bool IsRecognizing { get => isRecognizing; set { isRecognizing = value; Changed(nameof(IsRecognizing)); Changed(nameof(CanRecognize)); } }
    public bool CanRecognize => !IsRecognizing;
    public string RecognitionStatus { get => recognitionStatus; set { recognitionStatus = value; Changed(nameof(RecognitionStatus)); } }
    public CaptureRegion OcrRegion { get; set; }
    public string CandidateHeading => "已选 " + SelectedChips.Count + " / 8";
    public string VisibleChipCount => VisibleChips.Count + " 项";
    public bool NoVisibleChips => VisibleChips.Count == 0;
    public string ResultHeading => SelectedHero.Name + "的候选对比";
    /// <summary>
    /// Shows the first ten characters of the snapshot, or the whole snapshot when it is shorter.
    /// </summary>
    public string DataDate => "数据更新于 " + (Data.Snapshot.Length >= 10 ? Data.Snapshot[..10] : Data.Snapshot);
    public bool HasCandidates => SelectedChips.Count > 0;
    public bool IsEmpty => !HasCandidates;
    public ObservableCollection<Chip> RecognitionSuggestions { get; } = new();

    /// <summary>
    /// Candidates are stored in allChoices order, which is the order Refresh builds SelectedChips
    /// in.
    /// </summary>
    public Settings Save() => new()
    {
        Hero = hero.Id, Map = map.Id, Level = level.Id,
        Candidates = SelectedChips.Select(c => c.Chip.Id).ToList(),
        FollowGame = FollowGame, MiniTopmost = MiniTopmost, AutoRecognize = AutoRecognize, AnonymousUsage = AnonymousUsage, OcrRegion = OcrRegion,
        AnimationEnabled = AnimationEnabled, AnimationRate = AnimationRate
    };
    public void SetRecognitionRegion(CaptureRegion region) { OcrRegion = region; SettingsChanged?.Invoke(); }

    /// <summary>
    /// A hero id of 0 or less changes nothing and returns false. A map id missing from the data
    /// falls back to "all". The account level maps to a band: 0 or less gives "all", 19 gives "0",
    /// 20 to 30 give "1" and 31 gives "2". Fields are set directly to avoid three separate Refresh
    /// calls, and ReplaceCandidates runs the single Refresh.
    /// </summary>
    public bool ApplyGameCandidates(int heroId, int mapId, int accountLevel, IEnumerable<int> ids)
    {
        if (heroId <= 0) return false;
        hero = Data.ResolveHero(heroId);
        map = Maps.FirstOrDefault(m => m.Id == mapId.ToString(System.Globalization.CultureInfo.InvariantCulture)) ?? Maps.First(m => m.Id == "all");
        var band = accountLevel <= 0 ? "all" : accountLevel < 20 ? "0" : accountLevel <= 30 ? "1" : "2";
        level = Levels.First(l => l.Id == band);
        // A scope without enough samples is hidden by the current dataset. Keep
        // the chips, but use the broadest comparison rather than an empty result.
        if (!Data.Scopes.ContainsKey(map.Id + ":" + level.Id)) level = Levels.First(l => l.Id == "all");
        // Fields were assigned without their setters, so the bound properties are notified by
        // hand.
        Changed(nameof(Heroes)); Changed(nameof(SelectedHero)); Changed(nameof(SelectedMap)); Changed(nameof(SelectedLevel));
        ReplaceCandidates(ids);
        return true;
    }

    public void ReplaceCandidates(IEnumerable<int> ids)
    {
        // Duplicates are removed and only the first eight ids are kept. Chips not in that set are
        // deselected, so the game's list fully replaces the manual choice.
        var wanted = ids.Distinct().Take(8).ToHashSet();
        updating = true;
        foreach (var c in allChoices) c.Selected = wanted.Contains(c.Chip.Id);
        updating = false;
        Refresh();
    }

    private void Filter()
    {
        VisibleChips.Clear();
        // Tier 0 passes every chip. Search is case-insensitive under the current culture, and an
        // empty search matches every name. For example, Tier 2 with an empty search lists every
        // tier-2 chip.
        foreach (var c in allChoices.Where(c => (Tier == 0 || c.Chip.Tier == Tier) && (Search.Length == 0 || c.Name.Contains(Search, StringComparison.CurrentCultureIgnoreCase))))
            VisibleChips.Add(c);
        Changed(nameof(VisibleChipCount)); Changed(nameof(NoVisibleChips));
    }

    private void OnChoice(ChipChoice choice)
    {
        if (updating) return;
        // The choice is already marked selected when this runs, so a count of 9 means the ninth
        // pick. It is reverted under the updating guard so the revert does not re-enter this
        // method, and no Refresh is needed.
        if (choice.Selected && allChoices.Count(c => c.Selected) > 8)
        {
            updating = true; choice.Selected = false; updating = false;
            Status = "一次最多比较8个筹码，请先移除一个。"; return;
        }
        Refresh();
    }

    /// <summary>
    /// Both go through Selected, so OnChoice applies the limit and refreshes. Unknown ids are
    /// ignored.
    /// </summary>
    public void Toggle(int id) { var c = allChoices.FirstOrDefault(c => c.Chip.Id == id); if (c != null) c.Selected = !c.Selected; }
    public void Add(int id) { var c = allChoices.FirstOrDefault(c => c.Chip.Id == id); if (c != null) c.Selected = true; }
    public void Clear() { updating = true; foreach (var c in allChoices) c.Selected = false; updating = false; Refresh(); }

    /// <summary>
    /// Loads a fixed example of hero 120, map "82017", level "all" and three chips. Each First call
    /// throws if the dataset lacks that entry.
    /// </summary>
    public void Demo()
    {
        updating = true;
        hero = Heroes.First(h => h.Id == 120); map = Maps.First(m => m.Id == "82017"); level = Levels.First(m => m.Id == "all");
        foreach (var c in allChoices) c.Selected = new[] { 50010, 50052, 50040 }.Contains(c.Chip.Id);
        updating = false; Changed(nameof(SelectedHero)); Changed(nameof(SelectedMap)); Changed(nameof(SelectedLevel)); Refresh();
    }

    public void Refresh()
    {
        // SelectedChips is rebuilt from scratch in allChoices order, and the recommendations are
        // then recomputed from it.
        SelectedChips.Clear();
        foreach (var c in allChoices.Where(c => c.Selected)) SelectedChips.Add(c);
        Results.Clear();
        foreach (var r in Data.Recommend(hero.Id, map.Id, level.Id, SelectedChips.Select(c => c.Chip.Id))) Results.Add(r);
        Changed(nameof(CandidateHeading)); Changed(nameof(ResultHeading)); Changed(nameof(HasCandidates)); Changed(nameof(IsEmpty));
        Status = HasCandidates ? "按当前角色评分排列 · " + map.Name + " · " + level.Name : "选择你遇到的筹码，开始比较。";
        // Raised on every refresh, so each selection change also requests a settings save.
        SettingsChanged?.Invoke();
    }

    public void ApplyDataset(Dataset data)
    {
        // Null data, or data without heroes or chips, is ignored so that the current dataset stays
        // in use.
        if (data == null || data.Heroes.Count == 0 || data.Chips.Count == 0) return;
        // Selected ids are captured before the swap because the old ChipChoice objects are
        // discarded below.
        var wanted = SelectedChips.Select(c => c.Chip.Id).ToHashSet();
        Data = data;
        hero = Data.ResolveHero(hero.Id);
        // Each pick keeps its id when the new data still has it. Otherwise the map falls back to
        // "82017" and the level to "all", and after that to the first entry.
        map = Maps.FirstOrDefault(m => m.Id == map.Id)
            ?? Maps.FirstOrDefault(m => m.Id == "82017") ?? Maps.First();
        level = Levels.FirstOrDefault(l => l.Id == level.Id)
            ?? Levels.FirstOrDefault(l => l.Id == "all") ?? Levels.First();
        // Choices are rebuilt from the new chip list. Selected ids that no longer exist are
        // dropped.
        allChoices = Chips.Select(chip => new ChipChoice(chip, OnChoice)).ToList();
        updating = true;
        foreach (var c in allChoices) c.Selected = wanted.Contains(c.Chip.Id);
        updating = false;
        Changed(nameof(Heroes)); Changed(nameof(Maps)); Changed(nameof(Levels)); Changed(nameof(Chips));
        Changed(nameof(SelectedHero)); Changed(nameof(SelectedMap)); Changed(nameof(SelectedLevel)); Changed(nameof(DataDate));
        Filter(); Refresh();
    }
}

public static class SettingsStore
{
    public static string DirectoryPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AstralAssistant");
    public static string FilePath => Path.Combine(DirectoryPath, "settings.json");
    /// <summary>
    /// A missing file, unreadable JSON or a null result all yield default Settings instead of
    /// throwing.
    /// </summary>
    public static Settings Load() { try { return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new Settings(); } catch { return new Settings(); } }
    public static void Save(Settings settings)
    {
        Directory.CreateDirectory(DirectoryPath);
        // Writing to a temporary file and then moving it over the real one leaves the previous
        // settings.json whole if the write fails. Exceptions still propagate to the caller.
        var path = FilePath + ".tmp";
        File.WriteAllText(path, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(path, FilePath, true);
    }
    /// <summary>
    /// Each entry is a sortable local timestamp followed by the full exception text. Any failure
    /// while logging is swallowed, so this never throws.
    /// </summary>
    public static void Log(Exception ex) { try { Directory.CreateDirectory(DirectoryPath); File.AppendAllText(Path.Combine(DirectoryPath, "errors.log"), DateTime.Now.ToString("s") + " " + ex + Environment.NewLine); } catch { } }
}
