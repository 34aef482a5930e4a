/*
 * Reading the game's candidates: mod snapshots parsed by GameChoiceSnapshot.Parse and applied to
 * the Model by GameChoiceConsumer, with the popup callbacks counted, and the level bands that
 * Model.ApplyGameCandidates maps the account level to.
 */
namespace AstralAssistant.Tests;

public class GameChoiceTests
{
    /// <summary>
    /// A single timestamp is used both to build the texts and to judge their age in Parse, so a
    /// valid stamp is exactly zero seconds old.
    /// </summary>
    private static readonly DateTime Now = DateTime.UtcNow;
    /// <summary>
    /// The session is fresh for each test instance, so one test's snapshots are never mistaken for
    /// another's.
    /// </summary>
    private readonly string session = Guid.NewGuid().ToString("N");

    /// <summary>
    /// The fields are format, stamp ticks, session, revision, state, hero 120, map 82017, account
    /// level 28, two further fields and the comma-separated chip ids. Level 28 falls in band "1".
    /// </summary>
    private string Text(int revision, string state = "open", string ids = "50052,50040,50010", long? stamp = null) =>
        $"1|{stamp ?? Now.Ticks}|{session}|{revision}|{state}|120|82017|28|3|2|{ids}";

    private GameChoiceSnapshot? Snapshot(int revision, string state = "open", string ids = "50052,50040,50010") =>
        GameChoiceSnapshot.Parse(Text(revision, state, ids), Now);

    [Fact]
    public void AnOpenChoiceFillsTheResultsAndShowsThePopupOnce()
    {
        var data = Dataset.Load();
        var model = new Model(data, new Settings());
        int shown = 0, hidden = 0;
        var consumer = new GameChoiceConsumer(model, () => shown++, () => hidden++);
        var snapshot = Snapshot(1)!;
        // The same snapshot is applied twice. The popup callback must run only once per revision.
        consumer.Apply(snapshot, true);
        consumer.Apply(snapshot, true);
        Assert.Equal((1, 0), (shown, hidden));
        Assert.True(consumer.Connected);
        Assert.Equal("1", model.SelectedLevel.Id);
        // The results must equal a direct Recommend call for the same hero, map, band and
        // candidates.
        Assert.Equal(data.Recommend(120, "82017", "1", snapshot.Candidates), model.Results);
    }

    [Fact]
    public void TheConsumerFollowsTheGamesChoiceState()
    {
        var model = new Model(Dataset.Load(), new Settings());
        int shown = 0, hidden = 0;
        var consumer = new GameChoiceConsumer(model, () => shown++, () => hidden++);
        consumer.Apply(Snapshot(3), true);
        // A "refreshing" state clears the results and sets the waiting status.
        consumer.Apply(Snapshot(4, "refreshing", ""), true);
        Assert.Empty(model.Results);
        Assert.Equal("正在等待新的候选筹码…", model.RecognitionStatus);
        // Revision 3 is older than the refreshing revision 4, so it is ignored and the results
        // stay empty.
        consumer.Apply(Snapshot(3), true);
        Assert.Empty(model.Results);
        // Passing false for the second argument still fills the results, but shown stays at 1.
        consumer.Apply(Snapshot(5, ids: "50080,50040"), false);
        Assert.Equal(new[] { 50040, 50080 }, model.Results.Select(r => r.Chip.Id).Order());
        Assert.Equal((1, 1), (shown, hidden));
        // While automatic recognition is off the choice waits, and the same revision applies later.
        model.AutoRecognize = false;
        // With AutoRecognize off, revision 6 leaves the previous two results in place.
        consumer.Apply(Snapshot(6), true);
        Assert.Equal(2, model.Results.Count);
        model.AutoRecognize = true;
        // The same revision 6 is accepted once recognition is back on. It brings three results and
        // the second popup.
        consumer.Apply(Snapshot(6), true);
        Assert.Equal(3, model.Results.Count);
        Assert.Equal(2, shown);
        consumer.Apply(Snapshot(7, "closed", ""), true);
        Assert.Equal("游戏内连接正常 · 等待筹码选择", model.RecognitionStatus);
        model.FollowGame = false;
        // With FollowGame off, revision 8 changes neither the results nor the popup count.
        consumer.Apply(Snapshot(8), true);
        Assert.Equal((3, 2), (model.Results.Count, shown));
        // A null snapshot clears the results and marks the consumer disconnected.
        consumer.Apply(null, true);
        Assert.Empty(model.Results);
        Assert.False(consumer.Connected);
    }

    [Fact]
    public void ParseRejectsStaleTornAndInvalidWrites()
    {
        // These texts are rejected: stamps 5 s old, 1 s ahead or at long.MinValue; duplicate,
        // zero, negative or nine ids; an open state with no ids, or a closed state with ids; an
        // unknown state; revision 0; a foreign session; a signed or zero hero; format 2; an extra
        // field; and a truncated write.
        var rejected = new[]
        {
            Text(1, stamp: Now.AddSeconds(-5).Ticks), Text(1, stamp: Now.AddSeconds(1).Ticks), Text(1, stamp: long.MinValue),
            Text(1, ids: "50052,50052"), Text(1, ids: "0"), Text(1, ids: "-5"), Text(1, ids: string.Join(",", Enumerable.Range(1, 9))),
            Text(1, ids: ""), Text(1, "closed", "50052"), Text(1, "paused"), Text(0), Text(1).Replace(session, "not-a-session"),
            Text(1).Replace("|120|", "|+120|"), Text(1).Replace("|120|", "|0|"), "2" + Text(1)[1..], Text(1) + "|extra", Text(1)[..^20],
        };
        Assert.All(rejected, text => Assert.Null(GameChoiceSnapshot.Parse(text, Now)));
    }

    [Fact]
    public void AccountLevelsMapToTheirBands()
    {
        var model = new Model(Dataset.Load(), new Settings());
        // These pairs pin the band edges: 19 → "0", 20 and 30 → "1", 31 → "2". Level 0 falls back
        // to "all".
        foreach (var (level, band) in new[] { (0, "all"), (19, "0"), (20, "1"), (30, "1"), (31, "2") })
        {
            Assert.True(model.ApplyGameCandidates(120, 82017, level, new[] { 50052 }));
            Assert.Equal(band, model.SelectedLevel.Id);
        }
        // An unknown map is still accepted and falls back to the "all" map. Hero 0 is refused.
        Assert.True(model.ApplyGameCandidates(120, 999999, 28, new[] { 50052 }));
        Assert.Equal("all", model.SelectedMap.Id);
        Assert.False(model.ApplyGameCandidates(0, 82017, 28, new[] { 50052 }));
    }
}
