/*
 * The embedded recommendation data and the game content merged into it, and the validation rules
 * of Dataset.LoadGzip, each broken once on an otherwise valid document.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;

namespace AstralAssistant.Tests;

public class DataTests
{
    /// <summary>
    /// The embedded dataset must already carry the merged game content: the named heroes, a chip's
    /// tier and a map that the recommendation data is checked against.
    /// </summary>
    [Fact]
    public void EmbeddedDataLoadsWithGameContentMerged()
    {
        var data = Dataset.Load();
        Assert.Contains(data.Heroes, h => h.Id == 307 && h.Name == "二阶堂希罗");
        Assert.Contains(data.Heroes, h => h.Id == 308 && h.Name == "樱羽艾玛");
        Assert.Equal(2, data.Chips.Single(c => c.Id == 50093).Tier);
        Assert.Contains(data.Maps, m => m.Id == "82009" && m.Name == "礼物广场");
        // Scope keys are "map:level". Every level of map 82009 must resolve to an empty scope, so
        // the map is present but has no records. The indexer would throw on a missing key, so this
        // also proves each key exists.
        Assert.All(data.Levels, level => Assert.Empty(data.Scopes["82009:" + level.Id]));
        Assert.NotEmpty(data.Scopes["82017:all"]);
    }

    /// <summary>
    /// Builds the smallest document that loads. The maps and levels give 2 × 4 = 8 scopes, from
    /// "all:all" through "82017:2", each holding one score record. In a record, field 4 (1.2) is
    /// read back as Combined, field 6 is the win rate and field 8 is the trailing text.
    /// </summary>
    private static JsonObject Valid() => new()
    {
        ["format"] = "astral-assistant-v1",
        ["sourceSnapshot"] = "2026-11-01T00:00:00Z",
        ["heroes"] = new JsonArray(new JsonArray(120, "星野", "物理C")),
        ["chips"] = new JsonArray(new JsonArray(50010, "缓冲盾牌", 1)),
        ["maps"] = new JsonArray(new JsonArray("all", "全部地图"), new JsonArray("82017", "星辉庭院")),
        ["levels"] = new JsonArray(new JsonArray("all", "全部"), new JsonArray("0", "低"), new JsonArray("1", "中"), new JsonArray("2", "高")),
        ["scopes"] = new JsonObject(new[] { "all", "82017" }.SelectMany(m => new[] { "all", "0", "1", "2" }.Select(l =>
            KeyValuePair.Create<string, JsonNode?>(m + ":" + l, new JsonArray(new JsonArray(120, 50010, 0.5, 0.8, 1.2, 300, 55.5, 12.0, "正收益显著")))))),
    };

    /// <summary>
    /// Gzips the document into memory the way LoadGzip expects to read it.
    /// </summary>
    private static Dataset Load(JsonObject document)
    {
        using var packed = new MemoryStream();
        // The gzip stream is disposed inside this block so its final block is flushed before the
        // rewind. Passing true as leaveOpen keeps packed open after that dispose.
        using (var gzip = new GZipStream(packed, CompressionMode.Compress, true)) gzip.Write(Encoding.UTF8.GetBytes(document.ToJsonString()));
        packed.Position = 0;
        return Dataset.LoadGzip(packed);
    }

    [Fact]
    public void LoadGzipRejectsEachInvalidPart()
    {
        // Checks first that the untouched document loads. Its record appears as the only entry of
        // a scope, with field 4 as Combined.
        Assert.Equal(1.2, Load(Valid()).Scopes["82017:1"].Values.Single().Combined);
        // Each case breaks exactly one rule. "required map" also strips the 82017 scopes, so the
        // load fails on the missing map and not on unknown scopes.
        var cases = new Dictionary<string, Action<JsonObject>>
        {
            ["format"] = d => d["format"] = "astral-assistant-v0",
            ["snapshot date"] = d => d["sourceSnapshot"] = "yesterday",
            ["duplicate hero"] = d => d["heroes"]!.AsArray().Add(new JsonArray(120, "另一个", "坦克")),
            ["blank hero name"] = d => d["heroes"]![0]![1] = " ",
            ["chip tier"] = d => d["chips"]![0]![2] = 4,
            ["required map"] = d => { d["maps"]!.AsArray().RemoveAt(1); d["scopes"]!.AsObject().Where(p => p.Key.StartsWith("82017")).Select(p => p.Key).ToList().ForEach(k => d["scopes"]!.AsObject().Remove(k)); },
            ["required level"] = d => d["levels"]!.AsArray().RemoveAt(3),
            ["unknown scope"] = d => d["scopes"]!["82999:all"] = new JsonArray(),
            ["unknown hero in scores"] = d => d["scopes"]!["all:all"]![0]![0] = 999,
            ["win rate over 100"] = d => d["scopes"]!["all:all"]![0]![6] = 100.5,
            ["short score record"] = d => d["scopes"]!["all:all"]![0]!.AsArray().RemoveAt(8),
            ["repeated pair in a scope"] = d => d["scopes"]!["all:all"]!.AsArray().Add(d["scopes"]!["all:all"]![0]!.DeepClone()),
            ["missing map and level scope"] = d => d["scopes"]!.AsObject().Remove("82017:2"),
            ["no records"] = d => { foreach (var scope in d["scopes"]!.AsObject()) scope.Value!.AsArray().Clear(); },
        };
        foreach (var (name, breakIt) in cases)
        {
            // A fresh document per case, so the mutations never pile up.
            var document = Valid();
            breakIt(document);
            // Any of the three exception types counts as a refusal. When nothing is thrown,
            // Record.Exception returns null, the type test is false, and the case name shows as
            // the failure message.
            Assert.True(Record.Exception(() => Load(document)) is InvalidDataException or InvalidOperationException or ArgumentException, name);
        }
    }
}
