/*
 * App updates: the app-update self-test as Main runs it, and AppUpdateInstaller.Run applying a
 * job that WriteJob wrote to a temp install, once through and once with a copy that fails.
 */
using System.Diagnostics;
using System.Text.Json;

namespace AstralAssistant.Tests;

public class AppUpdateTests
{
    [Fact]
    public void AppUpdateSelfTestPasses() => TestEnvironment.SelfTestPasses(AppUpdateSelfTest.Run);

    /// <summary>
    /// A package and an install in a temp folder, and a job whose old process has already exited.
    /// The new assistant is a script that leaves a marker, so its start can be seen.
    /// </summary>
    private static (string Install, string Job) Fixture(Action<string, string> arrange)
    {
        var root = TestEnvironment.TempFolder();
        string package = Path.Combine(root, "work", "package"), install = Path.Combine(root, "install");
        string newExe = Path.Combine(package, "程序文件", "AstralAssistant.exe"), oldExe = Path.Combine(install, "程序文件", "AstralAssistant.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(newExe)!);
        Directory.CreateDirectory(Path.GetDirectoryName(oldExe)!);
        File.WriteAllText(newExe, "#!/bin/sh\ntouch \"$(dirname \"$0\")/started\"\n");
        File.SetUnixFileMode(newExe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        File.WriteAllText(oldExe, "old assistant");
        File.WriteAllText(Path.Combine(install, "程序文件", "settings.txt"), "kept");
        arrange(package, install);
        var job = AppUpdateInstaller.WriteJob(new PreparedAppUpdate(Path.Combine(root, "work"), package), install);
        using var exited = Process.Start("true")!;
        exited.WaitForExit();
        var written = JsonSerializer.Deserialize<AppUpdateInstaller.Job>(File.ReadAllText(job))!;
        File.WriteAllText(job, JsonSerializer.Serialize(written with { ProcessId = exited.Id }));
        return (install, job);
    }

    [Fact]
    public void RunReplacesTheInstallAndStartsIt()
    {
        var (install, job) = Fixture((package, _) => File.WriteAllText(Path.Combine(package, "程序文件", "a.txt"), "new"));
        Assert.Equal(0, AppUpdateInstaller.Run(job));
        Assert.StartsWith("#!/bin/sh", File.ReadAllText(Path.Combine(install, "程序文件", "AstralAssistant.exe")));
        Assert.Equal("new", File.ReadAllText(Path.Combine(install, "程序文件", "a.txt")));
        Assert.Equal("kept", File.ReadAllText(Path.Combine(install, "程序文件", "settings.txt")));
        Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(install, "程序文件", "started")), 5000));
    }

    [Fact]
    public void RunRollsBackWhenACopyFails()
    {
        // The install holds a folder where the package has a file, so that copy fails after the
        // executable (sorted first) was already replaced.
        var (install, job) = Fixture((package, target) =>
        {
            File.WriteAllText(Path.Combine(package, "程序文件", "z.dat"), "new");
            File.WriteAllText(Path.Combine(package, "程序文件", "b.txt"), "new");
            Directory.CreateDirectory(Path.Combine(target, "程序文件", "z.dat"));
        });
        Assert.Equal(1, AppUpdateInstaller.Run(job));
        Assert.Equal("old assistant", File.ReadAllText(Path.Combine(install, "程序文件", "AstralAssistant.exe")));
        Assert.False(File.Exists(Path.Combine(install, "程序文件", "b.txt")));
        Assert.False(File.Exists(Path.Combine(install, "程序文件", "started")));
    }
}
