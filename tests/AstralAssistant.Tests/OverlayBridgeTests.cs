/*
 * The overlay bridge on a temp folder and a free loopback port: commands from the action file and
 * from UDP reach the real settings once, a POLL gets the published state back, Publish writes
 * overlay_state.txt, and the headers and actions that must be refused.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace AstralAssistant.Tests;

public class OverlayBridgeTests
{
    private static readonly DateTime Now = DateTime.UtcNow;
    private readonly string session = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Each instance gets its own folder for the bridge's files.
    /// </summary>
    private readonly string folder = TestEnvironment.TempFolder();

    private GameChoiceSnapshot Open() => GameChoiceSnapshot.Parse($"1|{Now.Ticks}|{session}|1|open|120|82017|28|3|2|50052,50040,50010", Now)!;

    /// <summary>
    /// The model is filled with the open candidates before the bridge is created. The port argument
    /// is 0, and the test later reads the port actually used from BoundPort.
    /// </summary>
    private (Model Model, GameOverlayBridge Bridge) Bridge()
    {
        var model = new Model(Dataset.Load(), new Settings());
        model.ApplyGameCandidates(120, 82017, 28, Open().Candidates);
        return (model, new GameOverlayBridge(model, folder, 0));
    }

    /// <summary>
    /// An action line holds the format, stamp ticks, owner session, revision and action.
    /// </summary>
    private void Action(int revision, string action, string? owner = null) =>
        File.WriteAllText(Path.Combine(folder, "overlay_action.txt"), $"1|{Now.Ticks}|{owner ?? session}|{revision}|{action}");

    [Fact]
    public void ActionFileChangesTheRealSettingsOnce()
    {
        var (model, bridge) = Bridge();
        using var _ = bridge;
        // This status file is what makes HasNativeUi true.
        File.WriteAllText(Path.Combine(folder, "overlay_status.txt"), $"1|{Now.Ticks}|ready|1|0|0");
        Action(1, "animation_toggle");
        bridge.ReadActions(Open(), Now, true);
        // The same revision is read twice, so a second toggle must not undo the first.
        bridge.ReadActions(Open(), Now, true);
        Assert.True(bridge.HasNativeUi);
        Assert.False(model.AnimationEnabled);
        // Revision 2 from another owner is ignored and the rate stays 2.
        Action(2, "rate_value_2.7", Guid.NewGuid().ToString("N"));
        bridge.ReadActions(Open(), Now, true);
        Assert.Equal(2, model.AnimationRate);
        // The same revision 2 from the right owner is still applied. The ignored foreign action
        // did not use it up.
        Action(2, "rate_value_2.7");
        bridge.ReadActions(Open(), Now, true);
        Assert.Equal(2.7, model.AnimationRate);
    }

    [Fact]
    public void APollOverLoopbackGetsThePublishedState()
    {
        var (model, bridge) = Bridge();
        using var _ = bridge;
        bridge.ReadActions(Open(), Now, true);
        using var client = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { ReceiveTimeout = 2000 };
        var endpoint = new IPEndPoint(IPAddress.Loopback, bridge.BoundPort);
        client.SendTo(Encoding.UTF8.GetBytes("POLL|" + session), endpoint);
        // This call reads the queued POLL, with a fresh time. Publish then answers it.
        bridge.ReadActions(Open(), DateTime.UtcNow, true);
        bridge.Publish(Open());
        var buffer = new byte[16 * 1024];
        var lines = Encoding.UTF8.GetString(buffer, 0, client.Receive(buffer)).Split('\n');
        // The reply's first line is a header whose third field is the session. Each following line
        // starts with a chip id, in the order of the results.
        Assert.Equal(session, lines[0].Split('|')[2]);
        Assert.Equal(model.Results.Select(r => r.Chip.Id.ToString()), lines.Skip(1).Select(l => l.Split('|')[0]));
        Assert.Contains("|open|1|2|1|", File.ReadAllText(Path.Combine(folder, "overlay_state.txt")));
    }

    [Fact]
    public void HeadersAndActionsThatMustBeRefused()
    {
        // These headers are refused: 6 s old, 1 s ahead, long.MinValue, a bad owner, revision 0, a
        // signed revision and format 2.
        string Header(long stamp, string owner, string revision) => $"1|{stamp}|{owner}|{revision}";
        Assert.All(new[]
        {
            Header(Now.AddSeconds(-6).Ticks, session, "1"), Header(Now.AddSeconds(1).Ticks, session, "1"), Header(long.MinValue, session, "1"),
            Header(Now.Ticks, "bad", "1"), Header(Now.Ticks, session, "0"), Header(Now.Ticks, session, "+1"), "2" + Header(Now.Ticks, session, "1")[1..],
        }, text => Assert.Null(GameRequestHeader.Parse(text, Now)));
        // These actions are refused: rates outside 0.9 and 5.1, NaN, a comma decimal, a plus sign,
        // trailing characters, an unknown action and an empty action. A header with no action
        // field is refused too.
        Assert.All(new[] { "rate_value_NaN", "rate_value_5.1", "rate_value_0.9", "rate_value_2,7", "rate_value_+3", "rate_value_2.7x", "select_chip", "" },
            action => Assert.Null(GameOverlayAction.Parse(Header(Now.Ticks, session, "1") + "|" + action, Now)));
        Assert.Null(GameOverlayAction.Parse(Header(Now.Ticks, session, "1"), Now));
    }
}
