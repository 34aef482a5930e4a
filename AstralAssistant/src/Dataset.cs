/*
 * Builds an in-memory recommendation table from a gzip-compressed JSON document. LoadGzip
 * decompresses it under a size cap and checks heroes, chips, maps, levels and per-scope score
 * records. It then calls ApplyGameContent to merge a second embedded JSON resource, and sorts
 * heroes and chips by name. Scores are stored per "map:level" scope, keyed by a packed hero/chip
 * pair from Key. Recommend reads one scope to rank up to eight candidate chips for a hero.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace AstralAssistant;

public sealed class Dataset
{
    public List<Hero> Heroes { get; } = new();
    public List<Chip> Chips { get; } = new();
    public List<Choice> Maps { get; } = new();
    public List<Choice> Levels { get; } = new();
    /// <summary>
    /// Maps a "map:level" string to scores keyed by Key(hero, chip); the level part may be -1 here
    /// even though such levels never enter Levels.
    /// </summary>
    public Dictionary<string, Dictionary<long, Score>> Scopes { get; } = new();
    /// <summary>
    /// Source snapshot timestamp text; LoadGzip requires it to parse as a date, which
    /// ApplyGameContent relies on when comparing.
    /// </summary>
    public string Snapshot { get; private set; } = "";

    /// <summary>
    /// Packs the hero into the high 32 bits and the item into the low 32; the uint cast stops a
    /// negative item from sign-extending over the hero bits. Example: hero 1, item 2 gives
    /// 4294967298.
    /// </summary>
    public static long Key(int hero, int item) => ((long)hero << 32) | (uint)item;

    /// <summary>
    /// JSON null becomes a missing value; any other kind must be a number or GetDouble throws.
    /// </summary>
    private static double? OptionalNumber(JsonElement e) => e.ValueKind == JsonValueKind.Null ? null : e.GetDouble();

    private void ApplyGameContent()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("game_content.json")!;
        using var document = JsonDocument.Parse(stream);
        var root = document.RootElement;
        // Chips are replaced only when the bundled snapshot is older than the content's effective
        // time; heroes and maps are only ever added.
        var outdated = DateTimeOffset.Parse(Snapshot, CultureInfo.InvariantCulture) < DateTimeOffset.Parse(root.GetProperty("effectiveUtc").GetString()!, CultureInfo.InvariantCulture);
        foreach (var value in root.GetProperty("heroes").EnumerateArray())
        {
            var hero = new Hero(value[0].GetInt32(), value[1].GetString()!, value[2].GetString()!);
            if (Heroes.All(existing => existing.Id != hero.Id)) Heroes.Add(hero);
        }
        foreach (var value in root.GetProperty("chips").EnumerateArray())
        {
            var chip = new Chip(value[0].GetInt32(), value[1].GetString()!, value[2].GetInt32());
            var existing = Chips.FindIndex(existing => existing.Id == chip.Id);
            if (existing < 0) Chips.Add(chip);
            else if (outdated) Chips[existing] = chip;
        }
        foreach (var value in root.GetProperty("maps").EnumerateArray())
        {
            var map = new Choice(value[0].ToString(), value[1].GetString()!);
            if (Maps.Any(existing => existing.Id == map.Id)) continue;
            Maps.Add(map);
            // Each newly added map gets an empty scope for every level, so Recommend finds a scope
            // for it and returns chips without scores; this depends on Levels already being
            // filled.
            foreach (var level in Levels) Scopes.Add(map.Id + ":" + level.Id, new());
        }
    }

    public Hero ResolveHero(int id)
    {
        if (id <= 0) throw new ArgumentOutOfRangeException(nameof(id));
        var existing = Heroes.FirstOrDefault(h => h.Id == id);
        if (existing is not null) return existing;
        // Unknown positive ids are added to Heroes for good, so later Recommend calls accept them;
        // id 130 gets a fixed name and position, any other id a generated placeholder.
        var discovered = id == 130 ? new Hero(id, "苍鲤", "物理C") : new Hero(id, "新角色 " + id, "定位待补充");
        Heroes.Add(discovered);
        return discovered;
    }

    public static Dataset Load() => LoadEmbedded();

    public static Dataset LoadEmbedded()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("recommendation_data.json.gz")
            ?? throw new InvalidOperationException("缺少本地推荐数据");
        return LoadGzip(stream);
    }

    public static Dataset LoadGzipFile(string path)
    {
        using var stream = File.OpenRead(path);
        return LoadGzip(stream);
    }

    public static Dataset LoadGzip(Stream source)
    {
        using var gzip = new GZipStream(source, CompressionMode.Decompress);
        using var memory = new MemoryStream();
        var buffer = new byte[81920];
        int count;
        long total = 0;
        // Decompresses in 80 KiB chunks and counts decompressed bytes, so a small archive cannot
        // expand past 64 MiB (67,108,864 bytes) in memory; the check runs before each write.
        while ((count = gzip.Read(buffer, 0, buffer.Length)) > 0)
        {
            total += count;
            if (total > 64L << 20) throw new InvalidDataException("推荐数据过大。");
            memory.Write(buffer, 0, count);
        }
        // Rewind so the parser reads from the start of the buffered JSON.
        memory.Position = 0;
        using var document = JsonDocument.Parse(memory);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object || root.GetProperty("format").GetString() != "astral-assistant-v1") throw new InvalidOperationException("推荐数据版本不匹配");
        var data = new Dataset { Snapshot = root.GetProperty("sourceSnapshot").GetString() ?? "" };
        if (!DateTimeOffset.TryParse(data.Snapshot, CultureInfo.InvariantCulture, DateTimeStyles.None, out _)) throw new InvalidDataException("推荐数据日期无效。");
        foreach (var value in root.GetProperty("heroes").EnumerateArray()) data.Heroes.Add(new(value[0].GetInt32(), value[1].GetString()!, value[2].GetString()!));
        foreach (var value in root.GetProperty("chips").EnumerateArray()) data.Chips.Add(new(value[0].GetInt32(), value[1].GetString()!, value[2].GetInt32()));
        // Rejects the whole file on empty or oversized lists, duplicate ids, non-positive ids,
        // blank or over-100-character names, or a chip tier outside 1 to 3.
        if (data.Heroes.Count == 0 || data.Heroes.Count > 500 || data.Chips.Count == 0 || data.Chips.Count > 5000 ||
            data.Heroes.Select(static x => x.Id).Distinct().Count() != data.Heroes.Count ||
            data.Chips.Select(static x => x.Id).Distinct().Count() != data.Chips.Count ||
            data.Heroes.Any(h => h.Id <= 0 || string.IsNullOrWhiteSpace(h.Name) || h.Name.Length > 100 || string.IsNullOrWhiteSpace(h.Position)) ||
            data.Chips.Any(c => c.Id <= 0 || string.IsNullOrWhiteSpace(c.Name) || c.Name.Length > 100 || c.Tier is < 1 or > 3))
            throw new InvalidDataException("推荐数据缺少有效角色或筹码。");
        var heroIds = data.Heroes.Select(h => h.Id).ToHashSet();
        var itemIds = data.Chips.Select(c => c.Id).ToHashSet();
        foreach (var value in root.GetProperty("maps").EnumerateArray()) data.Maps.Add(new(value[0].ToString(), value[1].GetString()!));
        // Level -1 is dropped from the selectable list but stays valid as a scope suffix.
        foreach (var value in root.GetProperty("levels").EnumerateArray()) if (value[0].ToString() != "-1") data.Levels.Add(new(value[0].ToString(), value[1].GetString()!));
        // Maps "all" and "82017" and levels "all", "0", "1" and "2" must all be present, with no
        // duplicate ids.
        if (data.Maps.Count == 0 || data.Maps.Count > 100 || data.Maps.Select(static m => m.Id).Distinct().Count() != data.Maps.Count || data.Levels.Select(static l => l.Id).Distinct().Count() != data.Levels.Count ||
            data.Maps.All(m => m.Id != "all") || data.Maps.All(m => m.Id != "82017") || new[] { "all", "0", "1", "2" }.Any(id => data.Levels.All(l => l.Id != id)))
            throw new InvalidDataException("推荐数据缺少必要筛选。");
        var records = 0;
        foreach (var section in root.GetProperty("scopes").EnumerateObject())
        {
            if (data.Scopes.Count >= 600) throw new InvalidDataException("推荐数据分类过多。");
            var parts = section.Name.Split(':');
            // A scope name must be exactly "map:level", naming a known map and either a known
            // level or -1.
            if (parts.Length != 2 || data.Maps.All(m => m.Id != parts[0]) || parts[1] != "-1" && data.Levels.All(l => l.Id != parts[1])) throw new InvalidDataException("推荐数据分类无效。");
            var scope = new Dictionary<long, Score>();
            foreach (var value in section.Value.EnumerateArray())
            {
                // Counts records across all scopes, so the million-record cap applies to the file
                // as a whole.
                if (++records > 1_000_000) throw new InvalidDataException("推荐数据记录过多。");
                if (value.GetArrayLength() != 9) throw new InvalidOperationException("推荐数据格式不正确");
                var score = new Score(value[0].GetInt32(), value[1].GetInt32(), OptionalNumber(value[2]), OptionalNumber(value[3]), OptionalNumber(value[4]), value[5].GetInt32(), OptionalNumber(value[6]), OptionalNumber(value[7]), value[8].GetString()!);
                if (!heroIds.Contains(score.Hero) || !itemIds.Contains(score.Item) || score.Appearances < 0 ||
                    string.IsNullOrWhiteSpace(score.Earnings) || score.Earnings.Length > 80 ||
                    new[] { score.Lower, score.Efficiency, score.Combined, score.WinRate, score.PickRate }.Any(v => v is not null && !double.IsFinite(v.Value)) ||
                    new[] { score.WinRate, score.PickRate }.Any(v => v is < 0 or > 100))
                    throw new InvalidDataException("推荐数据包含无效记录。");
                // Add throws ArgumentException on a repeated hero/chip pair within one scope.
                scope.Add(Key(score.Hero, score.Item), score);
            }
            data.Scopes.Add(section.Name, scope);
        }
        // Every map needs a scope for every kept level, and at least one record must exist
        // overall.
        if (records == 0 || data.Maps.Any(m => data.Levels.Any(l => !data.Scopes.ContainsKey(m.Id + ":" + l.Id)))) throw new InvalidDataException("推荐数据缺少分类记录。");
        // Merging runs after validation, so content it adds is not checked by the rules above.
        data.ApplyGameContent();
        // Sorting uses the current culture, so list order depends on the machine's locale.
        data.Heroes.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCulture));
        data.Chips.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCulture));
        return data;
    }

    public List<Recommendation> Recommend(int hero, string map, string level, IEnumerable<int> candidates)
    {
        if (Heroes.All(h => h.Id != hero)) throw new ArgumentException("请选择角色");
        // Duplicates collapse before the limit is checked, so up to eight distinct known chips
        // pass; an empty input yields an empty list.
        var ids = candidates.Distinct().ToArray();
        if (ids.Length > 8 || ids.Any(id => Chips.All(c => c.Id != id))) throw new ArgumentException("候选筹码无效");
        if (!Scopes.TryGetValue(map + ":" + level, out var scope)) throw new ArgumentException("当前筛选没有推荐数据");
        // Chips with a Value come first, highest Value first, with ties broken by ascending chip
        // id; a chip with no record in the scope gets the default score.
        return ids.Select(id => new Recommendation(Chips.First(c => c.Id == id), scope.GetValueOrDefault(Key(hero, id))))
            .OrderByDescending(r => r.Value is not null)
            .ThenByDescending(r => r.Value)
            .ThenBy(r => r.Chip.Id)
            .ToList();
    }
}
