/*
 * Installs the game module into a client's asset bundle. ResolveTarget finds the bundle through the
 * game's catalog, else at the descriptor's cache path, and accepts it only while it holds a known
 * original or patched bundle. InstallPayload replaces the bundle with a verified payload: it keeps
 * an exact backup of the original named by its hash, writes the payload beside the target first,
 * checks again and again that the game has not started, and records the installation only after
 * the target is replaced, putting the previous bytes back when the record cannot be written.
 * Install and UpdateCurrent choose the client and the module and return the status text.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace AstralAssistant;

public static class GameModuleInstaller
{
    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));
    private static bool Same(string left, string? right) => left.Equals(right, StringComparison.OrdinalIgnoreCase);

    public static string ResolveTarget(GameInstallation game, ModuleDescriptor descriptor, string? catalogDirectory = default)
    {
        var target = GameCatalog.Resolve(game, catalogDirectory) ?? Path.Combine(game.DirectoryPath, descriptor.CacheRelativePath);
        if (!File.Exists(target)) throw new InvalidOperationException("当前版本的游戏资源尚未下载，请先完成游戏更新，退出后再接入。");
        var current = Hash(File.ReadAllBytes(target));
        if (!Same(current, descriptor.OriginalBundleSha256) && !Same(current, descriptor.PatchedBundleSha256))
            throw new InvalidOperationException("游戏版本与游戏模块不匹配，已保留游戏文件。");
        return target;
    }

    public static void InstallPayload(string target, string stateDirectory, byte[] payload, string originalSha256,
        string patchedSha256, Func<bool> gameRunning, AnimationInstallation? installed = null)
    {
        void EnsureClosed() { if (gameRunning()) throw new InvalidOperationException("请先退出游戏，再接入游戏模块。"); }
        EnsureClosed();
        if (!Same(Hash(payload), patchedSha256)) throw new InvalidOperationException("游戏模块校验失败，未修改游戏文件。");
        if (!File.Exists(target)) throw new InvalidOperationException("游戏资源文件不存在。");
        var previous = File.ReadAllBytes(target);
        var current = Hash(previous);
        if (!Same(current, originalSha256) && !Same(current, patchedSha256) && (installed is null || !Same(current, installed.PatchedSha256)))
            throw new InvalidOperationException("游戏文件已更新，已保留新文件，不会用旧版本覆盖。");
        var backup = Path.Combine(stateDirectory, "AnimationBackups", originalSha256 + ".bundle");
        if (File.Exists(backup))
        {
            // An existing backup is never overwritten, and one that no longer matches stops the
            // install, since the game could not be restored from it.
            if (!Same(Hash(File.ReadAllBytes(backup)), originalSha256)) throw new InvalidOperationException("原始文件备份校验未通过，已保留现有游戏文件。");
        }
        else
        {
            if (!Same(current, originalSha256)) throw new InvalidOperationException("缺少原始游戏文件的备份，无法安全接入。");
            Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
            File.WriteAllBytes(backup + ".tmp", previous);
            File.Move(backup + ".tmp", backup);
        }
        EnsureClosed();
        var pending = target + ".astral-pending";
        try
        {
            File.WriteAllBytes(pending, payload);
            EnsureClosed();
            File.Move(pending, target, true);
            try
            {
                var manifest = Path.Combine(stateDirectory, "animation_installation.json");
                var record = new AnimationInstallation { Format = 1, TargetPath = target, BackupPath = backup, OriginalSha256 = originalSha256, PatchedSha256 = patchedSha256 };
                File.WriteAllText(manifest + ".tmp", JsonSerializer.Serialize(record, new JsonSerializerOptions { WriteIndented = true }));
                File.Move(manifest + ".tmp", manifest, true);
            }
            catch
            {
                // Without a record the module could not be restored, so the previous bytes return.
                File.WriteAllBytes(target, previous);
                throw;
            }
        }
        finally { if (File.Exists(pending)) File.Delete(pending); }
    }

    /// <summary>
    /// The given client, else the saved or first discovered one, receives the module that matches
    /// its current bundle.
    /// </summary>
    public static string Install(GameInstallation? game = null)
    {
        game ??= GameLocationService.Discover().FirstOrDefault() ?? throw new InvalidOperationException("没有找到游戏，请在游戏设置中选择 AstralParty_CN.exe。");
        var module = GameModuleUpdates.ForInstall(game);
        var target = ResolveTarget(game, module.Descriptor);
        return Apply(target, module, AnimationInstallation.Load());
    }

    /// <summary>
    /// Brings an installed module up to date with the module that matches the client now. Without
    /// an installation there is nothing to do; a current one is reinstalled only when forced.
    /// </summary>
    public static string UpdateCurrent(bool force)
    {
        var installed = AnimationInstallation.Load();
        if (installed is null) return "尚未接入游戏模块";
        var game = ClientAbove(installed.TargetPath) ?? throw new InvalidOperationException("找不到已接入的游戏，请在游戏设置中重新选择。");
        var module = GameModuleUpdates.ForInstall(game);
        var current = installed.Matches();
        if (current && !force && Same(installed.PatchedSha256, module.Descriptor.PatchedBundleSha256))
            return "游戏模块已是最新 · " + module.Descriptor.VersionLabel;
        return Apply(current ? installed.TargetPath : ResolveTarget(game, module.Descriptor), module, installed);
    }

    /// <summary>
    /// The bundle lies six folders below the client, so the walk stops after seven, as the setup
    /// check does.
    /// </summary>
    private static GameInstallation? ClientAbove(string target)
    {
        var directory = new DirectoryInfo(Path.GetDirectoryName(target)!);
        for (int depth = 0; directory is not null && depth < 7; depth++, directory = directory.Parent)
            if (GameLocationService.FromPath(Path.Combine(directory.FullName, GameLocationService.ExecutableName), "已接入") is { } game) return game;
        return null;
    }

    private static string Apply(string target, GameModulePackage module, AnimationInstallation? installed)
    {
        InstallPayload(target, SettingsStore.DirectoryPath, module.Payload, module.Descriptor.OriginalBundleSha256,
            module.Descriptor.PatchedBundleSha256, GameService.IsGameRunning, installed);
        return "游戏模块已接入 · " + module.Descriptor.VersionLabel + " · 重新启动游戏后生效";
    }
}
