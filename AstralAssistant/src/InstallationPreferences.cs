/*
 * The game setup the user chose: the client executable and whether setup has been completed once.
 * Stored as JSON beside the settings; a missing or unreadable file gives the defaults.
 */
using System.Text.Json;

namespace AstralAssistant;

public sealed class InstallationPreferences
{
    public string? GameExecutablePath { get; set; }
    public bool SetupCompleted { get; set; }

    public static string FilePath => Path.Combine(SettingsStore.DirectoryPath, "installation.json");

    public static InstallationPreferences Load()
    {
        try { return JsonSerializer.Deserialize<InstallationPreferences>(File.ReadAllText(FilePath)) ?? new(); }
        catch { return new(); }
    }

    public void Save()
    {
        Directory.CreateDirectory(SettingsStore.DirectoryPath);
        // Written beside the real file and moved over it, as SettingsStore does.
        File.WriteAllText(FilePath + ".tmp", JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(FilePath + ".tmp", FilePath, true);
    }
}
