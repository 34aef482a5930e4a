/*
 * Reads and checks the JSON manifest for an installed animation module, which records the replaced
 * game file, the backup of its unmodified content and SHA-256 hashes of both versions. Load
 * rejects a manifest whose format, paths or hash lengths are off, and Matches tells whether the
 * target still holds the patched content. RestoreVerifiedFiles copies the backup back only while
 * the game is closed, the backup still hashes to the original and the target still hashes to the
 * patched version. Restore also deletes the manifest, and only after the file restore has
 * succeeded.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
namespace AstralAssistant;
public sealed class AnimationInstallation
{
    public int Format { get; set; }
    public string TargetPath { get; set; } = "";
    public string BackupPath { get; set; } = "";
    public string OriginalSha256 { get; set; } = "";
    public string PatchedSha256 { get; set; } = "";
    public static string ManifestPath => Path.Combine(SettingsStore.DirectoryPath, "animation_installation.json");
    /// <summary>
    /// Convert.ToHexString yields uppercase hex, so every comparison against stored hashes ignores
    /// case.
    /// </summary>
    private static string Hash(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));
    public static AnimationInstallation? Load()
    {
        if (!File.Exists(ManifestPath)) return null;
        var record = JsonSerializer.Deserialize<AnimationInstallation>(File.ReadAllText(ManifestPath));
        // A manifest that deserializes to null also fails here, because null is not equal to 1.
        if (record?.Format != 1) throw new InvalidOperationException("动画模块的安装记录无效。");
        // The trailing separator keeps a sibling folder whose name merely begins with
        // "AnimationBackups" from passing the prefix check.
        var stateRoot = Path.GetFullPath(Path.Combine(SettingsStore.DirectoryPath, "AnimationBackups")) + Path.DirectorySeparatorChar;
        // A SHA-256 digest in hex is 64 characters long, so any other length means a damaged
        // record.
        if (!GameService.IsGameCachePath(record.TargetPath) || !Path.GetFullPath(record.BackupPath).StartsWith(stateRoot, StringComparison.OrdinalIgnoreCase)
            || record.OriginalSha256.Length != 64 || record.PatchedSha256.Length != 64)
            throw new InvalidOperationException("动画模块的文件位置无效。");
        return record;
    }
    public bool Matches() => File.Exists(TargetPath) && Hash(TargetPath).Equals(PatchedSha256, StringComparison.OrdinalIgnoreCase);
    public void Restore() { RestoreFiles(); File.Delete(ManifestPath); }
    public void RestoreFiles() => RestoreVerifiedFiles(GameService.IsGameRunning);
    internal void RestoreVerifiedFiles(Func<bool> gameRunning)
    {
        if (gameRunning()) throw new InvalidOperationException("请先退出游戏，再还原动画模块。");
        if (!File.Exists(BackupPath) || !Hash(BackupPath).Equals(OriginalSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("备份校验未通过，已保留现有游戏文件。");
        if (!File.Exists(TargetPath)) throw new InvalidOperationException("游戏缓存位置已变化，已保留备份。");
        var current = Hash(TargetPath);
        // A target that is already original needs no work, so a second restore returns quietly.
        if (current.Equals(OriginalSha256, StringComparison.OrdinalIgnoreCase)) return;
        if (!current.Equals(PatchedSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("游戏文件已更新，已保留新文件，不会用旧版本覆盖。");
        // The backup is copied to a file beside the target and then moved over it, so the target
        // is replaced in one step rather than being left half written.
        var temporary = TargetPath + ".astral-restore";
        File.Copy(BackupPath, temporary, true);
        File.Move(temporary, TargetPath, true);
    }
}
