/*
 * Reads a game-module description from a JSON resource embedded in the assembly and rejects it
 * unless every field has the expected shape. Load opens the resource and hands the stream to
 * Parse. Parse deserializes with case-insensitive property names and rewrites the cache path to
 * the local separator. It then checks the path layout, both SHA-256 strings and both byte counts,
 * throwing InvalidDataException on the first problem.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;

namespace AstralAssistant;

public sealed class ModuleDescriptor
{
    public string GameVersion { get; set; } = "";
    public int ResourceVersion { get; set; }

    /// <summary>
    /// The resource version is appended only when it is above zero, so a value of 0 shows the game
    /// version alone.
    /// </summary>
    public string VersionLabel =>
        GameVersion + (ResourceVersion > 0 ? $"（资源版本 {ResourceVersion}）" : "");
    public string OriginalBundleSha256 { get; set; } = "";
    public string PatchedBundleSha256 { get; set; } = "";
    public long OriginalBytes { get; set; }
    public long PatchedBytes { get; set; }
    public string CacheRelativePath { get; set; } = "";

    public static ModuleDescriptor Load()
    {
        using var source = System.Reflection.Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("game_module_evidence.json")
            ?? throw new InvalidOperationException("缺少游戏模块信息。");
        return Parse(source);
    }

    internal static ModuleDescriptor Parse(Stream source)
    {
        var descriptor = System.Text.Json.JsonSerializer.Deserialize<ModuleDescriptor>(
            source,
            new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidDataException("游戏模块信息无效。");
        // Both slash kinds are turned into the local separator before splitting, so either form in
        // the JSON yields the same parts.
        descriptor.CacheRelativePath = descriptor.CacheRelativePath
            .Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
        var parts = descriptor.CacheRelativePath.Split(Path.DirectorySeparatorChar);
        // A path such as AstralParty_CN_Data/com.unity.addressables/AssetBundles/x/__data has five
        // parts and passes. Fewer parts, a wrong prefix or final name, an empty, "." or ".." part,
        // a rooted path or an invalid file-name character are all rejected.
        if (parts.Length < 5 || parts[0] != "AstralParty_CN_Data"
            || parts[1] != "com.unity.addressables" || parts[2] != "AssetBundles"
            || parts[^1] != "__data" || parts.Any(p => p is "" or "." or "..")
            || Path.IsPathRooted(descriptor.CacheRelativePath)
            || parts.Any(p => p.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
            throw new InvalidDataException("游戏模块缓存位置无效。");
        // A valid hash here is exactly 64 hex characters, in either letter case.
        static bool Hash(string value) => value.Length == 64 && value.All(Uri.IsHexDigit);
        if (!Hash(descriptor.OriginalBundleSha256) || !Hash(descriptor.PatchedBundleSha256)
            || descriptor.OriginalBytes <= 0 || descriptor.PatchedBytes <= 0)
            throw new InvalidDataException("游戏模块校验信息无效。");
        return descriptor;
    }
}
