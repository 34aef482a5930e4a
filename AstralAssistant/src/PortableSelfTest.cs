/*
 * Runs an end-to-end self-test in a throwaway temp folder. It checks the embedded module against
 * its release descriptor, then builds fake Steam libraries to test game discovery. Next it drives
 * the module installer through install, upgrade, failed-upgrade and running-game cases, and
 * finally feeds signed score manifests to DataUpdateService through an in-memory HTTP handler.
 * Every Check counts an assertion and throws on failure, so the first failed check ends the run.
 * The result is written as indented JSON, with either the pass flags or the exception text plus
 * the assertion count, and the method returns 0 on pass or 1 on failure. The steps share one temp
 * root, the fixture paths and the score cache, so their order matters.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace AstralAssistant;

public static class PortableSelfTest
{
    public static int Run(string[] args)
    {
        // The value after "--output" is used as the report path. If the flag is absent or is the
        // last argument, FirstOrDefault yields null and the report goes next to the executable.
        var output = args.SkipWhile(a => a != "--output").Skip(1).FirstOrDefault()
            ?? Path.Combine(AppContext.BaseDirectory, "portable_verification.json");
        // Doubles backslashes so Windows paths survive inside the quoted VDF fixture strings; for
        // example, C:\a\b is written as C:\\a\\b.
        string Escape(string value) => value.Replace("\\", "\\\\");
        // The "N" format gives 32 hex digits with no hyphens, so every run gets its own folder,
        // which the finally block removes.
        var root = Path.Combine(Path.GetTempPath(), "AstralPortableTest-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        var assertions = 0;
        // The counter is raised before the condition is tested, so a failure report's assertion
        // count includes the check that failed.
        void Check(bool condition, string message) { assertions++; if (!condition) throw new InvalidOperationException(message); }
        try
        {
            // Verify the exact resource shipped to end users.
            var release = ModuleDescriptor.Load();
            // A missing resource makes CopyTo throw on the null stream, and that is reported as a
            // failure. The two checks then require the descriptor's resource revision and label,
            // and require the shipped bytes to match the descriptor's patched length and SHA-256.
            using (var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("game_module.bundle")!)
            using (var ms = new MemoryStream()) { resource.CopyTo(ms); Check(release.ResourceVersion == 232 && release.VersionLabel.Contains("资源版本 232）"), "December hot-update resource revision is explicit"); Check(ms.Length == release.PatchedBytes && Sha256(ms.ToArray()) == release.PatchedBundleSha256, "Embedded module matches the release descriptor"); }

            // Steam library in a secondary folder with a randomized client subfolder.
            var winSteam = Path.Combine(root, "Steam");
            var winLibrary = Path.Combine(root, "其他 游戏库");
            // The client sits one folder below the manifest's install directory, so discovery must
            // look beneath the install directory to find the executable and the data folder.
            var expected = Path.Combine(winLibrary, "steamapps", "common", "Astral Party", "randomClient");
            Directory.CreateDirectory(Path.Combine(winSteam, "steamapps"));
            Directory.CreateDirectory(Path.Combine(expected, "AstralParty_CN_Data"));
            File.WriteAllText(Path.Combine(expected, "AstralParty_CN.exe"), "fixture");
            // This is the keyed "path" library format with a leading comment line; it points only
            // at the secondary library, and the Steam root itself holds no app manifest.
            File.WriteAllText(Path.Combine(winSteam, "steamapps", "libraryfolders.vdf"), 
                "// fixture\n\"libraryfolders\" { \"1\" {\"path\" \"" + Escape(winLibrary) + "\"} }");
            File.WriteAllText(Path.Combine(winLibrary, "steamapps", "appmanifest_2622000.acf"), "\"AppState\" { \"installdir\" \"Astral Party\" }");
            var discovered = GameLocationService.DiscoverSteam(new[] { winSteam });
            Check(discovered.Count == 1 && discovered[0].DirectoryPath == expected, "Discover secondary Steam library with random CN subfolder");
            Check(GameLocationService.FromPath(Path.Combine(winLibrary, "steamapps", "common", "Astral Party"), "手动选择")?.DirectoryPath == expected, "Manual game root selection");
            Check(GameLocationService.FromPath(Path.Combine(expected, "AstralParty_CN.exe"), "手动选择") is not null, "Manual executable selection");
            // The temp root lies several levels above the game folder, so the null result shows
            // that FromPath searches only a bounded depth.
            Check(GameLocationService.FromPath(root, "手动选择") is null, "Bounded discovery does not scan arbitrary disk depths");
            // Rewrites the file in the older form, where the library index maps straight to a path
            // string, and discovery must still find the game.
            File.WriteAllText(Path.Combine(winSteam, "steamapps", "libraryfolders.vdf"), "\"libraryfolders\" { \"1\" \"" + Escape(winLibrary) + "\" }");
            Check(GameLocationService.DiscoverSteam(new[] { winSteam }).Count == 1, "Legacy Steam libraries");
            var rejected = false;
            // The quote never closes, so parsing must throw InvalidDataException rather than
            // return a partial tree.
            try { GameLocationService.ParseVdf("a { b \"unfinished"); }
            catch (InvalidDataException) { rejected = true; }
            Check(rejected, "Malformed VDF rejected");
            // These UTF-8 literals give three distinct payloads whose hashes tell the original,
            // the current patch and an older patch apart.
            var original = "original fixture"u8.ToArray();
            var patchedA = "new patched fixture"u8.ToArray();
            var patchedB = "old patched fixture"u8.ToArray();
            // The descriptor is built in memory, so the installer tests do not depend on the
            // shipped bundle.
            var module = new ModuleDescriptor { GameVersion = "test", CacheRelativePath = Path.Combine("AstralParty_CN_Data", "com.unity.addressables", "AssetBundles", "a", "b", "__data"), OriginalBundleSha256 = Sha256(original), PatchedBundleSha256 = Sha256(patchedA), OriginalBytes = original.Length, PatchedBytes = patchedA.Length };
            var gameClient = Path.Combine(winLibrary, "steamapps", "common", "Astral Party", "randomClient");
            var target = Path.Combine(gameClient, module.CacheRelativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.WriteAllBytes(target, original);
            Check(GameModuleInstaller.ResolveTarget(discovered.Single(g => g.DirectoryPath == expected), module, "") == target, "Compatible bundle resolved inside chosen client");
            // Unknown content at the target must make ResolveTarget throw and must leave the file
            // as it was.
            File.WriteAllText(target, "unrecognized game update");
            rejected = false;
            try { GameModuleInstaller.ResolveTarget(discovered.Single(g => g.DirectoryPath == expected), module, ""); }
            catch (InvalidOperationException) { rejected = true; }
            Check(rejected && File.ReadAllText(target) == "unrecognized game update", "Unknown game version preserved");
            File.WriteAllBytes(target, original);
            var state = Path.Combine(root, "module-state");
            // The arguments are the target, the state folder, the payload, the expected original
            // and patched hashes, a running-game probe that answers false, and no prior
            // installation record.
            GameModuleInstaller.InstallPayload(target, state, patchedA, Sha256(original), Sha256(patchedA), () => false, null);
            Check(File.ReadAllBytes(target).SequenceEqual(patchedA), "First install");
            // The backup is named by the original's hash, so the check requires a byte-exact copy
            // of the original.
            var backup = Path.Combine(state, "AnimationBackups", Sha256(original) + ".bundle");
            Check(File.ReadAllBytes(backup).SequenceEqual(original), "Exact original backup");
            // Simulate a prior version-1 release that already owns the physical file.
            var priorOriginal = backup;
            var oldPatch = Sha256(patchedB);
            var record = new AnimationInstallation { Format = 1, TargetPath = target, BackupPath = priorOriginal, OriginalSha256 = Sha256(original), PatchedSha256 = oldPatch };
            File.WriteAllBytes(target, patchedB);
            File.WriteAllText(Path.Combine(state, "animation_installation.json"), JsonSerializer.Serialize(record));
            // Given this record and a target whose hash equals record.PatchedSha256, the install
            // must replace patchedB with patchedA.
            GameModuleInstaller.InstallPayload(target, state, patchedA, Sha256(original), Sha256(patchedA), () => false, record);
            Check(File.ReadAllBytes(target).SequenceEqual(patchedA), "Recorded prior release upgrades with original backup");
            File.WriteAllBytes(target, patchedB);
            var oldRecord = JsonSerializer.Serialize(record);
            File.WriteAllText(Path.Combine(state, "animation_installation.json"), oldRecord);
            // A directory now occupies the path animation_installation.json.tmp, and the install
            // is expected to throw. The bare catch accepts any exception, and the checks then
            // require the target still to hold patchedB and the record file to be unchanged.
            Directory.CreateDirectory(Path.Combine(state, "animation_installation.json.tmp"));
            rejected = false;
            try { GameModuleInstaller.InstallPayload(target, state, patchedA, Sha256(original), Sha256(patchedA), () => false, record); }
            catch { rejected = true; }
            Check(rejected && File.ReadAllBytes(target).SequenceEqual(patchedB), "Failed upgrade restores previous working payload");
            Check(File.ReadAllText(Path.Combine(state, "animation_installation.json")) == oldRecord, "Failed upgrade preserves old record");
            rejected = false;
            // The probe answers true, so the install must refuse with InvalidOperationException
            // and leave the target as patchedB.
            try { GameModuleInstaller.InstallPayload(target, state, patchedA, Sha256(original), Sha256(patchedA), () => true, record); }
            catch (InvalidOperationException) { rejected = true; }
            Check(rejected && File.ReadAllBytes(target).SequenceEqual(patchedB), "Running game blocks modifications");

            // Use the embedded score package, but test all network validation deterministically.
            using var packageStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("recommendation_data.json.gz")!;
            using var packageBuffer = new MemoryStream();
            packageStream.CopyTo(packageBuffer);
            var packageBytes = packageBuffer.ToArray();
            // The embedded snapshot is put into every manifest, so snapshot comparisons after
            // loading have one known value.
            var snapshot = Dataset.LoadEmbedded().Snapshot;
            // A fresh key is made on each run; its public key is given to the updater, so only
            // manifests signed here can verify.
            using var signing = RSA.Create(2048);
            var handler = new FeedHandler { Data = packageBytes };
            using var http = new HttpClient(handler);
            var now = DateTimeOffset.UtcNow;
            // Serializes the manifest payload, signs those exact bytes with RSA PKCS#1 v1.5 over
            // SHA-256, and wraps the payload and signature as base64. The default dataFile is
            // derived from the lowercased hash, and the name argument lets a test inject any path.
            byte[] Manifest(byte[] bytes, DateTimeOffset date, string? name = null)
            {
                var hash = Sha256(bytes);
                var unsigned = JsonSerializer.SerializeToUtf8Bytes(new
                {
                    format = "astral-assistant-data-v1",
                    revision = hash,
                    publishedUtc = date.ToString("O"),
                    dataFile = name ?? "recommendation-" + hash.ToLowerInvariant() + ".json.gz",
                    sha256 = hash,
                    bytes = bytes.Length,
                    snapshot
                });
                return JsonSerializer.SerializeToUtf8Bytes(new
                {
                    payload = Convert.ToBase64String(unsigned),
                    signature = Convert.ToBase64String(signing.SignData(unsigned, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                });
            }
            handler.Manifest = Manifest(packageBytes, now);
            var cache = Path.Combine(root, "score-cache");
            // Requests go to the fake handler; the last argument is a callback that does nothing.
            using var updater = new DataUpdateService(http, cache, signing.ExportSubjectPublicKeyInfoPem(), new Uri("http://test.invalid/manifest.json"), _ => { });
            var result = updater.CheckAsync().GetAwaiter().GetResult();
            // One scope must have entries, and the other must be present but empty.
            Check(result.Updated && result.Dataset?.Scopes["82017:all"].Count > 0 && result.Dataset?.Scopes["82009:all"].Count == 0, "Signed historical scores load alongside the new map's empty scope");
            Check(updater.LoadCached()?.Snapshot == snapshot, "Restart loads validated local score cache");
            var model = new Model(Dataset.LoadEmbedded(), new Settings());
            model.Demo();
            var picks = model.SelectedChips.Select(c => c.Chip.Id).ToArray();
            // Demo sets up a selection first, so the check shows that applying new data keeps the
            // picked chips and still yields three results.
            model.ApplyDataset(result.Dataset);
            Check(model.SelectedChips.Select(c => c.Chip.Id).SequenceEqual(picks) && model.Results.Count == 3, "Applying updated data preserves current comparison");
            var firstCalls = handler.Calls;
            result = updater.CheckAsync().GetAwaiter().GetResult();
            // The handler counts every request, so exactly one more call means only the manifest
            // was fetched and the package was not downloaded again.
            Check(!result.Updated && handler.Calls == firstCalls + 1, "Unchanged feed skips package download");
            var cacheManifest = File.ReadAllBytes(Path.Combine(cache, "current.json"));
            // The handler now throws on every request, so CheckAsync must report no update, not
            // throw, and keep the cache loadable.
            handler.Offline = true;
            result = updater.CheckAsync().GetAwaiter().GetResult();
            Check(!result.Updated && updater.LoadCached() is not null, "Offline update preserves cache");
            handler.Offline = false;
            handler.Manifest = Manifest(packageBytes, now.AddMinutes(1));
            // Flips one bit ten bytes from the end of the envelope, breaking the signed manifest.
            // The check then requires current.json to stay byte-identical.
            handler.Manifest[^10] ^= 1;
            result = updater.CheckAsync().GetAwaiter().GetResult();
            Check(!result.Updated && File.ReadAllBytes(Path.Combine(cache, "current.json")).SequenceEqual(cacheManifest), "Tampered signature preserves accepted version");
            // The signature is valid but the publish date is older than the accepted one, so the
            // update must be refused.
            handler.Manifest = Manifest(packageBytes, now.AddDays(-1));
            result = updater.CheckAsync().GetAwaiter().GetResult();
            Check(!result.Updated, "Signed rollback rejected");
            // The signed dataFile climbs out of the cache folder, so the manifest must be refused
            // despite its valid signature.
            handler.Manifest = Manifest(packageBytes, now.AddMinutes(1), "../outside.json.gz");
            result = updater.CheckAsync().GetAwaiter().GetResult();
            Check(!result.Updated, "Authenticated invalid download path rejected");
            // The manifest signs the hash of the corrupted bytes while the server returns the
            // intact package, so the downloaded hash cannot match.
            var corruptArchive = (byte[])packageBytes.Clone();
            corruptArchive[^1] ^= 1;
            handler.Manifest = Manifest(corruptArchive, now.AddMinutes(1));
            handler.Data = packageBytes;
            result = updater.CheckAsync().GetAwaiter().GetResult();
            Check(!result.Updated && updater.LoadCached() is not null, "Corrupt download cannot replace cached scores");
            // 65537 bytes is one byte over 65536, so this checks the manifest size limit.
            handler.Manifest = Enumerable.Repeat((byte)'x', 65537).ToArray();
            result = updater.CheckAsync().GetAwaiter().GetResult();
            Check(!result.Updated, "Oversized manifest rejected before parsing");
            // A valid signature for an otherwise unacceptable dataset must be rejected.
            using var malformedCompressed = new MemoryStream();
            // leaveOpen is true, so the memory stream stays usable after disposing the GZipStream
            // writes the gzip footer. The result is a valid archive and a valid signature around
            // "{}".
            using (var gzip = new GZipStream(malformedCompressed, CompressionMode.Compress, true)) gzip.Write("{}"u8);
            var malformedArchive = malformedCompressed.ToArray();
            handler.Manifest = Manifest(malformedArchive, now.AddMinutes(1));
            handler.Data = malformedArchive;
            result = updater.CheckAsync().GetAwaiter().GetResult();
            Check(!result.Updated && updater.LoadCached() is not null, "Signed malformed dataset cannot replace accepted data");
            // A tampered legacy unsigned cache index is data, not authority.
            File.WriteAllText(Path.Combine(cache, "current.json"), "{\"filePath\":\"outside\",\"metadata\":{}} ");
            Check(updater.LoadCached() is null, "Unsigned cache metadata ignored");
            File.WriteAllBytes(Path.Combine(cache, "current.json"), cacheManifest);
            // Single also requires that exactly one package file was ever accepted into the cache.
            var cached = Directory.GetFiles(cache, "recommendation-*.json.gz").Single();
            File.WriteAllText(cached, "tampered");
            Check(updater.LoadCached() is null, "Tampered local data fails hash check");
            // The optional --feed argument names a real published manifest, which is checked
            // against the embedded key and the embedded package. Here the service is built with
            // nulls and is used only for Verify.
            var publishedManifest = args.SkipWhile(a => a != "--feed").Skip(1).FirstOrDefault();
            if (publishedManifest is not null)
            {
                using var publicVerifier = new DataUpdateService(null, null, null, null, null);
                var metadata = publicVerifier.Verify(File.ReadAllBytes(publishedManifest));
                Check(metadata.Sha256 == Sha256(packageBytes) && metadata.Snapshot == snapshot, "Published manifest matches embedded public key and full score package");
            }
            // Apart from the assertion count, the flags in this report are fixed literals written
            // on success.
            File.WriteAllText(output, JsonSerializer.Serialize(new { passed = true, assertions, steamLibraryDiscovery = true, transactionalUpgrade = true, signedUpdates = true, offlineFallback = true, gameOrSettingsFilesChanged = false }, new JsonSerializerOptions { WriteIndented = true }));
            return 0;
        }
        catch (Exception ex) { File.WriteAllText(output, JsonSerializer.Serialize(new { passed = false, assertions, error = ex.ToString() }, new JsonSerializerOptions { WriteIndented = true })); return 1; }
        finally { try { if (root.StartsWith(Path.GetTempPath(), StringComparison.OrdinalIgnoreCase)) Directory.Delete(root, true); } catch { } }
    }

    /// <summary>
    /// Convert.ToHexString returns uppercase hex, and every comparison in this test uses this same
    /// helper.
    /// </summary>
    internal static string Sha256(byte[] data) => Convert.ToHexString(SHA256.HashData(data));

    /// <summary>
    /// Serves Manifest for any URI whose path ends in "manifest.json" and Data for every other
    /// request. The counter is raised before the offline throw, so failed calls are counted too.
    /// </summary>
    private sealed class FeedHandler : HttpMessageHandler
    {
        /// <summary>
        /// These public fields are changed between checks to script each scenario.
        /// </summary>
        public bool Offline;
        public int Calls;
        public byte[] Manifest = Array.Empty<byte>();
        public byte[] Data = Array.Empty<byte>();
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            Calls++;
            if (Offline) throw new HttpRequestException("Simulated offline");
            return Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK)
            { Content = new ByteArrayContent(request.RequestUri!.AbsolutePath.EndsWith("manifest.json") ? Manifest : Data) });
        }
    }
}
