/*
 * Runs the per-frame exchange with the helper. ReadActions sets HasNativeUi from
 * overlay_status.txt and drains loopback datagrams: CAND carries candidate snapshots, while POLL
 * and ACT bind the reply peer and ACT also carries a command. It then chooses between the file
 * snapshot and the network snapshot and applies any command from overlay_action.txt. Publish uses
 * BuildState to send the state to the bound peer and writes it to overlay_state.txt. Publish only
 * sends after ReadActions has created the socket and recorded a peer, and both commands paths
 * share the per-session applied revisions.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Globalization;

namespace AstralAssistant;

public sealed class GameOverlayBridge : IDisposable {
    /// <summary>
    /// Ticks are 100 ns, so 40,000,000 ticks is 4 seconds, the freshness window for the status file
    /// and network snapshots.
    /// </summary>
    private const long RequestFreshnessTicks = 40_000_000;
    /// <summary>
    /// Bounds the work done in one call; any datagrams left over wait in the socket for the next
    /// call.
    /// </summary>
    private const int MaxDatagramsPerTick = 16;
    private readonly Model model;
    private readonly string directory;
    private readonly int port;
    private Socket? socket;
    private IPEndPoint? peer;
    /// <summary>
    /// networkStamp is the sender's tick stamp for networkSnapshot, and 0 means no snapshot.
    /// </summary>
    private GameChoiceSnapshot? networkSnapshot;
    private long networkStamp;
    /// <summary>The port the UDP socket is bound to (0 before it's bound).</summary>
    public int BoundPort => (socket?.LocalEndPoint as IPEndPoint)?.Port ?? 0;
    /// <summary>True while the native helper reports ready or sends fresh candidates for the running game.</summary>
    public bool HasNativeUi { get; private set; }
    /// <summary>
    /// Maps each session to the highest command revision applied. The value is also echoed back as
    /// the last state field.
    /// </summary>
    private readonly Dictionary<string, long> applied = new();
    /// <summary>
    /// Holds the last written payload without its version and timestamp, so repeated content is
    /// written only once per second.
    /// </summary>
    private string lastPayload = "";
    private DateTime lastWrite = DateTime.MinValue;
    private string peerSession = "";

    public GameOverlayBridge(Model state, string? stateDirectory = null, int localPort = 38473) {
        model = state;
        directory = stateDirectory ?? SettingsStore.DirectoryPath;
        port = localPort;
    }

    /// <summary>
    /// Binds lazily to the loopback port. Non-blocking mode keeps ReceiveFrom from waiting. If the
    /// bind fails, the socket is disposed and the exception propagates to ReadActions, so socket
    /// stays null and the next call retries.
    /// </summary>
    private void EnsureSocket() {
        if (socket != null) return;
        var candidate = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        try {
            candidate.Bind(new IPEndPoint(IPAddress.Loopback, port));
            candidate.Blocking = false;
            socket = candidate;
        } catch { candidate.Dispose(); throw; }
    }

    private void ApplyAction(GameOverlayAction? command, GameChoiceSnapshot? snapshot) {
        // Commands apply only to the matching session and only with a strictly higher revision. If
        // applied[s] is 3, revision 3 is ignored and 4 applies, so the same command arriving by
        // both UDP and file acts once.
        if (command == null || snapshot == null || command.Session != snapshot.Session
            || applied.TryGetValue(command.Session, out long previous) && command.Revision <= previous) return;
        // Keeps the map bounded by forgetting every session's revision at once.
        if (applied.Count > 32) applied.Clear();
        applied[command.Session] = command.Revision;
        if (GameOverlayAction.ValidRateAction(command.Action)) {
            // This parse cannot fail because ValidRateAction already parsed the same text. For
            // example, rate_value_2.5 sets the rate to 2.5.
            model.AnimationRate = double.Parse(command.Action[11..], CultureInfo.InvariantCulture);
            return;
        }
        switch (command.Action) {
            case "animation_toggle": model.AnimationEnabled = !model.AnimationEnabled; break;
            case "rate_1_5": model.AnimationRate = 1.5; break;
            case "rate_2": model.AnimationRate = 2; break;
            case "rate_3": model.AnimationRate = 3; break;
            case "rate_4": model.AnimationRate = 4; break;
            case "rate_5": model.AnimationRate = 5; break;
            case "popup_toggle": model.FollowGame = !model.FollowGame; break;
        }
    }

    /// <summary>Opened anew on every poll and shared so the helper can still write or replace the file.</summary>
    private string? Read(string name, int limit) {
        try {
            // Missing or locked files and files over limit bytes all read as null.
            using var stream = new FileStream(Path.Combine(directory, name), FileMode.Open,
                FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            if (stream.Length > limit) return null;
            using var reader = new StreamReader(stream, Encoding.UTF8);
            return reader.ReadToEnd();
        } catch (IOException) {
            return null;
        } catch (UnauthorizedAccessException) {
            return null;
        }
    }

    /// <summary>
    /// The stamp must be positive, not in the future, and at most 4 s old. A stamp 3 s old is
    /// fresh, and one 5 s old is stale.
    /// </summary>
    private bool NetworkFresh(DateTime now) => networkSnapshot != null && networkStamp > 0
        && networkStamp <= now.Ticks && now.Ticks - networkStamp <= RequestFreshnessTicks;
    /// <summary>
    /// Compares only the choice content and ignores Session and Revision, so a resend with the same
    /// revision can be told apart from a conflicting one.
    /// </summary>
    private static bool SameChoice(GameChoiceSnapshot left, GameChoiceSnapshot right) =>
        left.State == right.State && left.Hero == right.Hero && left.Map == right.Map
        && left.Level == right.Level && left.Round == right.Round && left.Rerolls == right.Rerolls
        && left.Candidates.SequenceEqual(right.Candidates);
    private GameChoiceSnapshot? Current(GameChoiceSnapshot? file, DateTime now) {
        if (!NetworkFresh(now)) return file;
        // The file snapshot wins over a fresh network snapshot only for the same session with a
        // newer revision. For example, file rev 5 beats network rev 4.
        if (file?.Session == networkSnapshot!.Session && file.Revision > networkSnapshot.Revision) return file;
        return networkSnapshot;
    }

    public GameChoiceSnapshot? ReadActions(GameChoiceSnapshot? snapshot, DateTime now, bool gameRunning = true) {
        if (!gameRunning) {
            // When the game is not running, all network state is cleared and the snapshot becomes
            // null, so nothing is applied or returned.
            networkSnapshot = null; networkStamp = 0; peer = null; peerSession = ""; snapshot = null;
        }
        var native = Read("overlay_status.txt", 512)?.Split('|');
        // The status line needs exactly six fields, flag 1, state ready and a stamp under 4 s old.
        HasNativeUi = gameRunning && native is [var flag, var timeText, var state, _, _, _]
            && flag == "1" && long.TryParse(timeText, out long nativeStamp)
            && nativeStamp > 0 && nativeStamp <= now.Ticks
            && now.Ticks - nativeStamp < RequestFreshnessTicks && state == "ready";
        try {
            EnsureSocket();
            byte[] buffer = new byte[2048];
            for (int drained = 0; drained < MaxDatagramsPerTick && socket!.Available > 0; drained++) {
                EndPoint any = new IPEndPoint(IPAddress.Any, 0);
                int size = socket.ReceiveFrom(buffer, ref any);
                // Datagrams are still read while the game is not running so the queue empties, but
                // they are discarded.
                if (!gameRunning || any is not IPEndPoint sender || !IPAddress.IsLoopback(sender.Address)) continue;
                var text = Encoding.UTF8.GetString(buffer, 0, size);
                if (text.StartsWith("CAND|", StringComparison.Ordinal)) {
                    var candidatePayload = text[5..];
                    var candidate = GameChoiceSnapshot.Parse(candidatePayload, now);
                    if (candidate == null) continue;
                    // The sender's timestamp is the second payload field and becomes networkStamp.
                    long candidateStamp = long.Parse(candidatePayload.Split('|')[1], CultureInfo.InvariantCulture);
                    // A CAND is dropped in three cases: it names another session while the network
                    // snapshot is fresh; it has an older stamp or revision than the network
                    // snapshot; or it has an older revision than the file snapshot. A
                    // same-revision resend is also dropped when its content differs. An identical
                    // resend is accepted and refreshes the stamp.
                    if (NetworkFresh(now) && candidate.Session != networkSnapshot!.Session
                        || networkSnapshot?.Session == candidate.Session
                        && (candidateStamp < networkStamp || candidate.Revision < networkSnapshot.Revision
                            || candidate.Revision == networkSnapshot.Revision && !SameChoice(candidate, networkSnapshot))
                        || snapshot?.Session == candidate.Session
                        && (candidate.Revision < snapshot.Revision
                            || candidate.Revision == snapshot.Revision && !SameChoice(candidate, snapshot))) continue;
                    // The CAND sender becomes the peer that Publish replies to.
                    networkSnapshot = candidate; networkStamp = candidateStamp; peer = sender;
                    peerSession = candidate.Session;
                    continue;
                }
                GameOverlayAction? command = null;
                string session = "";
                if (text.StartsWith("POLL|", StringComparison.Ordinal)) session = text[5..];
                else if (text.StartsWith("ACT|", StringComparison.Ordinal)) {
                    command = GameOverlayAction.Parse(text[4..], now);
                    session = command?.Session ?? "";
                }
                var current = Current(snapshot, now);
                // Only messages for the current snapshot's session bind the peer. A POLL reaches
                // ApplyAction with a null command, which does nothing.
                if (current == null || session != current.Session) continue;
                peer = sender;
                peerSession = session;
                ApplyAction(command, current);
            }
        } catch (SocketException) {
            // Retry the fixed loopback port on the next frame.
        } catch (ObjectDisposedException) {
            // Retry the fixed loopback port on the next frame.
        }
        // The snapshot is chosen again after draining, so a CAND accepted in this call takes
        // effect. The file command is applied after the UDP ones, and the revision check keeps a
        // duplicate from applying twice.
        snapshot = Current(snapshot, now);
        HasNativeUi |= gameRunning && NetworkFresh(now);
        ApplyAction(GameOverlayAction.Parse(Read("overlay_action.txt", 256) ?? "", now), snapshot);
        return snapshot;
    }

    /// <summary>Names travel as base64 so a UTF-8 name can never collide with the field separator.</summary>
    public static string Encode(string value) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes(value));

    public string BuildState(GameChoiceSnapshot? snapshot, DateTime now) {
        // Recommendations appear only when the choice is open, AutoRecognize is on and the
        // selected hero matches. The results are then filtered to the offered candidate ids,
        // keeping at most 8 in Results order.
        Recommendation[] choices = snapshot?.State == "open" && model.AutoRecognize
            && model.SelectedHero.Id == snapshot.Hero
            ? model.Results.Where(result => snapshot.Candidates.Contains(result.Chip.Id)).Take(8).ToArray()
            : Array.Empty<Recommendation>();
        var builder = new StringBuilder();
        // Writes a 14-field header line; with no snapshot, the session is empty, the revision and
        // round are 0 and the state is offline.
        builder.AppendJoin('|',
            "1",
            now.Ticks.ToString(CultureInfo.InvariantCulture),
            snapshot?.Session ?? "",
            (snapshot?.Revision ?? 0).ToString(CultureInfo.InvariantCulture),
            snapshot?.State ?? "offline",
            model.AnimationEnabled ? "1" : "0",
            model.AnimationRate.ToString(CultureInfo.InvariantCulture),
            model.FollowGame ? "1" : "0",
            (snapshot?.Round ?? 0).ToString(CultureInfo.InvariantCulture),
            Encode(model.SelectedHero.Name),
            Encode(model.SelectedMap.Name),
            Encode(model.AnimationStatus),
            choices.Length.ToString(CultureInfo.InvariantCulture),
            snapshot != null && applied.TryGetValue(snapshot.Session, out long nativeRevision)
                ? nativeRevision.ToString(CultureInfo.InvariantCulture) : "0");
        // Each recommendation adds a line with the chip id followed by nine base64 fields.
        foreach (var choice in choices) {
            builder.Append('\n').Append(choice.Chip.Id.ToString(CultureInfo.InvariantCulture));
            foreach (var part in new[] { choice.Name, choice.TierName, choice.Combined, choice.Lower,
                choice.Efficiency, choice.WinRate, choice.PickRate, choice.SampleText, choice.Earnings })
                builder.Append('|').Append(Encode(part));
        }
        return builder.ToString();
    }

    public void Publish(GameChoiceSnapshot? snapshot) {
        try {
            DateTime now = DateTime.UtcNow;
            string payload = BuildState(snapshot, now);
            // A null snapshot has a null Session, which never equals peerSession, so nothing is
            // sent.
            if (socket != null && peer != null && (snapshot?.Session == peerSession)) {
                try { socket.SendTo(Encoding.UTF8.GetBytes(payload), peer); }
                catch (SocketException) { /* The native helper is absent or busy. */ }
            }
            // The version 1 occupies index 0 and its separator index 1, so searching from 2 finds
            // the separator after the timestamp. The timestamp is therefore excluded from the
            // comparison.
            string comparable = payload[(payload.IndexOf('|', 2) + 1)..];
            if (comparable == lastPayload && now - lastWrite < TimeSpan.FromSeconds(1)) return;
            Directory.CreateDirectory(directory);
            string destination = Path.Combine(directory, "overlay_state.txt");
            // Writing to .tmp and then replacing or moving it means a reader never sees a
            // half-written file.
            File.WriteAllText(destination + ".tmp", payload);
            if (File.Exists(destination)) File.Replace(destination + ".tmp", destination, null);
            else File.Move(destination + ".tmp", destination);
            lastPayload = comparable; lastWrite = now;
        } catch (IOException) {
            // The helper can briefly hold the file open; the next frame retries.
        } catch (UnauthorizedAccessException) {
            // The helper can briefly hold the file open; the next frame retries.
        }
    }

    public void Dispose() {
        socket?.Dispose();
        socket = null;
    }
}
