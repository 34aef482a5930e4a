/*
 * Run checks the app updater end to end in a throwaway temp folder: a fresh RSA key signs release
 * notices that an in-memory HTTP handler serves with a small package archive. It covers finding a
 * newer release, ignoring the current one and a tampered notice, downloading and unpacking the
 * package, refusing a corrupt download and an archive entry that leaves its folder, and writing
 * the job for the new executable. CheckPublic fetches the published release notice from "--feed"
 * (or the production feed) and verifies it with the embedded key. Both write a JSON report to the
 * path after "--output", or beside the executable, and return 0 on pass and 1 on failure.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AstralAssistant;

public static class AppUpdateSelfTest
{
    public static int Run(string[] args)
    {
        // Takes the argument right after "--output"; when the flag is absent or last,
        // FirstOrDefault yields null and the report goes beside the executable.
        var output = args.SkipWhile(a => a != "--output").Skip(1).FirstOrDefault()
            ?? Path.Combine(AppContext.BaseDirectory, "app_update_verification.json");
        // A new GUID-named folder keeps each run apart from earlier or parallel runs, and the
        // finally block deletes it whether the checks pass or fail.
        var root = Path.Combine(Path.GetTempPath(), "AstralAppUpdateTest-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        var assertions = 0;
        // The counter is raised before the condition is tested, so a failure report counts the
        // failing check too: if the third check fails, assertions is 3.
        void Check(bool condition, string message) { assertions++; if (!condition) throw new InvalidOperationException(message); }
        try
        {
            // A key pair made for this run stands in for the embedded key: its public PEM goes to
            // AppUpdateService, and the private half signs the test notices.
            using var signing = RSA.Create(2048);
            var key = signing.ExportSubjectPublicKeyInfoPem();
            // Both entries sit under a single top folder, so ExtractPackage has to find the
            // program folder one level down rather than at the archive root.
            var archive = Archive(("astral-assistant/" + AppUpdateInstaller.ProgramFolder + "/" + AppUpdateInstaller.ExecutableName, "new assistant"),
                ("astral-assistant/" + AppUpdateInstaller.ProgramFolder + "/notes.txt", "新版说明"));
            // Hash and length come from the archive itself, so an unaltered download matches;
            // version 9.1.0 is newer than the 1.0.0 the first service runs as.
            var release = new AppRelease("astral-assistant-app-v1", "9.1.0", "astral-assistant-9.1.0-win-x64.zip",
                Convert.ToHexString(SHA256.HashData(archive)), archive.Length, "修复若干问题", 1, DateTimeOffset.UtcNow.ToString("O"));
            var handler = new Handler { Manifest = Sign(release, signing), Package = archive };
            using var http = new HttpClient(handler);
            var feed = new Uri("https://test.invalid/assistant-data/app-release.json");
            using var updates = new AppUpdateService(http, Path.Combine(root, "updates"), key, feed, "1.0.0");
            var check = updates.CheckAsync().GetAwaiter().GetResult();
            // Record equality compares every field, so the offered release must match the signed
            // one field by field.
            Check(check.Update?.Release == release, "A signed newer release is offered");
            // Same client, cache folder and key, but running as 9.1.0, so the identical notice
            // must not count as an update.
            using (var current = new AppUpdateService(http, Path.Combine(root, "updates"), key, feed, "9.1.0"))
                Check(current.CheckAsync().GetAwaiter().GetResult().Update is null, "The running version is not offered again");
            // The clone leaves the signed bytes in the earlier array unchanged; one bit of the
            // tenth byte from the end is flipped, and the check expects CheckAsync to offer
            // nothing rather than throw.
            var tampered = (byte[])handler.Manifest.Clone();
            tampered[^10] ^= 1;
            handler.Manifest = tampered;
            Check(updates.CheckAsync().GetAwaiter().GetResult().Update is null, "A tampered release notice is ignored");

            var phases = new List<AppUpdatePhase>();
            // The release from the first check is still used here; Inline records each phase as it
            // is reported.
            var prepared = updates.PrepareAsync(check.Update!, new Inline(p => phases.Add(p.Phase))).GetAwaiter().GetResult();
            // With the feed at /assistant-data/app-release.json, the expected request path is
            // /downloads/astral-assistant-9.1.0-win-x64.zip.
            Check(handler.Requests.Last() == "/downloads/" + release.File, "The package comes from the downloads folder beside the feed");
            Check(File.ReadAllText(Path.Combine(prepared.PackageRoot, AppUpdateInstaller.ProgramFolder, AppUpdateInstaller.ExecutableName)) == "new assistant"
                && phases.Contains(AppUpdatePhase.Downloading) && phases.Last() == AppUpdatePhase.Verifying, "Verified package is unpacked with progress");
            // The served package keeps its length but has its last byte changed, so only the
            // SHA-256 comparison can catch it; archive itself stays intact.
            handler.Package = (byte[])archive.Clone();
            handler.Package[^1] ^= 1;
            var refused = false;
            // Only InvalidDataException counts as a refusal; any other exception reaches the outer
            // catch and fails the run.
            try { updates.PrepareAsync(check.Update!).GetAwaiter().GetResult(); }
            catch (InvalidDataException) { refused = true; }
            Check(refused, "A corrupt download is refused");

            var escape = Path.Combine(root, "escape.zip");
            // "../outside.txt" resolves from root/escape to root/outside.txt, so the check demands
            // both the exception and that no such file appeared.
            File.WriteAllBytes(escape, Archive(("../outside.txt", "escaped")));
            refused = false;
            try { AppUpdateInstaller.ExtractPackage(escape, Path.Combine(root, "escape"), default); }
            catch (InvalidDataException) { refused = true; }
            Check(refused && !File.Exists(Path.Combine(root, "outside.txt")), "Archive entries cannot leave the package folder");

            // The install folder is only named in the job, never created or written, which is why
            // the report states realInstallChanged as false.
            var job = JsonDocument.Parse(File.ReadAllText(AppUpdateInstaller.WriteJob(prepared, Path.Combine(root, "install")))).RootElement;
            // The job record is serialized without a naming policy, so its properties keep their
            // PascalCase names.
            Check(job.GetProperty("PackageRoot").GetString() == prepared.PackageRoot && job.GetProperty("TargetRoot").GetString() == Path.Combine(root, "install")
                && job.GetProperty("ProcessId").GetInt32() == Environment.ProcessId, "The job names the package, the install and the process to wait for");
            // These flags are fixed values, written only once every check above has passed.
            File.WriteAllText(output, JsonSerializer.Serialize(new { passed = true, assertions, signedRelease = true, verifiedDownload = true, safeExtraction = true, realInstallChanged = false }, new JsonSerializerOptions { WriteIndented = true }));
            return 0;
        }
        catch (Exception ex) { File.WriteAllText(output, JsonSerializer.Serialize(new { passed = false, assertions, error = ex.ToString() }, new JsonSerializerOptions { WriteIndented = true })); return 1; }
        finally { try { Directory.Delete(root, true); } catch { } }
    }

    public static int CheckPublic(string[] args)
    {
        var output = args.SkipWhile(a => a != "--output").Skip(1).FirstOrDefault()
            ?? Path.Combine(AppContext.BaseDirectory, "app_update_public.json");
        var feed = args.SkipWhile(a => a != "--feed").Skip(1).FirstOrDefault() ?? AppUpdateService.FeedUrl;
        try
        {
            // The 30-second timeout bounds the whole fetch of the public notice.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            // Any exception from the fetch or the verification is caught below and only its
            // message goes into the failure report.
            var release = AppUpdateService.VerifyManifest(http.GetByteArrayAsync(feed).GetAwaiter().GetResult(), AppUpdateService.PublicKey());
            File.WriteAllText(output, JsonSerializer.Serialize(new { passed = true, feed, version = release.Version, file = release.File, sha256 = release.Sha256, bytes = release.Bytes, publishedUtc = release.PublishedUtc }, new JsonSerializerOptions { WriteIndented = true }));
            return 0;
        }
        catch (Exception ex) { File.WriteAllText(output, JsonSerializer.Serialize(new { passed = false, feed, error = ex.Message }, new JsonSerializerOptions { WriteIndented = true })); return 1; }
    }

    private static byte[] Archive(params (string Name, string Text)[] files)
    {
        using var buffer = new MemoryStream();
        // leaveOpen keeps the buffer usable after the archive is disposed at the end of this
        // using, when its central directory is written; ToArray therefore comes afterwards.
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
            foreach (var (name, text) in files)
            {
                // UTF-8 without a byte-order mark, so each entry holds just the bytes of its text.
                using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
                writer.Write(text);
            }
        return buffer.ToArray();
    }

    /// <summary>The envelope AppUpdateService verifies: the payload bytes and their signature, both base64.</summary>
    private static byte[] Sign(AppRelease release, RSA signing)
    {
        // The signature covers these exact camelCase bytes, carried as base64, so verification
        // never depends on serializing the record again.
        var payload = JsonSerializer.SerializeToUtf8Bytes(release, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
        return JsonSerializer.SerializeToUtf8Bytes(new
        {
            payload = Convert.ToBase64String(payload),
            signature = Convert.ToBase64String(signing.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
        });
    }

    /// <summary>Reports progress on the calling thread, so the phases are all recorded before PrepareAsync returns.</summary>
    private sealed class Inline(Action<AppDownloadProgress> report) : IProgress<AppDownloadProgress>
    {
        public void Report(AppDownloadProgress value) => report(value);
    }

    /// <summary>Serves the release notice for app-release.json and the package for every other path.</summary>
    private sealed class Handler : HttpMessageHandler
    {
        /// <summary>
        /// The test replaces Manifest and Package between checks to serve tampered or corrupt bytes
        /// from the same client.
        /// </summary>
        public byte[] Manifest = Array.Empty<byte>();
        public byte[] Package = Array.Empty<byte>();
        public readonly List<string> Requests = new();
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            Requests.Add(request.RequestUri!.AbsolutePath);
            // Any path not ending in app-release.json, including the /downloads/ request, gets the
            // package bytes.
            var manifest = request.RequestUri.AbsolutePath.EndsWith("app-release.json");
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(manifest ? Manifest : Package) });
        }
    }
}
