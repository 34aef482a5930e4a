/*
 * Restoring the game module: AnimationInstallation.RestoreVerifiedFiles on temp files puts the
 * exact backup back, and refuses while the game runs, when the game file changed or when the
 * backup no longer matches.
 */
using System.Security.Cryptography;

namespace AstralAssistant.Tests;

public class RestoreTests
{
    [Fact]
    public void RestorePutsTheExactBackupBackOnlyWhenSafe()
    {
        var folder = TestEnvironment.TempFolder();
        string target = Path.Combine(folder, "__data"), backup = Path.Combine(folder, "backup.bundle");
        File.WriteAllText(target, "patched");
        File.WriteAllText(backup, "original");
        string Hash(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));
        var record = new AnimationInstallation { Format = 1, TargetPath = target, BackupPath = backup, OriginalSha256 = Hash(backup), PatchedSha256 = Hash(target) };

        Assert.Throws<InvalidOperationException>(() => record.RestoreVerifiedFiles(() => true));
        Assert.Equal("patched", File.ReadAllText(target));
        record.RestoreVerifiedFiles(() => false);
        Assert.Equal("original", File.ReadAllText(target));
        File.WriteAllText(target, "game update");
        Assert.Throws<InvalidOperationException>(() => record.RestoreVerifiedFiles(() => false));
        Assert.Equal("game update", File.ReadAllText(target));
        File.WriteAllText(target, "patched");
        File.WriteAllText(backup, "corrupted");
        Assert.Throws<InvalidOperationException>(() => record.RestoreVerifiedFiles(() => false));
        Assert.Equal("patched", File.ReadAllText(target));
    }
}
