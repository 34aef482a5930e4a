/*
 * Reports "started" or "stopped" only when presence flips; repeated readings return "unchanged".
 */
namespace AstralAssistant;

public sealed class GamePresenceTracker
{
    public bool Running { get; private set; }

    public string Update(bool present)
    {
        if (present == Running) return "unchanged";
        Running = present;
        return present ? "started" : "stopped";
    }
}
