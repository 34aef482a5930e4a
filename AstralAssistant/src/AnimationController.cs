/*
 * Keeps a control file in the settings directory holding the rate the in-game module should use,
 * and turns the module's feedback into a status line on the model. Poll runs once on construction,
 * every 500 ms from a dispatcher timer and on every settings change. It checks the installation
 * manifest at most once every 10 seconds, rewrites the control file on every call and reads the
 * module's animation_status.txt. Restore and Recheck reset lastCheck to force an immediate
 * manifest check. Dispose stops polling and writes a rate of 1.0, so the game falls back to
 * original speed.
 */
using System.Globalization;
using System.IO;
using System.Windows.Threading;
namespace AstralAssistant;
public sealed class AnimationController : IDisposable
{
    private static string ControlPath => Path.Combine(SettingsStore.DirectoryPath, "animation_control.txt");
    private readonly Model model;
    private readonly DispatcherTimer timer;
    /// <summary>
    /// Starting at MinValue makes the first Poll check the manifest immediately.
    /// </summary>
    private DateTime lastCheck = DateTime.MinValue;
    private bool installed;
    private string installationError = "";
    private bool disposed;
    public AnimationController(Model state)
    {
        model = state;
        timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        timer.Tick += (_, _) => Poll();
        model.SettingsChanged += Changed;
        Poll();
        timer.Start();
    }
    /// <summary>
    /// This guard ignores settings changes that arrive after Dispose has run.
    /// </summary>
    private void Changed() { if (!disposed) Poll(); }
    private void Write(double rate)
    {
        Directory.CreateDirectory(SettingsStore.DirectoryPath);
        var temporary = ControlPath + ".tmp";
        // The line has the form "1|<UTC ticks>|2.5". The invariant culture keeps the decimal point
        // a dot whatever the system locale.
        File.WriteAllText(temporary, "1|" + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture) + "|" + rate.ToString(CultureInfo.InvariantCulture));
        // Writing to a temporary file and then moving it means a reader sees either the old
        // content or the new, never a partial write.
        File.Move(temporary, ControlPath, true);
    }
    public void Poll()
    {
        try
        {
            if ((DateTime.UtcNow - lastCheck).TotalSeconds >= 10)
            {
                lastCheck = DateTime.UtcNow;
                installationError = "";
                try
                {
                    var record = AnimationInstallation.Load();
                    // When no manifest exists, Load returns null, so the module counts as not
                    // installed without an error message.
                    installed = record?.Matches() == true;
                    if (record is not null && !installed) installationError = "游戏已更新 · 动画模块需重新适配";
                }
                catch (Exception exception)
                {
                    installed = false;
                    installationError = "动画模块校验失败";
                    SettingsStore.Log(exception);
                }
                // The model's flag changes only on a full check, not on every 500 ms tick.
                model.AnimationInstalled = installed;
            }
            // The control file is written with a fresh timestamp on every poll; any case other
            // than installed and enabled sends 1.0, the original speed.
            Write(installed && model.AnimationEnabled ? model.AnimationRate : 1.0);
            if (!installed) { model.AnimationStatus = installationError.Length > 0 ? installationError : "未接入游戏模块 · 在助手设置中接入"; return; }
            if (!model.AnimationEnabled) { model.AnimationStatus = "已关闭 · 保持游戏原速"; return; }
            if (!GameService.IsGameRunning()) { model.AnimationStatus = "已接入 · 等待游戏启动"; return; }
            var status = Path.Combine(SettingsStore.DirectoryPath, "animation_status.txt");
            if (File.Exists(status))
            {
                // These share flags let the module keep writing, replacing or deleting the file
                // while it is being read.
                using var probe = new FileStream(status, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
                using var reader = new StreamReader(probe);
                var values = reader.ReadToEnd().Split('|');
                // The expected form is "1|ticks|rate|phase". A report counts only if its timestamp
                // is not in the future and is under 40,000,000 ticks old, which is 4 seconds at
                // 100 ns per tick, so a report written 5 s ago falls through to the waiting
                // message.
                if (values.Length == 4 && values[0] == "1" && long.TryParse(values[1], out var observed) && observed <= DateTime.UtcNow.Ticks && DateTime.UtcNow.Ticks - observed < 40000000L)
                    model.AnimationStatus = values[3] switch
                    {
                        "animation" => "动画加速中 · " + values[2] + " 倍",
                        "character_selection" => "选择角色 · 原速",
                        "chip_selection" => "选择筹码 · 原速",
                        "card_purchase" => "购买卡牌 · 原速",
                        "global_speed_conflict" => "检测到其他全局加速 · 本模块暂停",
                        "assistant_offline" => "正在连接助手 · 原速",
                        "disabled" => "保持游戏原速",
                        _ => "阶段尚未确认 · 原速"
                    };
                else model.AnimationStatus = "等待游戏内模块响应 · 首次接入需重启游戏";
                return;
            }
            model.AnimationStatus = "等待游戏内模块响应 · 首次接入需重启游戏";
        }
        catch (Exception exception) { model.AnimationStatus = "暂时无法连接动画模块 · 将恢复原速"; SettingsStore.Log(exception); }
    }
    public void Restore()
    {
        var record = AnimationInstallation.Load() ?? throw new InvalidOperationException("没有需要还原的动画模块。");
        record.Restore();
        // Animation is switched off so the next Poll writes the original speed.
        model.AnimationEnabled = false;
        lastCheck = DateTime.MinValue;
        Poll();
    }
    public void Recheck() { lastCheck = DateTime.MinValue; Poll(); }
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        timer.Stop();
        model.SettingsChanged -= Changed;
        // The write is best effort: an error while disposing is swallowed.
        try { Write(1.0); } catch { }
    }
}
