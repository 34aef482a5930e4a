/*
 * One game client found on disk: the path of AstralParty_CN.exe and where it was found (Steam, a
 * saved choice or a manual pick). DirectoryPath is the client's folder, the root of its data.
 */
namespace AstralAssistant;

public sealed record GameInstallation(string ExecutablePath, string Source)
{
    public string DirectoryPath => Path.GetDirectoryName(ExecutablePath)!;
}
