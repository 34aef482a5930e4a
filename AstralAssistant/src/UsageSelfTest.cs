/*
 * Checks the anonymous usage report against an in-memory HTTP handler and a throwaway state
 * folder: nothing is sent while the setting is off, each enabled tick posts one report with the
 * kept install id, the version and the game state and nothing else, the id survives a restart,
 * and a failing endpoint never throws. The JSON report goes to the path after "--output", or
 * beside the executable; 0 means passed.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace AstralAssistant;

public static class UsageSelfTest
{
    public static int Run(string[] args)
    {
        var output = args.SkipWhile(a => a != "--output").Skip(1).FirstOrDefault()
            ?? Path.Combine(AppContext.BaseDirectory, "usage_verification.json");
        var state = Path.Combine(Path.GetTempPath(), "AstralUsageTest-" + Guid.NewGuid().ToString("N"));
        var assertions = 0;
        void Check(bool condition, string message) { assertions++; if (!condition) throw new InvalidOperationException(message); }
        try
        {
            var handler = new Handler();
            using var http = new HttpClient(handler);
            var endpoint = new Uri("https://test.invalid/usage");
            using (var usage = new UsageMetrics(http, endpoint, state))
            {
                usage.TickAsync(false, true).GetAwaiter().GetResult();
                Check(handler.Reports.Count == 0 && !Directory.Exists(state), "Disabled usage sends and stores nothing");
                usage.TickAsync(true, true).GetAwaiter().GetResult();
                usage.TickAsync(true, false).GetAwaiter().GetResult();
            }
            Check(handler.Reports.Count == 2, "Each enabled tick sends one report");
            var first = handler.Reports[0].RootElement;
            var id = first.GetProperty("installId").GetString()!;
            Check(Guid.TryParseExact(id, "N", out _) && first.GetProperty("version").GetString() == AppUpdateService.CurrentVersion
                && first.GetProperty("gameRunning").GetBoolean() && first.EnumerateObject().Count() == 3, "A report holds only the install id, version and game state");
            Check(handler.Reports[1].RootElement.GetProperty("installId").GetString() == id && !handler.Reports[1].RootElement.GetProperty("gameRunning").GetBoolean(),
                "Reports keep one install id");
            handler.Offline = true;
            using (var restarted = new UsageMetrics(http, endpoint, state))
            {
                // Must complete without throwing although every request fails.
                restarted.TickAsync(true, true).GetAwaiter().GetResult();
                handler.Offline = false;
                restarted.TickAsync(true, true).GetAwaiter().GetResult();
            }
            Check(handler.Reports.Count == 3 && handler.Reports[2].RootElement.GetProperty("installId").GetString() == id,
                "Failures are absorbed and the install id survives a restart");
            File.WriteAllText(output, JsonSerializer.Serialize(new { passed = true, assertions, anonymous = true, disabledSendsNothing = true }, new JsonSerializerOptions { WriteIndented = true }));
            return 0;
        }
        catch (Exception ex) { File.WriteAllText(output, JsonSerializer.Serialize(new { passed = false, assertions, error = ex.ToString() }, new JsonSerializerOptions { WriteIndented = true })); return 1; }
        finally { try { if (Directory.Exists(state)) Directory.Delete(state, true); } catch { } }
    }

    /// <summary>Keeps the JSON body of every report it accepts; offline, it fails every request.</summary>
    private sealed class Handler : HttpMessageHandler
    {
        public bool Offline;
        public readonly List<JsonDocument> Reports = new();
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            if (Offline) throw new HttpRequestException("offline fixture");
            Reports.Add(JsonDocument.Parse(await request.Content!.ReadAsStringAsync(token)));
            return new HttpResponseMessage(HttpStatusCode.NoContent);
        }
    }
}
