/*
 * Fetches a signed module list, checks its RSA signature and field limits, picks the entry whose
 * original or patched bundle hash equals the game resource's hash, and gets a gzip bundle that
 * must match both a packed and an unpacked SHA-256. Verified lists and bundles are written to a
 * cache folder, so LoadCached can re-verify them offline. ForInstall drives the flow. It hashes
 * the resource and asks DownloadForAsync, which falls back to the cache on failure. It then tries
 * the embedded bundle, then a lookup by the recorded original hash, and otherwise throws.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace AstralAssistant;

/// <summary>
/// For downloaded or cached modules, Payload has already matched the descriptor's PatchedBytes and
/// PatchedBundleSha256. Embedded builds one without any hash check.
/// </summary>
internal sealed record GameModulePackage(ModuleDescriptor Descriptor, byte[] Payload);

public sealed class GameModuleUpdates : IDisposable {
    public const string FeedUrl = "https://module-feed.example/assistant-data/modules-ui2.json";
    /// <summary>
    /// Signature is a base64 RSA PKCS#1 v1.5 SHA-256 signature over the exact base64-decoded
    /// Payload bytes, so metadata JSON is parsed only after those bytes verify.
    /// </summary>
    internal sealed record Envelope(string Payload, string Signature);
    /// <summary>
    /// Sha256 and Bytes describe the gzip file named by File, while the descriptor's hashes
    /// describe the unpacked bundle.
    /// </summary>
    internal sealed record Entry(ModuleDescriptor Descriptor, string File, string Sha256, long Bytes);
    internal sealed record Metadata(string Format, string PublishedUtc, Entry[] Modules);
    /// <summary>
    /// Case-insensitive binding lets lowercase JSON keys fill the record parameters.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// ownsClient is true only when the constructor created the HttpClient, so Dispose leaves a
    /// caller-supplied client open.
    /// </summary>
    private readonly HttpClient http; private readonly bool ownsClient; private readonly string root; private readonly Uri feed; private readonly Action<Exception> log;
    private readonly RSA verifier = RSA.Create();
    public GameModuleUpdates(HttpClient? client = null, string? cacheRoot = null, string? publicKey = null, Uri? feedUri = null, Action<Exception>? logger = null) {
        ownsClient = client is null; http = client ?? new HttpClient { Timeout = TimeSpan.FromSeconds(75) };
        root = cacheRoot ?? Path.Combine(SettingsStore.DirectoryPath, "modules-ui2"); feed = feedUri ?? new(FeedUrl); log = logger ?? SettingsStore.Log;
        // With no key passed, the PEM text comes from an embedded resource. A missing resource
        // throws, so no instance exists without a key.
        if (publicKey is null) { using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("data_update_public.pem") ?? throw new InvalidDataException("缺少模块签名信息。"); using var reader = new StreamReader(stream); publicKey = reader.ReadToEnd(); }
        verifier.ImportFromPem(publicKey);
    }

    /// <summary>
    /// The size cap comes before parsing and the signature before reading metadata. Bad base64 or
    /// JSON throws format or JSON exceptions, not only InvalidDataException, and callers catch all
    /// of them.
    /// </summary>
    internal Metadata Verify(byte[] bytes) {
        if (bytes.Length > 256 * 1024) throw new InvalidDataException("模块清单过大。");
        Envelope envelope = JsonSerializer.Deserialize<Envelope>(bytes, Options) ?? throw new InvalidDataException("模块清单无效。");
        byte[] payload = Convert.FromBase64String(envelope.Payload);
        if (!verifier.VerifyData(payload, Convert.FromBase64String(envelope.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw new InvalidDataException("模块签名校验失败。");
        Metadata info = JsonSerializer.Deserialize<Metadata>(payload, Options) ?? throw new InvalidDataException("模块信息无效。");
        // The timestamp must parse with the invariant culture because DownloadForAsync later
        // compares it against the cached list's.
        if (info.Format != "astral-assistant-modules-v1" || info.Modules == null || info.Modules.Length is < 1 or > 64 || !DateTimeOffset.TryParse(info.PublishedUtc, System.Globalization.CultureInfo.InvariantCulture, out _)) throw new InvalidDataException("模块信息校验失败。");
        foreach (Entry entry in info.Modules) {
            using var descriptorStream = new MemoryStream(JsonSerializer.SerializeToUtf8Bytes(entry.Descriptor));
            // The descriptor is round-tripped through JSON so that any exception from
            // ModuleDescriptor.Parse rejects the whole list; the parsed value is discarded.
            _ = ModuleDescriptor.Parse(descriptorStream);
            // The file name must equal the lowercased hash in a fixed pattern, so it can never
            // contain path separators, and each name stands for exactly one packed content.
            if (entry.Descriptor.GameVersion.Length > 32 || entry.Descriptor.ResourceVersion <= 0 || entry.Descriptor.OriginalBytes > 32L * 1024 * 1024 || entry.Descriptor.PatchedBytes > 32L * 1024 * 1024 || entry.Bytes <= 0 || entry.Bytes > 32L * 1024 * 1024 || entry.Sha256 == null || entry.Sha256.Length != 64 || !entry.Sha256.All(Uri.IsHexDigit) || entry.File != $"module-{entry.Sha256.ToLowerInvariant()}.bundle.gz") throw new InvalidDataException("模块下载信息无效。");
        }
        return info;
    }
    /// <summary>
    /// Produces uppercase hex, so every comparison against stored hashes ignores case.
    /// </summary>
    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));
    /// <summary>
    /// Matching either hash finds the module before and after patching. When several entries match,
    /// list order decides.
    /// </summary>
    internal static Entry? Match(Metadata metadata, string currentHash) => metadata.Modules.FirstOrDefault(e => e.Descriptor.OriginalBundleSha256.Equals(currentHash, StringComparison.OrdinalIgnoreCase) || e.Descriptor.PatchedBundleSha256.Equals(currentHash, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// The cached list is re-verified with the same key and size cap on every read. Any failure,
    /// including a missing folder, yields null, meaning no cache.
    /// </summary>
    private Metadata? CachedMetadata() { try { string file = Path.Combine(root, "current.json"); return File.Exists(file) && new FileInfo(file).Length is <= 256 * 1024 ? Verify(File.ReadAllBytes(file)) : null; } catch { return null; } }
    /// <summary>
    /// Returns null unless the cached list verifies, has a matching entry and its bundle exists at
    /// the exact length. Unpack then re-checks the hash, so an altered cache file is rejected.
    /// </summary>
    internal GameModulePackage? LoadCached(string currentHash) {
        Metadata? metadata = CachedMetadata(); Entry? entry = metadata == null ? null : Match(metadata, currentHash); if (entry == null) return null;
        string file = Path.Combine(root, entry.File); if (!File.Exists(file) || new FileInfo(file).Length != entry.Bytes) return null;
        try { return Unpack(entry, File.ReadAllBytes(file)); } catch { return null; }
    }
    /// <summary>
    /// Packed length and hash are checked before decompressing. Output is capped at PatchedBytes
    /// while reading, so a small gzip cannot expand beyond the declared size.
    /// </summary>
    private static GameModulePackage Unpack(Entry entry, byte[] packed) {
        if (packed.Length != entry.Bytes || !Hash(packed).Equals(entry.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("模块文件校验失败。");
        using GZipStream gzip = new(new MemoryStream(packed), CompressionMode.Decompress); using MemoryStream output = new(); byte[] buffer = new byte[64 * 1024]; int got;
        // Example: with PatchedBytes 100000 and 65536 bytes already written, a further 65536-byte
        // read gives 131072 > 100000 and throws, while a 34464-byte read is accepted.
        while ((got = gzip.Read(buffer)) > 0) { if (output.Length + got > entry.Descriptor.PatchedBytes) throw new InvalidDataException("模块解压长度无效。"); output.Write(buffer, 0, got); }
        byte[] data = output.ToArray(); if (data.Length != entry.Descriptor.PatchedBytes || !Hash(data).Equals(entry.Descriptor.PatchedBundleSha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("模块内容校验失败。");
        return new(entry.Descriptor, data);
    }

    /// <summary>
    /// Cancellation through the token is rethrown. Other OperationCanceledException, such as an
    /// HttpClient timeout, and every other exception fall back to the cache, the latter after
    /// logging.
    /// </summary>
    internal async Task<GameModulePackage?> DownloadForAsync(string currentHash, CancellationToken token = default) {
        try {
            // The list download uses the same 256 KiB cap that Verify enforces.
            byte[] bytes = await Download(feed, 256 * 1024, token).ConfigureAwait(false); Metadata metadata = Verify(bytes);
            // A signed but older list must not downgrade a trusted bundle that was installed earlier.
            Metadata? cachedMetadata = CachedMetadata(); if (cachedMetadata != null && DateTimeOffset.Parse(metadata.PublishedUtc, System.Globalization.CultureInfo.InvariantCulture) < DateTimeOffset.Parse(cachedMetadata.PublishedUtc, System.Globalization.CultureInfo.InvariantCulture)) throw new InvalidDataException("模块更新清单早于已保存版本。");
            // With no match in the fresh list, the cached list may still hold a matching entry.
            Entry? entry = Match(metadata, currentHash); if (entry == null) return LoadCached(currentHash);
            string final = Path.Combine(root, entry.File); byte[] packed;
            // Already verified bundles are immutable, so an unchanged launch does not consume update bandwidth.
            if (File.Exists(final) && new FileInfo(final).Length == entry.Bytes && Hash(File.ReadAllBytes(final)).Equals(entry.Sha256, StringComparison.OrdinalIgnoreCase)) packed = File.ReadAllBytes(final); else packed = await Download(new(feed, entry.File), entry.Bytes, token).ConfigureAwait(false);
            // Unpack runs before writing, so only verified bytes reach the cache. Writing to a
            // .tmp file and moving it over the target avoids leaving a half-written bundle. The
            // bundle is stored before the list that names it.
            GameModulePackage package = Unpack(entry, packed); Directory.CreateDirectory(root); await File.WriteAllBytesAsync(final + ".tmp", packed, token).ConfigureAwait(false); File.Move(final + ".tmp", final, true);
            // The raw signed envelope is stored, not parsed metadata, so later reads can check the
            // signature again.
            string manifest = Path.Combine(root, "current.json"); await File.WriteAllBytesAsync(manifest + ".tmp", bytes, token).ConfigureAwait(false); File.Move(manifest + ".tmp", manifest, true);
            // Keep the most recent older bundle too; all earlier ones are removed.
            foreach (string old in Directory.EnumerateFiles(root, "module-*.bundle.gz").Where(p => p != final).OrderByDescending(File.GetLastWriteTimeUtc).Skip(1)) { try { File.Delete(old); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
            return package;
        } catch (OperationCanceledException) { if (token.IsCancellationRequested) throw; return LoadCached(currentHash); }
        catch (Exception ex) { log(ex); return LoadCached(currentHash); }
    }
    /// <summary>
    /// Content-Length is checked first, but bytes are also counted as they arrive because the
    /// header may be absent. ResponseHeadersRead keeps HttpClient from buffering the body before
    /// the cap applies.
    /// </summary>
    private async Task<byte[]> Download(Uri uri, long maximum, CancellationToken token) {
        using HttpResponseMessage response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
        response.EnsureSuccessStatusCode(); if (response.Content.Headers.ContentLength > maximum) throw new InvalidDataException("模块下载过大。");
        await using Stream input = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false); using MemoryStream output = new(); byte[] buffer = new byte[64 * 1024]; int got;
        while ((got = await input.ReadAsync(buffer, token).ConfigureAwait(false)) > 0) { if (output.Length + got > maximum) throw new InvalidDataException("模块下载过大。"); output.Write(buffer, 0, got); }
        return output.ToArray();
    }
    /// <summary>
    /// Descriptor and bundle bytes come from the assembly as they are, with no hash check.
    /// </summary>
    internal static GameModulePackage Embedded() {
        ModuleDescriptor descriptor = ModuleDescriptor.Load();
        using Stream bundle = Assembly.GetExecutingAssembly().GetManifestResourceStream("game_module.bundle") ?? throw new InvalidDataException("缺少内置模块。");
        using MemoryStream buffer = new(); bundle.CopyTo(buffer); return new(descriptor, buffer.ToArray());
    }
    /// <summary>
    /// Runs synchronously and blocks on the async downloads.
    /// </summary>
    internal static GameModulePackage ForInstall(GameInstallation game) {
        GameModulePackage built = Embedded();
        // When the catalog resolves no path, the embedded module is returned without contacting
        // the feed.
        string? path = GameCatalog.Resolve(game); if (path == null) return built;
        if (!File.Exists(path)) throw new InvalidOperationException("当前版本的游戏资源尚未下载，请先完成游戏更新，退出后再接入。");
        string currentHash = Hash(File.ReadAllBytes(path));
        AnimationInstallation? installed = AnimationInstallation.Load();
        using GameModuleUpdates updates = new();
        // If the recorded installation matches and targets this same file, with full paths
        // compared ignoring case, the list is searched by the recorded pre-patch hash; otherwise
        // by the current file hash.
        string lookupHash = installed?.Matches() == true && Path.GetFullPath(installed.TargetPath).Equals(Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase) ? installed.OriginalSha256 : currentHash;
        GameModulePackage? online = updates.DownloadForAsync(lookupHash).GetAwaiter().GetResult();
        if (online != null) return online;
        // The embedded module is used only when one of its descriptor hashes equals the current
        // file's hash.
        if (built.Descriptor.OriginalBundleSha256.Equals(currentHash, StringComparison.OrdinalIgnoreCase) || built.Descriptor.PatchedBundleSha256.Equals(currentHash, StringComparison.OrdinalIgnoreCase)) return built;
        // If the installed patch targets this file, recover the exact verified original bundle and patch again.
        if (installed?.Matches() == true && Path.GetFullPath(installed.TargetPath).Equals(Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase)) {
            GameModulePackage? original = updates.DownloadForAsync(installed.OriginalSha256).GetAwaiter().GetResult();
            if (original != null) return original;
            // The embedded module is also accepted when its original hash equals the recorded
            // original, even though the current file matched neither of its hashes.
            if (installed.OriginalSha256.Equals(built.Descriptor.OriginalBundleSha256, StringComparison.OrdinalIgnoreCase)) return built;
        }
        // Reached when no download, cache entry or embedded module matches.
        throw new InvalidOperationException("检测到新的游戏热更新，暂未找到经过验证的兼容模块。稍后重新打开助手即可检查，无需重下整个安装包。");
    }
    /// <summary>
    /// The verifier is always disposed, while the client is disposed only when owned.
    /// </summary>
    public void Dispose() { if (ownsClient) http.Dispose(); verifier.Dispose(); }
}
