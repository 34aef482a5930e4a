/*
 * Exercises the signed module updater and the catalog resolver end to end against an in-memory
 * HTTP handler and a throwaway temp folder, and never touches real game files. One RSA key signs
 * every manifest the handler serves, and its public key is what the updater checks against. The
 * test then changes the handler's served manifest, payload and offline flag between calls and
 * checks the updater's result and the saved current.json each time. A small catalog file is then
 * written for the resolver. A JSON report is written only when every check passes.
 */
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AstralAssistant;

public static class ModuleUpdateSelfTest
{
    public static int Run(string[] args)
    {
        var temp = Path.Combine(Path.GetTempPath(), "AstralModuleTest-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        var assertions = 0;
        // Counts every check, passing or not, so the report's assertion total equals the number of
        // checks reached; the first failure throws and ends the run.
        void Check(bool condition, string message)
        {
            assertions++;
            if (!condition) throw new InvalidOperationException(message);
        }
        try
        {
            using var signing = RSA.Create(2048);
            var original = Encoding.UTF8.GetBytes("original r152 fixture");
            var patched = Encoding.UTF8.GetBytes("patched r152 fixture");
            var packed = Pack(patched);
            var descriptor = new ModuleDescriptor
            {
                GameVersion = "3.3.0",
                ResourceVersion = 152,
                OriginalBundleSha256 = Hash(original),
                PatchedBundleSha256 = Hash(patched),
                OriginalBytes = original.Length,
                PatchedBytes = patched.Length,
                CacheRelativePath = "AstralParty_CN_Data/com.unity.addressables/AssetBundles/aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa/bbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbb/__data"
            };
            var now = DateTimeOffset.UtcNow;
            // The first manifest is stamped with the current time, and later manifests are dated
            // relative to it to look newer or older.
            var handler = new Handler { Manifest = Manifest(now, null, null, descriptor, packed, signing), Payload = packed };
            using var http = new HttpClient(handler);
            var cache = Path.Combine(temp, "cache");
            // The empty lambda discards whatever the updater passes to it, so the test produces no
            // extra output.
            using var modules = new GameModuleUpdates(http, cache, signing.ExportSubjectPublicKeyInfoPem(), new Uri("https://test.invalid/modules.json"), _ => { });
            var module = modules.DownloadForAsync(Hash(original)).GetAwaiter().GetResult();
            Check(module is not null && module.Payload.SequenceEqual(patched) && module.Descriptor.ResourceVersion == 152,
                "Signed separate module downloads and reconstructs exact payload");
            Check(modules.LoadCached(Hash(patched)) is not null, "Installed hash resolves its cached module");
            // Handler counts only non-manifest requests, so an unchanged count below shows the
            // package was served from cache.
            var count = handler.Packages;
            module = modules.DownloadForAsync(Hash(original)).GetAwaiter().GetResult();
            Check(module is not null && count == handler.Packages, "Identical module does not download again");
            // While offline, the handler throws before counting anything, so a non-null result
            // here can only come from the cache.
            handler.Offline = true;
            Check(modules.DownloadForAsync(Hash(original)).GetAwaiter().GetResult() is not null, "Offline uses verified matching cache");
            handler.Offline = false;
            // A hash of 64 'F' characters matches no descriptor, so a module cached for another
            // game version must not be returned.
            Check(modules.DownloadForAsync(new string('F', 64)).GetAwaiter().GetResult() is null,
                "Unknown update does not reuse an old game's module");
            // This snapshot of the accepted envelope is the baseline for every rejection check
            // that follows.
            var currentBytes = File.ReadAllBytes(Path.Combine(cache, "current.json"));
            handler.Manifest = Manifest(now.AddSeconds(1), null, null, descriptor, packed, signing);
            var outer = handler.Manifest;
            // outer is the same array the handler serves, so this flips the low bit of the twelfth
            // byte from the end. The JSON ends with the base64 signature and then two closing
            // characters, so the flip lands inside the signature.
            outer[^12] ^= 1;
            Check(modules.DownloadForAsync(Hash(original)).GetAwaiter().GetResult() is not null &&
                  File.ReadAllBytes(Path.Combine(cache, "current.json")).SequenceEqual(currentBytes),
                "Tampered signature preserves accepted cache");
            // This manifest is validly signed but dated a day before the accepted one, so the
            // updater must keep the newer envelope.
            handler.Manifest = Manifest(now.AddDays(-1), null, null, descriptor, packed, signing);
            Check(modules.DownloadForAsync(Hash(original)).GetAwaiter().GetResult() is not null &&
                  File.ReadAllBytes(Path.Combine(cache, "current.json")).SequenceEqual(currentBytes),
                "Signed rollback is rejected");
            handler.Manifest = Manifest(now.AddSeconds(1), "../outside.bundle.gz", null, descriptor, packed, signing);
            var threw = false;
            // Verify is called directly because a bad file path must be rejected even when the
            // signature is valid.
            try { modules.Verify(handler.Manifest); } catch (InvalidDataException) { threw = true; }
            Check(threw, "Signed traversal path rejected");
            // Corrupt cache must be ignored without destroying the last valid envelope.
            handler.Manifest = Manifest(now.AddSeconds(1), null, null, descriptor, packed, signing);
            // The manifest still lists the sha256 of the original packed bytes, so both the
            // overwritten cache file and the new download fail their hash checks.
            File.WriteAllText(Directory.GetFiles(cache, "module-*.bundle.gz").Single(), "corrupt");
            handler.Payload = Pack(Encoding.UTF8.GetBytes("wrong bytes"));
            Check(modules.DownloadForAsync(Hash(original)).GetAwaiter().GetResult() is null &&
                  File.ReadAllBytes(Path.Combine(cache, "current.json")).SequenceEqual(currentBytes),
                "Corrupt cache and bad download cannot become an accepted module");

            var catalogDir = Path.Combine(temp, "catalogs");
            Directory.CreateDirectory(catalogDir);
            var installDir = Path.Combine(temp, "game");
            Directory.CreateDirectory(installDir);
            var cataloged = new GameInstallation(Path.Combine(installDir, "AstralParty_CN.exe"), "fixture");
            var runtimeMetadata = BuildRuntimeCatalogEntry();
            var bundleId = new string('b', 32);
            var bundleName = new string('a', 32);
            // The catalog fields are base64 of little-endian 32-bit integers from IntWords and of
            // a UTF-16 extra-data string. The internal id keeps its placeholder prefix, and the
            // resolver must turn it into a path under the install folder.
            var catalog = new
            {
                m_KeyDataString = Convert.ToBase64String(runtimeMetadata),
                m_BucketDataString = Convert.ToBase64String(IntWords(2, 4, 1, 0, 0, 1, 1)),
                m_EntryDataString = Convert.ToBase64String(IntWords(2, 0, 0, 1, 0, 0, 0, 0, 0, 0, -1, 0, 0, 0, 0)),
                m_ExtraDataString = Convert.ToBase64String(Encoding.Unicode.GetBytes($"{{\"m_BundleName\":\"{bundleName}\"}}")),
                m_InternalIds = new[] { "{App.WebServerConfig.Path}\\" + bundleId + ".bundle" }
            };
            File.WriteAllText(Path.Combine(catalogDir, "catalog_3.3.0.json"), JsonSerializer.Serialize(catalog));
            var found = GameCatalog.Resolve(cataloged, catalogDir);
            // The expected path joins the bundle name and then the bundle id, the same 'a'/'b'
            // order as the descriptor's CacheRelativePath.
            Check(found == Path.Combine(installDir, "AstralParty_CN_Data", "com.unity.addressables", "AssetBundles",
                bundleName, bundleId, "__data"),
                "Active catalog resolves the current runtime deterministically");
            File.WriteAllText(Path.Combine(catalogDir, "catalog_3.3.0.json"), "{}");
            threw = false;
            // An empty JSON object must make Resolve throw rather than return a guessed folder.
            try { GameCatalog.Resolve(cataloged, catalogDir); } catch { threw = true; }
            Check(threw, "Invalid catalog refuses guessed target");

            // The path comes from the argument after --output, if there is one; otherwise the
            // report goes next to the executable.
            var output = args.SkipWhile(a => a != "--output").Skip(1).FirstOrDefault()
                ?? Path.Combine(AppContext.BaseDirectory, "module-update-verification.json");
            File.WriteAllText(output, JsonSerializer.Serialize(new
            {
                passed = true,
                assertions,
                signedIndependentModules = true,
                offlineCache = true,
                unknownVersionPreserved = true,
                realGameFilesModified = false
            }, new JsonSerializerOptions { WriteIndented = true }));
            return 0;
        }
        catch (Exception e)
        {
            // On failure nothing is written to the report file; the exception goes to stderr and
            // the exit code is 1.
            Console.Error.WriteLine(e);
            return 1;
        }
        finally { Directory.Delete(temp, true); }
    }

    private static byte[] Pack(byte[] bytes)
    {
        using var packed = new MemoryStream();
        using (var gz = new GZipStream(packed, CompressionLevel.Optimal, true)) gz.Write(bytes);
        return packed.ToArray();
    }

    /// <summary>
    /// Gives uppercase hex; the default module file name lowercases it.
    /// </summary>
    internal static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    /// <summary>
    /// Writes a 32-bit -1, one zero byte, then the assembly name as a 32-bit length followed by its
    /// UTF-8 bytes. The length is written explicitly rather than with BinaryWriter's own string
    /// prefix.
    /// </summary>
    private static byte[] BuildRuntimeCatalogEntry()
    {
        using var value = new MemoryStream();
        using (var writer = new BinaryWriter(value, Encoding.UTF8, true))
        {
            writer.Write(-1);
            writer.Write((byte)0);
            var bytes = Encoding.UTF8.GetBytes("AstralParty.Runtime.dll");
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }
        return value.ToArray();
    }

    private static byte[] IntWords(params int[] values)
    {
        using var ms = new MemoryStream();
        using (var writer = new BinaryWriter(ms, Encoding.UTF8, true)) foreach (var value in values) writer.Write(value);
        return ms.ToArray();
    }

    /// <summary>
    /// The signature covers exactly the inner serialized bytes, and the envelope carries those
    /// bytes as base64, so any change to the envelope's payload or signature breaks verification.
    /// info is never given here, and a null file falls back to the content-addressed name.
    /// </summary>
    private static byte[] Manifest(DateTimeOffset time, string? file, ModuleDescriptor? info, ModuleDescriptor descriptor,
        byte[] packed, RSA signing)
    {
        var manifest = new
        {
            format = "astral-assistant-modules-v1",
            publishedUtc = time.ToString("O"),
            modules = new[]
            {
                new
                {
                    descriptor = info ?? descriptor,
                    file = file ?? $"module-{Hash(packed).ToLowerInvariant()}.bundle.gz",
                    sha256 = Hash(packed),
                    bytes = packed.Length
                }
            }
        };
        var inner = JsonSerializer.SerializeToUtf8Bytes(manifest);
        return JsonSerializer.SerializeToUtf8Bytes(new
        {
            payload = Convert.ToBase64String(inner),
            signature = Convert.ToBase64String(signing.SignData(inner, HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1))
        });
    }

    /// <summary>
    /// Both the manifest and the package requests are answered from public fields, so the test can
    /// change the responses between updater calls.
    /// </summary>
    private sealed class Handler : HttpMessageHandler
    {
        public byte[] Manifest = Array.Empty<byte>();
        public byte[] Payload = Array.Empty<byte>();
        public bool Offline;
        public int Packages;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
            CancellationToken token)
        {
            if (Offline) throw new HttpRequestException("offline fixture");
            // Any request whose path does not end in modules.json counts as a package download.
            var manifest = request.RequestUri!.AbsolutePath.EndsWith("modules.json");
            if (!manifest) Packages++;
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new ByteArrayContent(manifest ? Manifest : Payload)
            });
        }
    }
}
