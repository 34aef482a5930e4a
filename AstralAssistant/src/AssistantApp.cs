/*
 * Hosts the tray assistant. Main first checks command-line switches for self-tests, module
 * diagnosis, install or restore, and applying an update, and only otherwise runs the WPF
 * application. OnStartup keeps one instance per session with a named mutex, builds the Model and
 * services, and starts dispatcher timers for choice polling, game polling, debounced saving, usage
 * reports and six-hourly update checks. An app update moves from availableAppUpdate to a
 * downloaded preparedAppUpdate, is health-checked, and is then handed to the new executable before
 * this process exits. The flags checkingModules and Exiting keep overlapping work from running.
 * ExitAssistant and OnExit stop the timers and dispose everything.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AstralAssistant;

public sealed class AssistantApp : System.Windows.Application
{
    /// <summary>
    /// Cancelled on exit. Update checks use this token, and downloads use a token linked to it, so
    /// closing the assistant aborts their network work.
    /// </summary>
    private readonly CancellationTokenSource shutdownUpdates = new();
    /// <summary>
    /// Update(running) returns an event string; PollGame reacts only to "started" and "stopped".
    /// </summary>
    private readonly GamePresenceTracker presence = new();
    private AvailableAppUpdate? availableAppUpdate;
    /// <summary>
    /// Once a package has been downloaded this is set, and CheckAppUpdatesNow then skips, so a
    /// later check cannot replace the prepared package.
    /// </summary>
    private PreparedAppUpdate? preparedAppUpdate;
    private AppUpdateWindow? appUpdateWindow;
    /// <summary>
    /// Non-null only while a download runs; the progress callback compares against it to drop late
    /// reports.
    /// </summary>
    private CancellationTokenSource? appDownload;
    /// <summary>
    /// ShowMain uses this to re-check for updates at most once a minute when the window is
    /// reopened.
    /// </summary>
    private DateTime lastAppUpdateCheckUtc;
    private MainWindow main = null!;
    private MiniWindow? mini;
    private TopRecommendationWindow? topRecommendation;
    private NotifyIcon? tray;
    private System.Windows.Threading.DispatcherTimer? monitor, saveTimer, choiceMonitor, updateMonitor, usageMonitor;
    private UsageMetrics? usage;
    private bool gameRunning;
    private bool usageEnabled;
    private bool checkingUpdates;
    /// <summary>
    /// Reentrancy guard for module refresh; it also holds back installing an app update until the
    /// module check finishes.
    /// </summary>
    private bool checkingModules;
    /// <summary>
    /// Starting at MinValue means the first launch is never throttled and the status never starts
    /// as "waiting for client".
    /// </summary>
    private DateTime lastLaunch = DateTime.MinValue;
    private SetupWindow? setup;
    private bool trayExplained;
    private Mutex? singleton;
    private EventWaitHandle? showSignal;
    /// <summary>
    /// Set only by PreviewHost; OnStartup then skips all setup.
    /// </summary>
    private bool previewMode;
    private System.Threading.RegisteredWaitHandle? signalRegistration;

    public Model Model { get; private set; } = null!;
    public bool Exiting { get; private set; }
    public RecognitionController Recognition { get; private set; } = null!;
    public AnimationController Animation { get; private set; } = null!;
    public GameChoiceBridge Choices { get; private set; } = null!;
    public DataUpdateService DataUpdates { get; private set; } = null!;
    public AppUpdateService AppUpdates { get; private set; } = null!;

    [STAThread]
    public static int Main(string[] args)
    {
        // The switches are checked in this order, and the first one present wins. Each returns its
        // exit code without starting WPF. The update job path is the argument after the switch, or
        // an empty string when it is missing.
        if (args.Contains("--apply-app-update"))
            return AppUpdateInstaller.Run(args.SkipWhile(a => a != "--apply-app-update").Skip(1).FirstOrDefault() ?? "");
        if (args.Contains("--app-update-health-check"))
            return AppUpdateInstaller.CheckHealth(args);
        if (args.Contains("--app-update-self-test"))
            return AppUpdateSelfTest.Run(args);
        if (args.Contains("--check-app-update-public"))
            return AppUpdateSelfTest.CheckPublic(args);
        if (args.Contains("--self-test"))
            return SelfTest.Run(args);
        if (args.Contains("--portable-self-test"))
            return PortableSelfTest.Run(args);
        if (args.Contains("--module-update-self-test"))
            return ModuleUpdateSelfTest.Run(args);
        if (args.Contains("--usage-self-test"))
            return UsageSelfTest.Run(args);
        if (args.Contains("--ui-self-test"))
            return UiSelfTest.Run(args);
        if (args.Contains("--ocr-self-test"))
            return OcrSelfTest.RunAsync(args).GetAwaiter().GetResult();
        if (args.Contains("--animation-self-test"))
            return AnimationSelfTest.Run(args);
        if (args.Contains("--layout-preview"))
            return LayoutPreview.Run(args);
        if (args.Contains("--choice-self-test"))
            return GameChoiceSelfTest.Run(args);
        // Structured diagnosis for users: enumerate likely game installations.
        if (args.Contains("--check-game-module"))
        {
            // The report path is the argument after --output; without it the method returns 1 and
            // writes nothing.
            var output = args.SkipWhile(a => a != "--output").Skip(1).FirstOrDefault();
            if (output is null) return 1;
            try
            {
                var descriptor = ModuleDescriptor.Load();
                // Each discovered install is resolved separately. A failure becomes
                // compatible=false with its message, so one bad install does not abort the whole
                // report.
                var candidates = GameLocationService.Discover().Select(game =>
                {
                    try { return new { game.DirectoryPath, compatible = true, target = GameModuleInstaller.ResolveTarget(game, descriptor), error = "" }; }
                    catch (Exception ex) { return new { game.DirectoryPath, compatible = false, target = "", error = ex.Message }; }
                }).ToArray();
                File.WriteAllText(output, JsonSerializer.Serialize(new
                {
                    version = descriptor.VersionLabel,
                    gameRunning = GameService.IsGameRunning(),
                    clients = candidates,
                    gameOrSettingsFilesChanged = false
                }, new JsonSerializerOptions { WriteIndented = true }));
                // Exit code 0 means at least one candidate resolved; if nothing was discovered,
                // the code is 1.
                return candidates.Any(c => c.compatible) ? 0 : 1;
            }
            catch (Exception ex)
            {
                // On an unexpected failure the output file holds the exception text instead of
                // JSON.
                File.WriteAllText(output, ex.ToString());
                return 1;
            }
        }
        if (args.Contains("--install-game-module") || args.Contains("--restore-game-module"))
        {
            try
            {
                // If both switches are given, restore wins. Having no installation record throws,
                // and that is logged and returns 1.
                if (args.Contains("--restore-game-module"))
                {
                    var installed = AnimationInstallation.Load() ?? throw new InvalidOperationException("没有可还原的游戏模块。");
                    installed.Restore();
                }
                else GameModuleInstaller.Install();
                return 0;
            }
            catch (Exception ex)
            {
                SettingsStore.Log(ex);
                return 1;
            }
        }
        // With OnExplicitShutdown, closing windows never ends the process; only Shutdown() does,
        // so the assistant stays in the tray after the main window closes.
        var app = new AssistantApp { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        try { return app.Run(); }
        catch (Exception ex)
        {
            SettingsStore.Log(ex);
            System.Windows.MessageBox.Show("助手没有成功启动：" + ex.Message, "柚子星趴助手", MessageBoxButton.OK, MessageBoxImage.Information);
            return 1;
        }
    }

    /// <summary>
    /// With Exiting=true, the guarded methods (update checks, setup, exit) return at once.
    /// previewMode makes OnStartup skip all setup.
    /// </summary>
    internal static AssistantApp PreviewHost(Model model) => new() { Model = model, Exiting = true, previewMode = true, ShutdownMode = ShutdownMode.OnExplicitShutdown };

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        if (previewMode) return;
        // firstInstance is false when another process in this session already owns the name.
        singleton = new Mutex(true, @"Local\AstralAssistant-20261031", out bool firstInstance);
        if (!firstInstance)
        {
            try
            {
                // If the first instance has not created the event yet, opening it fails and this
                // second copy just quits.
                using var existing = EventWaitHandle.OpenExisting(@"Local\AstralAssistant-Show");
                existing.Set();
            }
            catch (WaitHandleCannotBeOpenedException) { }
            Shutdown();
            return;
        }

        // AutoReset, so each Set from a second launch wakes the callback once.
        showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\AstralAssistant-Show");
        // The wait callback runs on a thread-pool thread, so ShowMain is marshalled to the
        // dispatcher. A timeout of -1 with executeOnlyOnce false keeps the wait alive for repeated
        // signals.
        signalRegistration = ThreadPool.RegisterWaitForSingleObject(showSignal, (_, _) => Dispatcher.BeginInvoke(ShowMain), null, -1, false);
        AppUpdates = new AppUpdateService();
        // Started early so the network check overlaps startup. The task is later handed to
        // CheckAppUpdatesNow instead of checking twice.
        var appUpdateStartup = AppUpdates.CheckAsync(shutdownUpdates.Token);
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("Themes.xaml", UriKind.Relative) });
        // The Model must exist before the controllers, windows and handlers below, which all read
        // it.
        Model = new Model(DataUpdateService.LoadBest(), SettingsStore.Load());
        usageEnabled = Model.AnonymousUsage;
        usage = new UsageMetrics();
        DataUpdates = new DataUpdateService();
        Recognition = new RecognitionController(this);
        Animation = new AnimationController(Model);
        main = new MainWindow(this);
        MainWindow = main;
        Choices = new GameChoiceBridge(this);
        choiceMonitor = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        choiceMonitor.Tick += (_, _) => Choices.Poll();
        choiceMonitor.Start();
        saveTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        // Debounce: each settings change restarts the 400 ms timer, and the tick stops it and
        // saves once. For example, three changes 100 ms apart give a single save 400 ms after the
        // last one.
        saveTimer.Tick += (_, _) => { saveTimer.Stop(); Persist(); };
        Model.SettingsChanged += () => { saveTimer.Stop(); saveTimer.Start(); };
        CreateTray();
        // A failure to re-register startup is only logged.
        if (GameService.StartupEnabled) try { GameService.SetStartup(true); } catch (Exception ex) { SettingsStore.Log(ex); }
        monitor = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        monitor.Tick += (_, _) =>
        {
            PollGame();
            _ = Recognition.PollAsync();
        };
        monitor.Start();
        CheckAppUpdatesNow(appUpdateStartup);
        if (!e.Args.Contains("--watch")) ShowMain();
        // An immediate poll sets the game status before the first 2-second tick.
        PollGame();
        ReportUsage();
        usageMonitor = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        usageMonitor.Tick += (_, _) => ReportUsage();
        usageMonitor.Start();
        // Compares against the cached flag, so usage is reported only when the anonymous-usage
        // setting actually flips, not on every settings change.
        Model.SettingsChanged += () =>
        {
            if (usageEnabled != Model.AnonymousUsage)
            {
                usageEnabled = Model.AnonymousUsage;
                ReportUsage();
            }
        };
        _ = CheckDataUpdatesNow();
        _ = RefreshGameModuleAsync();
        updateMonitor = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromHours(6) };
        updateMonitor.Tick += (_, _) =>
        {
            _ = CheckDataUpdatesNow();
            _ = CheckAppUpdatesNow();
        };
        updateMonitor.Start();
        // With --watch the assistant starts hidden in the tray and skips the setup prompt.
        // Otherwise setup runs at ApplicationIdle, after the main window has rendered.
        if (!e.Args.Contains("--watch"))
            Dispatcher.BeginInvoke(EnsureGameSetup, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    public async Task CheckDataUpdatesNow()
    {
        // A second call while a check runs returns at once instead of waiting.
        if (checkingUpdates || Exiting) return;
        checkingUpdates = true;
        Model.DataUpdateStatus = "正在检查推荐数据更新…";
        DataUpdateResult result;
        try
        {
            // The busy flag is cleared whether the check succeeds, is cancelled or throws.
            // Cancellation returns quietly.
            result = await DataUpdates.CheckAsync(shutdownUpdates.Token);
        }
        catch (OperationCanceledException) { return; }
        finally { checkingUpdates = false; }
        if (Exiting) return;
        Dispatcher.Invoke(() =>
        {
            // The dataset is replaced only when the result says Updated and carries one; the
            // message is shown either way.
            if (result.Dataset is not null && result.Updated) Model.ApplyDataset(result.Dataset);
            Model.DataUpdateStatus = result.Message;
        });
    }

    public async Task CheckAppUpdatesNow(Task<AppUpdateCheck>? startupCheck = null)
    {
        // Skipped while a download or install is busy or a package is already prepared. The
        // timestamp is set before awaiting, so ShowMain does not start a second check meanwhile.
        if (Exiting || Model.IsAppUpdateBusy || preparedAppUpdate is not null) return;
        lastAppUpdateCheckUtc = DateTime.UtcNow;
        Model.AppUpdatePhase = AppUpdatePhase.Checking;
        Model.AppUpdateStatus = "正在检查助手新版本…";
        try
        {
            // The startup task is consumed once, from OnStartup; later calls start a fresh check.
            var check = await (startupCheck ?? AppUpdates.CheckAsync(shutdownUpdates.Token));
            if (Exiting) return;
            Model.AppUpdateStatus = check.Message;
            if (check.Update is not null)
            {
                // The balloon shows only the first time a given version is seen, so six-hourly
                // checks that find the same release stay quiet.
                var newer = availableAppUpdate?.Release.Version != check.Update.Release.Version;
                availableAppUpdate = check.Update;
                Model.HasAppUpdate = true;
                Model.AppUpdateHeadline = "新版本 " + check.Update.Release.Version;
                Model.AppUpdateNotes = check.Update.Release.Notes;
                if (newer) tray?.ShowBalloonTip(4000, "助手有新版本 " + check.Update.Release.Version, "打开助手，点击「下载并更新」即可升级。", ToolTipIcon.Info);
            }
        }
        finally
        {
            // Only the Checking phase is reset, so a phase set meanwhile, such as a started
            // download, is kept. The same happens when the check throws.
            if (Model.AppUpdatePhase == AppUpdatePhase.Checking)
                Model.AppUpdatePhase = AppUpdatePhase.None;
        }
    }

    private void ShowAppUpdateWindow()
    {
        // One window at a time; Closed clears the field so the next call builds a new one.
        if (appUpdateWindow is null)
        {
            appUpdateWindow = new AppUpdateWindow(this) { Owner = main };
            appUpdateWindow.Closed += (_, _) => appUpdateWindow = null;
            appUpdateWindow.Show();
        }
        appUpdateWindow.Activate();
    }

    public void CancelAppDownload()
    {
        // No-op without a running download or when it is already cancelled. The cancel button is
        // disabled before cancelling.
        if (appDownload is null || appDownload.IsCancellationRequested) return;
        Model.CanCancelAppDownload = false;
        appDownload.Cancel();
    }

    private void ShowDownloadProgress(AppDownloadProgress progress)
    {
        Model.AppUpdatePhase = progress.Phase;
        Model.AppUpdateStatus = progress.Phase switch
        {
            AppUpdatePhase.Connecting => "正在连接下载服务器…",
            AppUpdatePhase.Downloading => "正在下载新版…",
            _ => "正在校验并解压安装包…"
        };
        // Percent done: for example, 5,242,880 of 20,971,520 bytes gives 25.
        Model.AppUpdateProgress = 100d * progress.BytesReceived / progress.TotalBytes;
        // 1048576 bytes per MiB, so 5,242,880 shows as "5.0". Speed is appended only while
        // downloading, for example 153,600 B/s shows as "150 KiB/s".
        var line = $"{progress.BytesReceived / 1048576d:0.0} / {progress.TotalBytes / 1048576d:0.0} MiB";
        if (progress.Phase == AppUpdatePhase.Downloading && progress.BytesPerSecond > 0)
            line += $" · {progress.BytesPerSecond / 1024d:0.#} KiB/s";
        Model.AppUpdateTransfer = line;
    }

    public async Task InstallAppUpdateNow()
    {
        if (Exiting || availableAppUpdate is null) return;
        // The window opens even when a download is busy, so the user can see its progress.
        ShowAppUpdateWindow();
        if (Model.IsAppUpdateBusy) return;
        // A local copy, so a newer check that replaces availableAppUpdate mid-download does not
        // change what gets installed.
        var release = availableAppUpdate;
        try
        {
            var target = AppUpdateInstaller.CurrentInstallRoot();
            // Downloads only once; a retry after a failed health check or a deferral reuses the
            // prepared package.
            if (preparedAppUpdate is null)
            {
                // Linked to the shutdown token, so either exiting or the cancel button aborts the
                // download. The source is disposed when this block ends.
                using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(shutdownUpdates.Token);
                appDownload = cancellation;
                Model.CanCancelAppDownload = true;
                ShowDownloadProgress(new AppDownloadProgress(AppUpdatePhase.Connecting, 0, release.Release.Bytes, 0));
                var progress = new Progress<AppDownloadProgress>(value =>
                {
                    // The reference check drops progress posted after this download ended or was
                    // replaced.
                    if (!Exiting && ReferenceEquals(appDownload, cancellation)) ShowDownloadProgress(value);
                });
                try { preparedAppUpdate = await AppUpdates.PrepareAsync(release, progress, cancellation.Token); }
                finally { appDownload = null; Model.CanCancelAppDownload = false; }
            }
            if (Exiting) return;
            Model.AppUpdateProgress = 100;
            Model.AppUpdatePhase = AppUpdatePhase.Ready;
            Model.AppUpdateAction = "完成更新";
            // Installing while the game runs or a module check is active is deferred. The phase
            // stays Ready, so the user clicks "complete update" again later.
            if (GameService.IsGameRunning())
            {
                Model.AppUpdateStatus = "新版已下载。正常退出游戏后，点击「完成更新」。";
                return;
            }
            if (checkingModules)
            {
                Model.AppUpdateStatus = "新版已下载，游戏模块正在检查；稍后点击「完成更新」。";
                return;
            }
            Model.AppUpdatePhase = AppUpdatePhase.Installing;
            Model.AppUpdateStatus = "正在检查新版，随后重新打开助手…";
            // The new package is checked off the UI thread. A failure throws and is reported as a
            // failure, and because the package is kept, the action offers a retry of the install.
            if (!await Task.Run(() => AppUpdateInstaller.HealthCheck(preparedAppUpdate.PackageRoot, release.Release.Version)))
                throw new InvalidOperationException("新版启动检查未通过，继续使用当前助手。");
            if (Exiting) return;
            // Checked again because the game or a module check may have started during the health
            // check.
            if (GameService.IsGameRunning() || checkingModules)
            {
                Model.AppUpdatePhase = AppUpdatePhase.Ready;
                Model.AppUpdateStatus = GameService.IsGameRunning()
                    ? "新版已下载。正常退出游戏后，点击「完成更新」。"
                    : "游戏模块正在检查；稍后点击「完成更新」。";
                return;
            }
            // The job file is written, then the new executable is started with --apply-app-update
            // and the job path (the branch at the top of Main). After that, this process exits.
            var jobPath = AppUpdateInstaller.WriteJob(preparedAppUpdate, target);
            using var updater = Process.Start(new ProcessStartInfo(Path.Combine(preparedAppUpdate.PackageRoot, "程序文件", "AstralAssistant.exe"))
            {
                UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = preparedAppUpdate.PackageRoot,
                ArgumentList = { "--apply-app-update", jobPath }
            }) ?? throw new InvalidOperationException("无法启动更新程序。");
            ExitAssistant();
        }
        catch (OperationCanceledException)
        {
            if (!Exiting) ShowAppUpdateFailure("下载已取消，可以重新下载。");
        }
        catch (Exception ex)
        {
            SettingsStore.Log(ex);
            if (!Exiting)
                ShowAppUpdateFailure(ex is HttpRequestException ? "下载暂时不可用，请重试。" : ex.Message);
        }
    }

    private void ShowAppUpdateFailure(string message)
    {
        Model.AppUpdatePhase = AppUpdatePhase.Failed;
        Model.AppUpdateStatus = message;
        // The retry label depends on whether the download already succeeded.
        Model.AppUpdateAction = preparedAppUpdate is null ? "重试下载" : "重试安装";
    }

    private Task ReportUsage()
    {
        // Read on the UI thread before Task.Run, so the background tick never touches Model.
        bool enabled = Model.AnonymousUsage, running = gameRunning;
        return Task.Run(() => usage!.TickAsync(enabled, running));
    }

    public async Task RefreshGameModuleAsync(bool force = false)
    {
        if (checkingModules || Exiting) return;
        checkingModules = true;
        Model.ModuleUpdateStatus = "正在检查游戏兼容模块…";
        // The installer's returned text becomes the status, and Animation is rechecked only after
        // it succeeds. Errors are logged and shown as the status.
        try { Model.ModuleUpdateStatus = await Task.Run(() => GameModuleInstaller.UpdateCurrent(force)); Animation.Recheck(); }
        catch (Exception ex) { SettingsStore.Log(ex); Model.ModuleUpdateStatus = ex.Message; }
        finally { checkingModules = false; }
    }

    private void CreateTray()
    {
        // Uses the executable's own icon, or the system information icon as a fallback.
        Icon icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? SystemIcons.Information;
        var menu = new ContextMenuStrip();
        // Menu and icon handlers go through Dispatcher.Invoke so the WPF code runs on the
        // dispatcher thread.
        menu.Items.Add("打开助手", null, (_, _) => Dispatcher.Invoke(ShowMain));
        menu.Items.Add("推荐小窗", null, (_, _) => Dispatcher.Invoke(() => ShowMini(true)));
        menu.Items.Add("启动游戏", null, (_, _) => Dispatcher.Invoke(LaunchGame));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("退出助手", null, (_, _) => Dispatcher.Invoke(ExitAssistant));
        tray = new NotifyIcon { Icon = icon, Text = "柚子星趴助手", ContextMenuStrip = menu, Visible = true };
        tray.DoubleClick += (_, _) => Dispatcher.Invoke(ShowMain);
        tray.BalloonTipClicked += (_, _) => Dispatcher.Invoke(ShowMain);
    }

    public void ShowMain()
    {
        // Computed before Show changes visibility. Update checks on reopen happen only when the
        // window was hidden or minimized and more than a minute has passed since the last check.
        bool reopening = !main.IsVisible || main.WindowState == WindowState.Minimized;
        main.Show();
        if (main.WindowState == WindowState.Minimized) main.WindowState = WindowState.Normal;
        main.Activate();
        if (reopening && DateTime.UtcNow - lastAppUpdateCheckUtc > TimeSpan.FromMinutes(1)) CheckAppUpdatesNow();
    }

    public void ShowMini(bool activate)
    {
        mini ??= new MiniWindow(this);
        // With activate false the mini window appears without taking focus, as RestoreAfterCapture
        // uses it.
        mini.ShowActivated = activate;
        mini.Show();
        if (mini.WindowState == WindowState.Minimized) mini.WindowState = WindowState.Normal;
        if (activate) mini.Activate();
    }

    public bool IsRecommendationActive => mini?.IsActive == true;

    public void ShowAutomaticRecommendation()
    {
        // Shown only when following the game with candidates, and only if Place() succeeds.
        if (!Model.FollowGame || !Model.HasCandidates) return;
        topRecommendation ??= new TopRecommendationWindow(Model);
        if (topRecommendation.Place()) topRecommendation.Show();
    }

    public void HideAutomaticRecommendation() { topRecommendation?.Hide(); }

    public (bool Main, bool Mini) HideForCapture()
    {
        // Visibility is recorded before hiding, so RestoreAfterCapture brings back only what was
        // shown; the top recommendation is hidden but never restored.
        var visible = (main.IsVisible, mini?.IsVisible == true);
        main.Hide(); mini?.Hide();
        topRecommendation?.Hide();
        return visible;
    }

    public void RestoreAfterCapture((bool Main, bool Mini) visible)
    {
        if (Exiting) return;
        if (visible.Main) main.Show();
        if (visible.Mini) ShowMini(false);
    }

    public async void LaunchGame()
    {
        // async void, so every failure is caught inside. Launches are throttled to one per 4
        // seconds after the last successful request.
        if ((DateTime.Now - lastLaunch).TotalSeconds < 4) return;
        try
        {
            if (GameService.IsGameRunning()) { ShowMini(true); return; }
            // If a module check is already running, this returns at once and the launch goes
            // ahead.
            await RefreshGameModuleAsync();
            // Checked again after the await, since the game may have started or the assistant may
            // be exiting.
            if (Exiting || GameService.IsGameRunning()) return;
            GameService.LaunchGame();
            lastLaunch = DateTime.Now;
            Model.GameStatus = "已请求启动游戏，正在等待客户端…";
        }
        catch (Exception ex) { SettingsStore.Log(ex); System.Windows.MessageBox.Show(main, ex.Message, "启动游戏", MessageBoxButton.OK, MessageBoxImage.Information); }
    }

    public void OpenGameSetup()
    {
        if (Exiting) return;
        // A nested call only activates the open dialog. ShowDialog blocks until it closes, and
        // finally clears the field even if construction throws.
        if (setup is not null) { setup.Activate(); return; }
        try { setup = new SetupWindow(this); setup.ShowDialog(); }
        finally { setup = null; }
        Animation?.Recheck();
    }

    private void EnsureGameSetup()
    {
        bool installed = false;
        try
        {
            var preferences = InstallationPreferences.Load();
            var animation = AnimationInstallation.Load();
            // Counts as installed only when the recorded module still matches.
            installed = animation?.Matches() == true;
            if (installed && animation is not null)
            {
                var target = Path.GetDirectoryName(animation.TargetPath)!;
                var directory = new DirectoryInfo(target);
                // Walks from the module's folder up through at most 7 directories (the folder and
                // 6 parents) and takes the first one holding the game executable as the preferred
                // path.
                for (int depth = 0; directory is not null && depth < 7; depth++, directory = directory.Parent)
                {
                    var candidate = GameLocationService.FromPath(Path.Combine(directory.FullName, "AstralParty_CN.exe"), "手动选择");
                    if (candidate is null) continue;
                    preferences.GameExecutablePath = candidate.ExecutablePath;
                    break;
                }
                // The completion flag is saved only the first time.
                if (!preferences.SetupCompleted)
                {
                    preferences.SetupCompleted = true;
                    preferences.Save();
                }
            }
        }
        catch (Exception ex) { SettingsStore.Log(ex); }
        // A missing, mismatched or unreadable module record opens the setup dialog.
        if (!installed) OpenGameSetup();
    }

    private void PollGame()
    {
        try
        {
            bool running = GameService.IsGameRunning();
            string presenceEvent = presence.Update(running);
            gameRunning = running;
            // For 45 seconds after a launch request, the status says it is waiting for the client.
            Model.GameStatus = running
                ? "游戏正在运行 · 本地筹码推荐"
                : (DateTime.Now - lastLaunch).TotalSeconds < 45 ? "正在等待游戏客户端启动…" : "游戏尚未运行 · 助手已待命";
            if (Model.FollowGame && presenceEvent == "started")
                Model.RecognitionStatus = "助手已待命 · 选择筹码时在游戏顶部显示推荐";
            if (presenceEvent == "stopped")
            {
                // When the game exits, the mini window is hidden only in follow mode, and the
                // module is refreshed while no game holds its files.
                if (Model.FollowGame) mini?.Hide();
                Model.RecognitionStatus = "游戏已退出 · 等待下次启动";
                _ = RefreshGameModuleAsync();
            }
        }
        catch (Exception ex) { Model.GameStatus = "暂时无法检测游戏，可手动打开小窗"; SettingsStore.Log(ex); }
    }

    public void ExplainTray()
    {
        if (trayExplained) return;
        trayExplained = true;
        tray?.ShowBalloonTip(2500, "助手已在托盘待命", "选择筹码时在游戏顶部显示推荐；右键托盘图标可以退出。", ToolTipIcon.Info);
    }

    private void Persist()
    {
        // Save failures are logged, never shown.
        try { SettingsStore.Save(Model.Save()); }
        catch (Exception ex) { SettingsStore.Log(ex); }
    }

    public void ExitAssistant()
    {
        // Idempotent. Exiting is set first so pending async continuations see it and stop updating
        // the UI.
        if (Exiting) return;
        Exiting = true;
        monitor?.Stop();
        choiceMonitor?.Stop();
        saveTimer?.Stop();
        updateMonitor?.Stop();
        shutdownUpdates.Cancel();
        // Saved directly because the debounce timer was just stopped, which flushes any pending
        // change.
        Persist();
        usageMonitor?.Stop();
        usage?.Dispose();
        AppUpdates?.Dispose();
        Recognition?.Dispose();
        Animation?.Dispose();
        Choices?.Dispose();
        if (tray is not null)
        {
            // Hidden before disposal so the tray icon does not linger.
            tray.Visible = false;
            tray.Dispose();
            tray = null;
        }
        appUpdateWindow?.Close();
        topRecommendation?.Close();
        mini?.Close();
        main.Close();
        // Shutdown raises OnExit, which repeats the stops and disposals.
        Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Also runs when a second instance shuts down early, where most services were never
        // created, hence the null-conditional calls. The single-instance handles are released only
        // here.
        monitor?.Stop();
        choiceMonitor?.Stop();
        saveTimer?.Stop();
        updateMonitor?.Stop();
        shutdownUpdates.Cancel();
        tray?.Dispose();
        // Unregistered before the event is disposed, so no callback waits on a disposed handle.
        signalRegistration?.Unregister(null);
        showSignal?.Dispose();
        singleton?.Dispose();
        usageMonitor?.Stop();
        usage?.Dispose();
        AppUpdates?.Dispose();
        Recognition?.Dispose();
        Animation?.Dispose();
        Choices?.Dispose();
        base.OnExit(e);
    }
}
