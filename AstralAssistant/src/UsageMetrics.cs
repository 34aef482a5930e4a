/*
 * Sends the anonymous usage report: a random install id kept in the state folder, the app version
 * and whether the game is running. TickAsync posts one report while the setting is on and sends
 * nothing while it is off. It runs fire-and-forget, so it never throws; failures are logged.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace AstralAssistant;

public sealed class UsageMetrics : IDisposable
{
    public const string EndpointUrl = "https://updates.example/assistant-data/usage";
    private readonly HttpClient http; private readonly bool ownsClient; private readonly Uri endpoint; private readonly string directory;

    public UsageMetrics(HttpClient? client = null, Uri? endpoint = null, string? stateDirectory = null)
    {
        ownsClient = client is null; http = client ?? new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        this.endpoint = endpoint ?? new(EndpointUrl); directory = stateDirectory ?? SettingsStore.DirectoryPath;
    }

    /// <summary>The id is made on the first report and reused afterwards; it names no person or machine.</summary>
    private string InstallId()
    {
        var path = Path.Combine(directory, "usage_id.txt");
        if (File.Exists(path) && File.ReadAllText(path).Trim() is { Length: 32 } saved && Guid.TryParseExact(saved, "N", out _)) return saved;
        var id = Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(directory);
        File.WriteAllText(path, id);
        return id;
    }

    public async Task TickAsync(bool enabled, bool gameRunning)
    {
        if (!enabled) return;
        try
        {
            var report = JsonSerializer.Serialize(new { installId = InstallId(), version = AppUpdateService.CurrentVersion, gameRunning });
            using var response = await http.PostAsync(endpoint, new StringContent(report, Encoding.UTF8, "application/json")).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
        }
        catch (Exception ex) { SettingsStore.Log(ex); }
    }

    public void Dispose() { if (ownsClient) http.Dispose(); }
}
