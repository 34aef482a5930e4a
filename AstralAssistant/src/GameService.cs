/*
 * Recognises the game's cached asset files, detects whether its processes are running, starts it
 * through Steam and manages a shortcut in the user's Startup folder. IsGameCachePath accepts a
 * file named __data only if it sits under the per-user LocalLow bundle folder, or under a data
 * folder whose install root also holds the game executable. SetStartup writes the shortcut through
 * the WScript.Shell COM object, pointing it at EntryExecutable with --watch. Every enable or
 * disable also deletes the shortcut stored under the older name, and StartupEnabled counts a
 * shortcut under either name.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace AstralAssistant;

public static class GameService
{
    public const string SteamLaunchUri = "steam://rungameid/2622000";
    static readonly string[] Names = { "AstralParty_CN", "AstralParty_INT", "AstralParty" };
    public static bool IsGameCachePath(string path)
    {
        // Normalising first makes the prefix and suffix checks below compare canonical absolute
        // paths.
        path = Path.GetFullPath(path);
        if (Path.GetFileName(path) != "__data") return false;
        var direct = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"..\LocalLow\feimo\AstralParty_CN\com.unity.addressables\AssetBundles");
        // The trailing separator stops a sibling folder whose name merely starts with the same
        // text from matching.
        if (path.StartsWith(Path.GetFullPath(direct) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return true;
        const string suffix = @"\AstralParty_CN_Data\com.unity.addressables\AssetBundles\";
        var i = path.IndexOf(suffix, StringComparison.OrdinalIgnoreCase);
        // The check i > 0 needs a non-empty root before the suffix. For
        // D:\Game\AstralParty_CN_Data\com.unity.addressables\AssetBundles\x\__data, path[..i] is
        // D:\Game, and that folder must hold the executable.
        return i > 0 && File.Exists(Path.Combine(path[..i], "AstralParty_CN.exe"));
    }
    public static bool IsGameRunning()
    {
        foreach (var name in Names)
        {
            var processes = Process.GetProcessesByName(name);
            // The finally block disposes every Process handle, including on the early return.
            try { if (processes.Length != 0) return true; }
            finally { foreach (var process in processes) process.Dispose(); }
        }
        return false;
    }
    public static bool HasSteam
    {
        get
        {
            // A missing key gives null through ?., and a non-string value fails the as cast, so
            // both end as false.
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
            var path = key?.GetValue("SteamExe") as string;
            return path != null && File.Exists(path);
        }
    }
    public static void LaunchGame()
    {
        if (!HasSteam)
            throw new InvalidOperationException("未找到Steam，请先打开Steam，或自行启动游戏。");
        Process.Start(new ProcessStartInfo(SteamLaunchUri) { UseShellExecute = true });
    }
    static string StartupPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "柚子星趴助手.lnk");
    public static string EntryExecutable
    {
        get
        {
            var current = new DirectoryInfo(AppContext.BaseDirectory);
            // At a drive root Parent is null, so the current folder stands in.
            var parent = current.Parent?.FullName ?? current.FullName;
            var launcher = Path.Combine(parent, "启动柚子星趴助手.exe");
            return current.Name == "程序文件" && File.Exists(launcher)
                ? launcher
                : Environment.ProcessPath ?? throw new InvalidOperationException("无法取得助手路径");
        }
    }
    static string LegacyStartupPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "星引擎筹码助手.lnk");
    public static bool StartupEnabled => File.Exists(StartupPath)
        || File.Exists(LegacyStartupPath);

    public static void SetStartup(bool enabled)
    {
        if (!enabled)
        {
            if (File.Exists(StartupPath)) File.Delete(StartupPath);
            if (File.Exists(LegacyStartupPath)) File.Delete(LegacyStartupPath);
            return;
        }

        // Resolving the target first lets a missing path throw before any COM object is created.
        var exe = EntryExecutable;
        object? shell = null, shortcut = null;
        try
        {
            shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")
                ?? throw new InvalidOperationException("无法创建启动快捷方式"));
            dynamic script = shell!;
            shortcut = script.CreateShortcut(StartupPath);
            dynamic link = shortcut!;
            link.TargetPath = exe;
            link.Arguments = "--watch";
            link.WorkingDirectory = Path.GetDirectoryName(exe);
            link.Description = "检测到游戏启动后显示筹码推荐小窗";
            link.IconLocation = exe + ",0";
            link.Save();
            // Deleting the old-named shortcut only after Save leaves exactly one shortcut under
            // the current name.
            if (File.Exists(LegacyStartupPath)) File.Delete(LegacyStartupPath);
        }
        finally
        {
            // The shortcut is released before the shell that created it, and each is fully
            // released even if a step above threw.
            if (shortcut != null && Marshal.IsComObject(shortcut)) Marshal.FinalReleaseComObject(shortcut);
            if (shell != null && Marshal.IsComObject(shell)) Marshal.FinalReleaseComObject(shell);
        }
    }
}
