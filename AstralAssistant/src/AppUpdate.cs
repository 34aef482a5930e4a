/*
 * Checks a signed release notice for a newer app version and, on request, downloads, verifies and
 * unpacks the matching package into a fresh work folder. CheckAsync fetches the manifest bytes
 * with a size cap, checks the RSA signature and fields, and compares versions against the running
 * one. It hands back the raw signed bytes with the parsed release. PrepareAsync re-verifies those
 * bytes, streams the zip with idle timeouts and throttled progress, then checks its length and
 * SHA-256. Only after that does it rename and extract the archive. The service shares one
 * HttpClient, which it disposes only if it created it.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace AstralAssistant;

public sealed record AvailableAppUpdate(AppRelease Release, byte[] SignedManifest);
public sealed record AppUpdateCheck(AvailableAppUpdate? Update, string Message);
public sealed record PreparedAppUpdate(string WorkDirectory, string PackageRoot);
public sealed record AppDownloadProgress(AppUpdatePhase Phase, long BytesReceived, long TotalBytes, double BytesPerSecond = 0);

public sealed class AppUpdateService : IDisposable
{
    public const string FeedUrl = "https://updates.example/assistant-data/app-release.json";
    /// <summary>
    /// 200 MiB, or 209,715,200 bytes; the manifest's Bytes must lie in 1..this, which also bounds
    /// how much PrepareAsync will ever write.
    /// </summary>
    internal const long MaximumArchiveBytes = 200L * 1024 * 1024;
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };
    private readonly HttpClient http;
    private readonly bool ownsClient;
    private readonly string root, key, current;
    private readonly Uri feed;

    /// <summary>
    /// ToString(3) gives major.minor.build, matching the three-part versions the manifest must
    /// carry.
    /// </summary>
    public static string CurrentVersion => Assembly.GetExecutingAssembly().GetName().Version!.ToString(3);
    public static string UpdatesRoot => Path.Combine(SettingsStore.DirectoryPath, "AppUpdates");

    internal static string PublicKey()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("data_update_public.pem")!;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Each null argument falls back to the production default, so callers can substitute any of
    /// them independently.
    /// </summary>
    public AppUpdateService(HttpClient? client = null, string? cacheRoot = null, string? publicKey = null,
        Uri? feedUri = null, string? currentVersion = null)
    {
        ownsClient = client is null;
        http = client ?? new HttpClient { Timeout = TimeSpan.FromMinutes(20) };
        root = cacheRoot ?? UpdatesRoot;
        key = publicKey ?? PublicKey();
        feed = feedUri ?? new Uri(FeedUrl);
        current = currentVersion ?? CurrentVersion;
    }

    internal sealed record Envelope(string Payload, string Signature);

    /// <summary>
    /// The order matters: cap the size, parse the envelope, verify the signature over the decoded
    /// payload bytes, and only then deserialize and check the release. Bad base64 surfaces as
    /// FormatException.
    /// </summary>
    internal static AppRelease VerifyManifest(byte[] bytes, string publicKey)
    {
        if (bytes.Length > 65536) throw new InvalidDataException("版本清单过大。");
        var envelope = JsonSerializer.Deserialize<Envelope>(bytes, Options)
            ?? throw new InvalidDataException("版本清单无效。");
        byte[] payload = Convert.FromBase64String(envelope.Payload);
        using RSA rsa = RSA.Create(); rsa.ImportFromPem(publicKey);
        if (!rsa.VerifyData(payload, Convert.FromBase64String(envelope.Signature),
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            throw new InvalidDataException("助手更新签名校验失败。");
        AppRelease r = JsonSerializer.Deserialize<AppRelease>(payload, Options)
            ?? throw new InvalidDataException("版本信息无效。");
        // For Version "1.2.3" the File must be exactly "astral-assistant-1.2.3-win-x64.zip". Each
        // part allows 0 or up to four digits with no leading zero, so "01.2.3" fails. This pins
        // the file name later appended to the download URL.
        if (r.Format != "astral-assistant-app-v1" || r.Version is null
            || !Regex.IsMatch(r.Version, "^(0|[1-9]\\d{0,3})\\.(0|[1-9]\\d{0,3})\\.(0|[1-9]\\d{0,3})$")
            || r.File != "astral-assistant-" + r.Version + "-win-x64.zip"
            || r.Sha256 is null || !Regex.IsMatch(r.Sha256, @"\A[0-9a-fA-F]{64}\z")
            || r.Bytes is < 1 or > MaximumArchiveBytes
            || r.Notes is null || r.Notes.Length > 4000
            || r.UpdaterProtocol != 1
            || !DateTimeOffset.TryParse(r.PublishedUtc, CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            throw new InvalidDataException("助手更新信息校验失败。");
        return r;
    }

    private async Task<byte[]> ReadManifest(CancellationToken token)
    {
        // Reading headers first lets a declared oversized body be refused before any of it is
        // buffered.
        using var response = await http.GetAsync(feed, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        if (response.Content.Headers.ContentLength is > 65536)
            throw new InvalidDataException("版本清单过大。");
        await using var input = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
        using var output = new MemoryStream();
        byte[] buffer = new byte[8192];
        int n;
        while ((n = await input.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
        {
            // Content-Length may be missing, so the 64 KiB cap is enforced again on the bytes
            // actually received.
            if (output.Length + n > 65536) throw new InvalidDataException("版本清单过大。");
            output.Write(buffer, 0, n);
        }
        return output.ToArray();
    }

    public async Task<AppUpdateCheck> CheckAsync(CancellationToken token = default)
    {
        try
        {
            // The 15-second limit covers the whole fetch. Caller cancellation is also caught below
            // and reported as a message, so this method never throws for those cases.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            byte[] manifest = await ReadManifest(timeout.Token).ConfigureAwait(false);
            var release = VerifyManifest(manifest, key);
            // An equal version counts as current. Version compares numerically, so 1.2.10 is newer
            // than 1.2.9.
            if (Version.Parse(release.Version) <= Version.Parse(current))
                return new(null, "当前 " + current + " 已是最新版本。");
            // The raw signed bytes travel with the update so PrepareAsync can re-verify them
            // instead of relying on the parsed object.
            return new(new AvailableAppUpdate(release, manifest), "发现新版本 " + release.Version + "，点击即可更新。");
        }
        catch (OperationCanceledException) { return new(null, "暂时无法检查助手版本，可稍后重试。"); }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException or CryptographicException or FormatException or JsonException)
        {
            return new(null, "暂时无法检查助手版本，继续使用当前版本。");
        }
    }

    public async Task<PreparedAppUpdate> PrepareAsync(AvailableAppUpdate update,
        IProgress<AppDownloadProgress>? progress = null, CancellationToken token = default)
    {
        var release = VerifyManifest(update.SignedManifest, key);
        // Both the freshly verified release and the carried one must agree, and the version must
        // still be newer than the running one.
        if (release != update.Release || Version.Parse(release.Version) <= Version.Parse(current))
            throw new InvalidDataException("更新版本不符。");
        // A GUID suffix gives every attempt its own folder, so FileMode.CreateNew below cannot
        // collide with an earlier run.
        string work = Path.Combine(root, release.Version + "-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        string partial = Path.Combine(work, "download.zip.part"), archive = Path.Combine(work, "download.zip");
        using var networkTimeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        CancellationToken networkToken = networkTimeout.Token;
        try
        {
            Uri url = new(feed, "../downloads/" + release.File);
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.TryAddWithoutValidation("Sec-Purpose", "prefetch");
            progress?.Report(new(AppUpdatePhase.Connecting, 0, release.Bytes));
            // This 30-second limit covers connecting and receiving headers.
            networkTimeout.CancelAfter(TimeSpan.FromSeconds(30));
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, networkToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            // A declared length that differs is rejected at once. An absent length is allowed and
            // checked while reading.
            if (response.Content.Headers.ContentLength is { } declared && declared != release.Bytes)
                throw new InvalidDataException("安装包大小不符。");
            await using var input = await response.Content.ReadAsStreamAsync(networkToken).ConfigureAwait(false);
            await using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true))
            using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                byte[] buffer = new byte[65536]; long total = 0;
                var tick = Stopwatch.StartNew();
                var rateWatch = Stopwatch.StartNew();
                long rateStart = 0; double rate = 0;
                progress?.Report(new(AppUpdatePhase.Downloading, 0, release.Bytes));
                while (true)
                {
                    // The timer is re-armed before each read and disarmed after it. This makes it
                    // an idle timeout: a slow but steady download is not cut off, while a stall of
                    // 45 seconds is.
                    networkTimeout.CancelAfter(TimeSpan.FromSeconds(45));
                    int n = await input.ReadAsync(buffer, networkToken).ConfigureAwait(false);
                    networkTimeout.CancelAfter(Timeout.InfiniteTimeSpan);
                    if (n == 0) break;
                    total += n;
                    // Throwing before the write means the part file never grows beyond the
                    // declared size.
                    if (total > release.Bytes) throw new InvalidDataException("安装包超过声明大小。");
                    hash.AppendData(buffer, 0, n);
                    // The write uses the caller's token, so the network idle timer does not cover
                    // disk writes.
                    await output.WriteAsync(buffer.AsMemory(0, n), token).ConfigureAwait(false);
                    // Progress goes out at most every 150 ms, plus once for the final chunk. The
                    // speed is refreshed at most once a second: 3,000,000 bytes in 1.5 s gives
                    // 2,000,000 B/s. Until the first second passes, it stays 0.
                    if (tick.ElapsedMilliseconds >= 150 || total == release.Bytes)
                    {
                        if (rateWatch.ElapsedMilliseconds >= 1000)
                        {
                            rate = (total - rateStart) / rateWatch.Elapsed.TotalSeconds;
                            rateStart = total; rateWatch.Restart();
                        }
                        progress?.Report(new(AppUpdatePhase.Downloading, total, release.Bytes, rate));
                        tick.Restart();
                    }
                }
                progress?.Report(new(AppUpdatePhase.Verifying, total, release.Bytes));
                // An early end of stream leaves total short and fails here, even without a
                // Content-Length check.
                if (total != release.Bytes || !Convert.ToHexString(hash.GetHashAndReset())
                    .Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("安装包校验失败，请重试。");
            }
            // The rename happens only after verification, so download.zip always holds a checked
            // archive. The finally block removes the .part file on any failure.
            File.Move(partial, archive);
            // The signed manifest is stored beside the package in the work folder.
            await File.WriteAllBytesAsync(Path.Combine(work, "release.json"), update.SignedManifest, token).ConfigureAwait(false);
            // Extraction runs on the thread pool so the caller's thread stays free. Its result
            // becomes the PackageRoot.
            string package = await Task.Run(() => AppUpdateInstaller.ExtractPackage(
                archive, Path.Combine(work, "package"), token), token).ConfigureAwait(false);
            return new(work, package);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested && networkTimeout.IsCancellationRequested)
        {
            throw new IOException("下载连接超时，请重试。");
        }
        finally { if (File.Exists(partial)) File.Delete(partial); }
    }

    /// <summary>
    /// A client passed in by the caller is left for the caller to dispose.
    /// </summary>
    public void Dispose() { if (ownsClient) http.Dispose(); }
}
