/*
 * Finds the asset bundle that holds the game's runtime code through the game's active Unity
 * Addressables catalog, the newest catalog_*.json in the catalog folder. The catalog packs its
 * tables as base64: buckets (a key offset and the entries stored under that key), keys (a type
 * byte, then a 32-bit length and the text), entries (seven 32-bit numbers each: internal id,
 * provider, dependency key, dependency hash, extra data offset, primary key and resource type)
 * and the extra data (UTF-16 JSON that names the bundle). The key "AstralParty.Runtime.dll" leads
 * to its entry, that entry's dependency key to the bundle's entry, and the bundle's internal id and
 * bundle name to its cached copy under the game's data folder.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace AstralAssistant;

public static class GameCatalog
{
    private const string RuntimeKey = "AstralParty.Runtime.dll";

    private sealed record Catalog(string? m_KeyDataString, string? m_BucketDataString, string? m_EntryDataString,
        string? m_ExtraDataString, string[]? m_InternalIds);

    private sealed record Bucket(int KeyOffset, int[] Entries);

    /// <summary>The folder where the game's Addressables keep their catalog and bundle cache.</summary>
    public static string AddressablesDirectory(GameInstallation game) =>
        Path.Combine(game.DirectoryPath, "AstralParty_CN_Data", "com.unity.addressables");

    /// <summary>
    /// Null when the folder holds no catalog. A catalog that cannot be followed to the bundle
    /// throws, so the caller never guesses a target.
    /// </summary>
    public static string? Resolve(GameInstallation game, string? catalogDirectory = default)
    {
        catalogDirectory ??= AddressablesDirectory(game);
        if (!Directory.Exists(catalogDirectory)) return null;
        var active = new DirectoryInfo(catalogDirectory).GetFiles("catalog_*.json").OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
        if (active is null) return null;
        var catalog = JsonSerializer.Deserialize<Catalog>(File.ReadAllText(active.FullName)) ?? throw new InvalidDataException("游戏资源目录无效。");
        if (catalog.m_KeyDataString is null || catalog.m_BucketDataString is null || catalog.m_EntryDataString is null
            || catalog.m_ExtraDataString is null || catalog.m_InternalIds is null)
            throw new InvalidDataException("游戏资源目录无效。");
        var keys = Convert.FromBase64String(catalog.m_KeyDataString);
        var extra = Convert.FromBase64String(catalog.m_ExtraDataString);
        var buckets = Buckets(Convert.FromBase64String(catalog.m_BucketDataString));
        var entries = Words(Convert.FromBase64String(catalog.m_EntryDataString));
        // Entry i occupies words 1 + 7i to 7 + 7i; word 0 is the entry count.
        int Field(int entry, int field) =>
            entry >= 0 && entry < entries[0] && 1 + entry * 7 + field < entries.Length ? entries[1 + entry * 7 + field] : throw new InvalidDataException("游戏资源目录条目无效。");
        var runtime = buckets.FirstOrDefault(b => Key(keys, b.KeyOffset) == RuntimeKey) ?? throw new InvalidDataException("游戏资源目录缺少运行时代码。");
        var dependency = Field(runtime.Entries.Single(), 2);
        if (dependency < 0 || dependency >= buckets.Length) throw new InvalidDataException("游戏资源目录缺少运行时依赖。");
        var bundle = buckets[dependency].Entries.Single();
        var internalId = catalog.m_InternalIds[Field(bundle, 0)];
        // Internal ids use backslashes and end in "<bundle id>.bundle".
        var bundleId = Path.GetFileNameWithoutExtension(internalId.Split('\\', '/')[^1]);
        var offset = Field(bundle, 4);
        if (offset < 0 || offset >= extra.Length) throw new InvalidDataException("游戏资源目录缺少资源包信息。");
        var name = Regex.Match(Encoding.Unicode.GetString(extra, offset, (extra.Length - offset) & ~1), "\"m_BundleName\"\\s*:\\s*\"([^\"\\\\/]+)\"");
        if (!name.Success || bundleId.Length == 0 || bundleId is "." or "..") throw new InvalidDataException("游戏资源目录缺少资源包信息。");
        return Path.Combine(AddressablesDirectory(game), "AssetBundles", name.Groups[1].Value, bundleId, "__data");
    }

    private static int[] Words(byte[] bytes)
    {
        var words = new int[bytes.Length / 4];
        Buffer.BlockCopy(bytes, 0, words, 0, words.Length * 4);
        return words;
    }

    /// <summary>Each bucket is its key offset, its entry count and the entries.</summary>
    private static Bucket[] Buckets(byte[] bytes)
    {
        var words = Words(bytes);
        var buckets = new Bucket[words.Length > 0 ? words[0] : 0];
        for (int i = 0, at = 1; i < buckets.Length; i++)
        {
            if (at + 2 > words.Length || words[at + 1] < 0 || at + 2 + words[at + 1] > words.Length) throw new InvalidDataException("游戏资源目录分组无效。");
            buckets[i] = new Bucket(words[at], words[(at + 2)..(at + 2 + words[at + 1])]);
            at += 2 + words[at + 1];
        }
        return buckets;
    }

    /// <summary>Type 0 is an ASCII key and type 1 a UTF-16 one; other keys are not text.</summary>
    private static string? Key(byte[] keys, int offset)
    {
        if (offset < 0 || offset + 5 > keys.Length || keys[offset] > 1) return null;
        var length = BitConverter.ToInt32(keys, offset + 1);
        if (length < 0 || offset + 5 + length > keys.Length) return null;
        return keys[offset] == 0 ? Encoding.ASCII.GetString(keys, offset + 5, length) : Encoding.Unicode.GetString(keys, offset + 5, length);
    }
}
