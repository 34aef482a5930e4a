/*
 * Turns a five-field, pipe-separated overlay command into a GameOverlayAction. The first four
 * fields must pass GameRequestHeader.Parse. The fifth must be a fixed action name or a rate_value_
 * action, or Parse returns null.
 */
namespace AstralAssistant;

/// <summary>Overlay action read from <c>overlay_action.txt</c> or a loopback ACT datagram; validated before it is applied.</summary>
public sealed record GameOverlayAction(string Session, long Revision, string Action) {
    /// <summary>Accepts <c>rate_value_</c> actions whose rate the model allows.</summary>
    public static bool ValidRateAction(string action) =>
        action.StartsWith("rate_value_", StringComparison.Ordinal) &&
        double.TryParse(action[11..], System.Globalization.NumberStyles.AllowDecimalPoint,
            System.Globalization.CultureInfo.InvariantCulture, out double rate) &&
        Model.ValidAnimationRate(rate);

    public static GameOverlayAction? Parse(string text, DateTime now) {
        var parts = text.Split('|');
        if (parts.Length != 5) return null;
        // Rejoining the first four fields rebuilds the header text that GameRequestHeader.Parse
        // expects.
        var header = GameRequestHeader.Parse(string.Join("|", parts.Take(4)), now);
        if (header == null || !(parts[4] is "animation_toggle" or "rate_1_5" or "rate_2" or "rate_3"
            or "rate_4" or "rate_5" or "popup_toggle" || ValidRateAction(parts[4]))) return null;
        return new GameOverlayAction(header.Session, header.Revision, parts[4]);
    }
}
