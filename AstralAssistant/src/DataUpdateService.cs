/*
 * Fetches a signed manifest for the recommendation data, checks its RSA signature and fields, and
 * downloads the gzip package it names, which must match the signed length and SHA-256 and load as
 * a Dataset before it reaches the cache. The raw signed manifest is kept as current.json beside
 * the one accepted package, so LoadCached can check both again offline. A signed manifest older
 * than the accepted one is refused, and an unchanged one downloads nothing. LoadBest picks the
 * newer of the cached and the embedded data.
 */
using System.Globalization;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace AstralAssistant;

public sealed class DataUpdateService : IDisposable
{
    public const string FeedUrl = "https://updates.example/assistant-data/recommendation-manifest.json";
    /// <summary>64 KiB, the cap on a manifest both while downloading and when read from the cache.</summary>
    private const int ManifestLimit = 64 * 1024;
    /// <summary>
    /// The same 64 MiB that Dataset.LoadGzip allows for the unpacked data also bounds the package.
    /// </summary>
    private const long PackageLimit = 64L << 20;
    internal sealed record Envelope(string Payload, string Signature);
    internal sealed record Metadata(string Format, string Revision, string PublishedUtc, string DataFile, string Sha256, long Bytes, string Snapshot);
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };
    private readonly HttpClient http; private readonly bool ownsClient; private readonly string root; private readonly Uri feed; private readonly Action<Exception> log;
    private readonly RSA verifier = RSA.Create();

    public DataUpdateService(HttpClient? client = null, string? cacheRoot = null, string? publicKey = null, Uri? feed = null, Action<Exception>? log = null)
    {
        ownsClient = client is null; http = client ?? new HttpClient { Timeout = TimeSpan.FromSeconds(75) };
        root = cacheRoot ?? Path.Combine(SettingsStore.DirectoryPath, "data"); this.feed = feed ?? new(FeedUrl); this.log = log ?? SettingsStore.Log;
        if (publicKey is null)
        {
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("data_update_public.pem") ?? throw new InvalidDataException("缺少数据签名信息。");
            using var reader = new StreamReader(stream);
            publicKey = reader.ReadToEnd();
        }
        verifier.ImportFromPem(publicKey);
    }

    private string ManifestPath => Path.Combine(root, "current.json");

    private static DateTimeOffset Date(string text) => DateTimeOffset.Parse(text, CultureInfo.InvariantCulture);

    /// <summary>
    /// Size first, then the signature over the decoded payload, and only then the fields. The data
    /// file must be named by its own hash, so it can never leave the cache folder.
    /// </summary>
    internal Metadata Verify(byte[] bytes)
    {
        if (bytes.Length > ManifestLimit) throw new InvalidDataException("数据清单过大。");
        var envelope = JsonSerializer.Deserialize<Envelope>(bytes, Options) ?? throw new InvalidDataException("数据清单无效。");
        var payload = Convert.FromBase64String(envelope.Payload);
        if (!verifier.VerifyData(payload, Convert.FromBase64String(envelope.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            throw new InvalidDataException("数据签名校验失败。");
        var info = JsonSerializer.Deserialize<Metadata>(payload, Options) ?? throw new InvalidDataException("数据信息无效。");
        if (info.Format != "astral-assistant-data-v1" || info.Sha256 is not { Length: 64 } || !info.Sha256.All(Uri.IsHexDigit)
            || info.DataFile != "recommendation-" + info.Sha256.ToLowerInvariant() + ".json.gz" || info.Bytes is < 1 or > PackageLimit
            || info.Snapshot is null || !DateTimeOffset.TryParse(info.Snapshot, CultureInfo.InvariantCulture, DateTimeStyles.None, out _)
            || !DateTimeOffset.TryParse(info.PublishedUtc, CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            throw new InvalidDataException("数据信息校验失败。");
        return info;
    }

    private Metadata? CachedMetadata()
    {
        try { return File.Exists(ManifestPath) ? Verify(File.ReadAllBytes(ManifestPath)) : null; }
        catch { return null; }
    }

    /// <summary>The accepted data, after checking the manifest's signature and the package's hash again.</summary>
    public Dataset? LoadCached()
    {
        try
        {
            var metadata = CachedMetadata();
            if (metadata is null) return null;
            var packed = File.ReadAllBytes(Path.Combine(root, metadata.DataFile));
            return packed.Length == metadata.Bytes && Convert.ToHexString(SHA256.HashData(packed)).Equals(metadata.Sha256, StringComparison.OrdinalIgnoreCase)
                ? Dataset.LoadGzip(new MemoryStream(packed)) : null;
        }
        catch (Exception ex) { log(ex); return null; }
    }

    public static Dataset LoadBest()
    {
        var embedded = Dataset.LoadEmbedded();
        try
        {
            using var updates = new DataUpdateService();
            if (updates.LoadCached() is { } cached && Date(cached.Snapshot) > Date(embedded.Snapshot)) return cached;
        }
        catch (Exception ex) { SettingsStore.Log(ex); }
        return embedded;
    }

    /// <summary>
    /// Never throws except for cancellation through the token; every other failure is logged and
    /// reported as not updated, leaving the cache as it was.
    /// </summary>
    public async Task<DataUpdateResult> CheckAsync(CancellationToken token = default)
    {
        try
        {
            var manifest = await Download(feed, ManifestLimit, token).ConfigureAwait(false);
            var metadata = Verify(manifest);
            var cached = CachedMetadata();
            if (cached is not null && Date(metadata.PublishedUtc) < Date(cached.PublishedUtc)) throw new InvalidDataException("数据更新清单早于已保存版本。");
            if (cached is not null && cached.Sha256.Equals(metadata.Sha256, StringComparison.OrdinalIgnoreCase) && LoadCached() is not null)
                return new(false, "推荐数据已是最新 · " + Day(metadata.Snapshot), null!);
            var packed = await Download(new Uri(feed, metadata.DataFile), metadata.Bytes, token).ConfigureAwait(false);
            if (packed.Length != metadata.Bytes || !Convert.ToHexString(SHA256.HashData(packed)).Equals(metadata.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("数据文件校验失败。");
            var dataset = Dataset.LoadGzip(new MemoryStream(packed));
            // The package is stored before the manifest that names it, each through a temporary file.
            Directory.CreateDirectory(root);
            var file = Path.Combine(root, metadata.DataFile);
            await File.WriteAllBytesAsync(file + ".tmp", packed, token).ConfigureAwait(false);
            File.Move(file + ".tmp", file, true);
            await File.WriteAllBytesAsync(ManifestPath + ".tmp", manifest, token).ConfigureAwait(false);
            File.Move(ManifestPath + ".tmp", ManifestPath, true);
            foreach (var old in Directory.EnumerateFiles(root, "recommendation-*.json.gz").Where(p => p != file))
            {
                try { File.Delete(old); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
            return new(true, "推荐数据已更新 · " + Day(metadata.Snapshot), dataset);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            log(ex);
            return new(false, "暂时无法更新推荐数据，继续使用当前数据。", null!);
        }
    }

    private static string Day(string snapshot) => snapshot.Length >= 10 ? snapshot[..10] : snapshot;

    /// <summary>The declared length is checked first and the received bytes again while reading.</summary>
    private async Task<byte[]> Download(Uri uri, long maximum, CancellationToken token)
    {
        using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        if (response.Content.Headers.ContentLength > maximum) throw new InvalidDataException("数据下载过大。");
        await using var input = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
        using var output = new MemoryStream();
        var buffer = new byte[64 * 1024];
        int got;
        while ((got = await input.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
        {
            if (output.Length + got > maximum) throw new InvalidDataException("数据下载过大。");
            output.Write(buffer, 0, got);
        }
        return output.ToArray();
    }

    public void Dispose() { if (ownsClient) http.Dispose(); verifier.Dispose(); }
}
