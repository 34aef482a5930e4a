/*
 * Validates the header "1|ticks|session|revision". The version must be 1, the stamp must be
 * unsigned digits, positive, not in the future and at most 5 s (50,000,000 ticks) old, the session
 * must be a GUID in N format and the revision at least 1. Any other input yields null.
 */
namespace AstralAssistant;

/// <summary>Versioned, timestamped request header shared by the native loopback clients.</summary>
public sealed record GameRequestHeader(string Session, long Revision) {
    public static GameRequestHeader? Parse(string text, DateTime now) {
        var parts = text.Split('|');
        if (parts.Length != 4 || parts[0] != "1"
            || !long.TryParse(parts[1], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out long stamp)
            || stamp <= 0 || stamp > now.Ticks || now.Ticks - stamp > 50_000_000
            || !Guid.TryParseExact(parts[2], "N", out _)
            || !long.TryParse(parts[3], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out long revision)
            || revision < 1) return null;
        return new GameRequestHeader(parts[2], revision);
    }
}
