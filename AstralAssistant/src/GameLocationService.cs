/*
 * Finds game clients on disk. Discover lists the saved choice first, then every client that the
 * Steam libraries hold: Steam's folders come from the registry and the usual install folders, each
 * library from steamapps/libraryfolders.vdf, and the game's folder from its app manifest's
 * installdir. FromPath accepts the executable or a folder and looks at most one folder below it,
 * because the client may sit in a subfolder of the install folder. ParseVdf reads Valve's
 * key-value text into nested dictionaries and rejects malformed text.
 */
using System.Text;
using Microsoft.Win32;

namespace AstralAssistant;

public static class GameLocationService
{
    public const string ExecutableName = "AstralParty_CN.exe";
    private const string AppManifest = "appmanifest_2622000.acf";

    public static List<GameInstallation> Discover()
    {
        var found = new List<GameInstallation>();
        var saved = InstallationPreferences.Load().GameExecutablePath;
        if (!string.IsNullOrWhiteSpace(saved) && FromPath(saved, "已保存") is { } preferred) found.Add(preferred);
        found.AddRange(DiscoverSteam(SteamRoots()));
        // The saved client may also be a Steam one, so each executable is listed once.
        return found.DistinctBy(g => Path.GetFullPath(g.ExecutablePath), StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static IEnumerable<string> SteamRoots()
    {
        var roots = new List<string?>();
        if (OperatingSystem.IsWindows())
        {
            try
            {
                using (var user = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam")) roots.Add(user?.GetValue("SteamPath") as string);
                using (var machine = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Valve\Steam")) roots.Add(machine?.GetValue("InstallPath") as string);
            }
            catch (Exception ex) { SettingsStore.Log(ex); }
        }
        foreach (var folder in new[] { Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles })
        {
            var programs = Environment.GetFolderPath(folder);
            if (programs.Length > 0) roots.Add(Path.Combine(programs, "Steam"));
        }
        return roots.Where(r => !string.IsNullOrWhiteSpace(r) && Directory.Exists(r)).Select(r => Path.GetFullPath(r!));
    }

    public static List<GameInstallation> DiscoverSteam(IEnumerable<string> roots)
    {
        var libraries = new List<string>();
        foreach (var root in roots)
        {
            libraries.Add(root);
            var folders = Path.Combine(root, "steamapps", "libraryfolders.vdf");
            if (!File.Exists(folders)) continue;
            try
            {
                // Current files map each library index to a block with a "path" key; older files
                // map the index straight to the path. Other top-level keys are not libraries.
                if (Child(ParseVdf(File.ReadAllText(folders)), "libraryfolders") is not Dictionary<string, object> list) continue;
                foreach (var (key, value) in list)
                {
                    if (!key.All(char.IsDigit)) continue;
                    if ((value as string ?? Child(value, "path") as string) is { Length: > 0 } path) libraries.Add(path);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException) { SettingsStore.Log(ex); }
        }
        var found = new List<GameInstallation>();
        foreach (var library in libraries.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var manifest = Path.Combine(library, "steamapps", AppManifest);
            if (!File.Exists(manifest)) continue;
            try
            {
                if (Child(Child(ParseVdf(File.ReadAllText(manifest)), "AppState"), "installdir") is string { Length: > 0 } folder
                    && FromPath(Path.Combine(library, "steamapps", "common", folder), "Steam") is { } game) found.Add(game);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException) { SettingsStore.Log(ex); }
        }
        return found;
    }

    /// <summary>
    /// The executable itself, or a folder holding it directly or in one of its subfolders. Deeper
    /// folders are not searched, so a disk or library root finds nothing.
    /// </summary>
    public static GameInstallation? FromPath(string path, string source)
    {
        try
        {
            if (File.Exists(path))
                return Path.GetFileName(path).Equals(ExecutableName, StringComparison.OrdinalIgnoreCase) ? new(Path.GetFullPath(path), source) : null;
            if (!Directory.Exists(path)) return null;
            var direct = Path.Combine(path, ExecutableName);
            if (File.Exists(direct)) return new(Path.GetFullPath(direct), source);
            foreach (var folder in Directory.EnumerateDirectories(path).Order(StringComparer.OrdinalIgnoreCase))
            {
                var nested = Path.Combine(folder, ExecutableName);
                if (File.Exists(nested)) return new(Path.GetFullPath(nested), source);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { SettingsStore.Log(ex); }
        return null;
    }

    private static object? Child(object? node, string key) =>
        node is Dictionary<string, object> map && map.TryGetValue(key, out var value) ? value : null;

    /// <summary>
    /// Each value is a quoted or bare string or a braced block of further pairs; keys ignore case.
    /// "//" starts a comment, and \\, \" \n and \t are the escapes inside quotes.
    /// </summary>
    public static Dictionary<string, object> ParseVdf(string text)
    {
        var position = 0;
        return Block(text, ref position, false);
    }

    private static Dictionary<string, object> Block(string text, ref int position, bool nested)
    {
        var map = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        while (true)
        {
            var key = Token(text, ref position, out var brace);
            if (key is null || brace == '}')
            {
                // The text may end only at the top level, and a closing brace only inside a block.
                if (nested == (key is null)) throw new InvalidDataException("VDF 括号不匹配。");
                return map;
            }
            var value = Token(text, ref position, out var open);
            if (brace == '{' || value is null || open == '}') throw new InvalidDataException("VDF 缺少键或值。");
            map[key] = open == '{' ? Block(text, ref position, true) : value;
        }
    }

    /// <summary>
    /// Returns the next string, or null at the end of the text. A brace comes back in brace (and as
    /// the text); a quoted string never counts as a brace.
    /// </summary>
    private static string? Token(string text, ref int position, out char brace)
    {
        brace = '\0';
        while (position < text.Length)
        {
            if (char.IsWhiteSpace(text[position])) { position++; continue; }
            if (text[position] == '/' && position + 1 < text.Length && text[position + 1] == '/')
            {
                while (position < text.Length && text[position] != '\n') position++;
                continue;
            }
            break;
        }
        if (position >= text.Length) return null;
        var c = text[position];
        if (c is '{' or '}') { position++; brace = c; return c.ToString(); }
        var value = new StringBuilder();
        if (c == '"')
        {
            position++;
            while (true)
            {
                if (position >= text.Length) throw new InvalidDataException("VDF 字符串没有结束。");
                c = text[position++];
                if (c == '"') return value.ToString();
                if (c == '\\' && position < text.Length)
                {
                    c = text[position++];
                    value.Append(c switch { 'n' => '\n', 't' => '\t', _ => c });
                }
                else value.Append(c);
            }
        }
        while (position < text.Length && !char.IsWhiteSpace(text[position]) && text[position] is not ('{' or '}' or '"')) value.Append(text[position++]);
        return value.ToString();
    }
}
