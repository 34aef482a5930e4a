/*
 * Game location and module install: the portable and module-update self-tests as Main runs them,
 * the --install-game-module path on a copy of the stand-in game (stubs/game), the refusals of
 * InstallPayload, and the branches those runs do not take. Each test that uses the settings folder
 * gets a fresh one.
 */
using System.Security.Cryptography;

namespace AstralAssistant.Tests;

public class ModuleInstallTests
{
    /// <summary>
    /// Convert.ToHexString gives uppercase hex, which is the form the descriptor hashes are
    /// compared in.
    /// </summary>
    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    [Fact]
    public void PortableSelfTestPasses() => TestEnvironment.SelfTestPasses(PortableSelfTest.Run);

    [Fact]
    public void ModuleUpdateSelfTestPasses() => TestEnvironment.SelfTestPasses(ModuleUpdateSelfTest.Run);

    /// <summary>A copy of the stand-in game, so the committed original bundle is never changed.</summary>
    private static GameInstallation StandInGame()
    {
        // The copy keeps the source's subfolders, under a fresh temp folder for each call.
        var folder = Path.Combine(TestEnvironment.TempFolder(), "Astral Party");
        var source = Path.Combine(TestEnvironment.RepositoryRoot(), "stubs", "game");
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            var copy = Path.Combine(folder, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }
        return new GameInstallation(Path.Combine(folder, "AstralParty_CN.exe"), "test");
    }

    [Fact]
    public void InstallPutsTheEmbeddedModuleIntoTheSavedGame()
    {
        // Install takes no arguments and reads the game path from the saved preferences. The path
        // is saved into a fresh settings folder first.
        TestEnvironment.UseFreshSettingsFolder();
        var game = StandInGame();
        new InstallationPreferences { GameExecutablePath = game.ExecutablePath, SetupCompleted = true }.Save();
        var descriptor = ModuleDescriptor.Load();
        var target = Path.Combine(game.DirectoryPath, descriptor.CacheRelativePath);
        // The bytes are captured before installing, so the backup can be compared with them
        // afterwards.
        var original = File.ReadAllBytes(target);

        var status = GameModuleInstaller.Install();

        Assert.Contains(descriptor.VersionLabel, status);
        // After the install, the target hashes to the patched module. The original is kept under
        // the settings folder, named by its own hash, and the manifest lists the target.
        Assert.Equal(descriptor.PatchedBundleSha256, Hash(File.ReadAllBytes(target)));
        Assert.Equal(original, File.ReadAllBytes(Path.Combine(SettingsStore.DirectoryPath, "AnimationBackups", descriptor.OriginalBundleSha256 + ".bundle")));
        Assert.Contains(target, File.ReadAllText(AnimationInstallation.ManifestPath));
    }

    [Fact]
    public void NothingToInstallOrUpdateWithoutAGame()
    {
        TestEnvironment.UseFreshSettingsFolder();
        // With no game saved, UpdateCurrent returns a status text, while Install throws.
        Assert.Equal("尚未接入游戏模块", GameModuleInstaller.UpdateCurrent(false));
        Assert.Throws<InvalidOperationException>(() => GameModuleInstaller.Install());
    }

    [Fact]
    public void InstallPayloadRefusesUnsafeInstalls()
    {
        var folder = TestEnvironment.TempFolder();
        string target = Path.Combine(folder, "__data"), state = Path.Combine(folder, "state");
        byte[] original = "original"u8.ToArray(), payload = "patched"u8.ToArray();
        // The arguments are the target, the state folder, the payload, the expected original and
        // patched hashes, and the probe for whether the game is running.
        void Install(Func<bool> running, byte[]? bytes = null) =>
            GameModuleInstaller.InstallPayload(target, state, bytes ?? payload, Hash(original), Hash(payload), running);
        // A refusal counts only if it throws InvalidOperationException, leaves the target's
        // content as expected and leaves no ".astral-pending" file behind.
        bool Refused(Action install, string expected)
        {
            var refused = Record.Exception(install) is InvalidOperationException;
            return refused && File.ReadAllText(target) == expected && !File.Exists(target + ".astral-pending");
        }

        File.WriteAllBytes(target, original);
        Assert.True(Refused(() => Install(() => true), "original"), "running game");
        Assert.True(Refused(() => Install(() => false, original), "original"), "payload that is not the patched module");
        var checks = 0;
        // The running probe turns true from its third call onward. The earlier checks pass and the
        // game appears mid-write, so the install must still leave the original untouched.
        Assert.True(Refused(() => Install(() => ++checks >= 3), "original"), "game started while the payload was written");
        // This content matches neither hash.
        File.WriteAllText(target, "new game version");
        Assert.True(Refused(() => Install(() => false), "new game version"), "unknown game version");
        // A patched bundle without the original's backup could never be restored.
        File.WriteAllBytes(target, payload);
        Directory.Delete(Path.Combine(state, "AnimationBackups"), true);
        Assert.True(Refused(() => Install(() => false), "patched"), "missing backup");
        // A successful install from the original writes a backup.
        File.WriteAllBytes(target, original);
        Install(() => false);
        // The backup is then replaced with other bytes. The next install from the original is
        // refused because the backup no longer matches the original hash.
        File.WriteAllText(Path.Combine(state, "AnimationBackups", Hash(original) + ".bundle"), "corrupt backup");
        File.WriteAllBytes(target, original);
        Assert.True(Refused(() => Install(() => false), "original"), "corrupt backup");
    }
}
