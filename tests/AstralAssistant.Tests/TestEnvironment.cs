/*
 * Shared test setup. Before any test runs, the assistant's settings folder (under the XDG data
 * folder on this machine) is pointed at a fresh temp folder, so no test reads or writes the user's
 * real state. SelfTestPasses runs a command-line self-test as Main does, with --output in a temp
 * folder, and asserts that it returns 0 and reports passed: true.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace AstralAssistant.Tests;

internal static class TestEnvironment
{
    [ModuleInitializer]
    internal static void IsolateSettings() => UseFreshSettingsFolder();

    internal static string UseFreshSettingsFolder()
    {
        var folder = TempFolder();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        return folder;
    }

    internal static string TempFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "AstralTests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>The checkout's root, found above the test binaries by its solution file.</summary>
    internal static string RepositoryRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (directory is not null && !File.Exists(Path.Combine(directory.FullName, "AstralAssistant.slnx"))) directory = directory.Parent;
        return directory?.FullName ?? throw new DirectoryNotFoundException("AstralAssistant.slnx");
    }

    internal static void SelfTestPasses(Func<string[], int> run)
    {
        var output = Path.Combine(TempFolder(), "report.json");
        var code = run(new[] { "--output", output });
        var report = File.Exists(output) ? File.ReadAllText(output) : "no report";
        Assert.True(code == 0, report);
        Assert.True(JsonDocument.Parse(report).RootElement.GetProperty("passed").GetBoolean(), report);
    }
}
