/*
 * Applies a downloaded app update. ExtractPackage unpacks the verified archive, refusing entries
 * that would land outside the destination, and finds the package root that holds
 * 程序文件/AstralAssistant.exe. HealthCheck starts the new executable with
 * --app-update-health-check and waits a bounded time for CheckHealth, which runs inside it and
 * checks its version and embedded resources. WriteJob records what to replace for Run, which the
 * new executable runs with --apply-app-update: it waits for the old assistant to exit, copies the
 * package over the install with a backup of every replaced file, puts the backup back if a copy
 * fails, and then starts the installed assistant, updated or as it was.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;

namespace AstralAssistant;

public static class AppUpdateInstaller
{
    public const string ProgramFolder = "程序文件";
    public const string ExecutableName = "AstralAssistant.exe";

    internal sealed record Job(string PackageRoot, string TargetRoot, int ProcessId, string WorkDirectory);

    public static string ExtractPackage(string archive, string destination, CancellationToken token)
    {
        var root = Path.GetFullPath(destination) + Path.DirectorySeparatorChar;
        Directory.CreateDirectory(root);
        using (var zip = ZipFile.OpenRead(archive))
        {
            foreach (var entry in zip.Entries)
            {
                token.ThrowIfCancellationRequested();
                var path = Path.GetFullPath(Path.Combine(root, entry.FullName.Replace('\\', '/')));
                if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("安装包包含无效路径。");
                // Entries ending in a separator are folders.
                if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\')) { Directory.CreateDirectory(path); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                entry.ExtractToFile(path, false);
            }
        }
        // The program folder sits at the top of the archive or inside its single top folder.
        return new[] { Path.GetFullPath(destination) }.Concat(Directory.GetDirectories(root))
            .FirstOrDefault(d => File.Exists(Path.Combine(d, ProgramFolder, ExecutableName)))
            ?? throw new InvalidDataException("安装包缺少助手程序。");
    }

    /// <summary>The folder above 程序文件 when the assistant runs from one, else its own folder.</summary>
    public static string CurrentInstallRoot()
    {
        var current = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        return current.Name == ProgramFolder && current.Parent is not null ? current.Parent.FullName : current.FullName;
    }

    public static string WriteJob(PreparedAppUpdate prepared, string target)
    {
        var path = Path.Combine(prepared.WorkDirectory, "update-job.json");
        File.WriteAllText(path, JsonSerializer.Serialize(new Job(prepared.PackageRoot, target, Environment.ProcessId, prepared.WorkDirectory)));
        return path;
    }

    /// <summary>True only when the new executable exits with 0 within a minute.</summary>
    public static bool HealthCheck(string packageRoot, string version)
    {
        using var process = Process.Start(new ProcessStartInfo(Path.Combine(packageRoot, ProgramFolder, ExecutableName))
        {
            UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = packageRoot,
            ArgumentList = { "--app-update-health-check", version }
        });
        if (process is null) return false;
        if (process.WaitForExit(TimeSpan.FromMinutes(1))) return process.ExitCode == 0;
        try { process.Kill(); } catch (InvalidOperationException) { }
        return false;
    }

    /// <summary>
    /// Runs inside the new executable: its version must be the announced one, and every embedded
    /// resource must load.
    /// </summary>
    public static int CheckHealth(string[] args)
    {
        try
        {
            var expected = args.SkipWhile(a => a != "--app-update-health-check").Skip(1).FirstOrDefault();
            if (expected is not null && expected != AppUpdateService.CurrentVersion) return 1;
            Dataset.LoadEmbedded();
            ModuleDescriptor.Load();
            GameModuleUpdates.Embedded();
            using var data = new DataUpdateService();
            return 0;
        }
        catch (Exception ex) { SettingsStore.Log(ex); return 1; }
    }

    public static int Run(string jobPath)
    {
        Job job;
        try
        {
            job = JsonSerializer.Deserialize<Job>(File.ReadAllText(jobPath)) ?? throw new InvalidDataException("更新任务无效。");
            WaitForExit(job.ProcessId);
        }
        catch (Exception ex) { SettingsStore.Log(ex); return 1; }
        var code = 0;
        try { Replace(job.PackageRoot, job.TargetRoot, Path.Combine(job.WorkDirectory, "rollback")); }
        catch (Exception ex) { SettingsStore.Log(ex); code = 1; }
        // The assistant comes back either way: updated, or as it was after the rollback.
        try
        {
            var installed = Path.Combine(job.TargetRoot, ProgramFolder, ExecutableName);
            using var started = Process.Start(new ProcessStartInfo(File.Exists(installed) ? installed : Path.Combine(job.TargetRoot, ExecutableName))
            {
                UseShellExecute = false, WorkingDirectory = job.TargetRoot
            });
        }
        catch (Exception ex) { SettingsStore.Log(ex); code = 1; }
        return code;
    }

    /// <summary>The old assistant exits right after starting the update; it gets two minutes.</summary>
    private static void WaitForExit(int processId)
    {
        try
        {
            using var old = Process.GetProcessById(processId);
            if (!old.WaitForExit(TimeSpan.FromMinutes(2))) throw new TimeoutException("旧版助手没有退出，更新已取消。");
        }
        catch (ArgumentException) { }
    }

    /// <summary>
    /// Every file of the package replaces its twin in the install. Replaced files are first copied
    /// to the rollback folder, and on any failure they return and the new files are removed.
    /// </summary>
    private static void Replace(string package, string target, string rollback)
    {
        var replaced = new List<string>();
        var created = new List<string>();
        try
        {
            foreach (var file in Directory.GetFiles(package, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
            {
                var relative = Path.GetRelativePath(package, file);
                var destination = Path.Combine(target, relative);
                if (File.Exists(destination))
                {
                    var saved = Path.Combine(rollback, relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(saved)!);
                    File.Copy(destination, saved, true);
                    replaced.Add(relative);
                }
                else created.Add(relative);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                File.Copy(file, destination, true);
            }
        }
        catch
        {
            foreach (var relative in replaced) File.Copy(Path.Combine(rollback, relative), Path.Combine(target, relative), true);
            foreach (var relative in created) if (File.Exists(Path.Combine(target, relative))) File.Delete(Path.Combine(target, relative));
            throw;
        }
    }
}
