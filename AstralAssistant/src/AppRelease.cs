/*
 * The signed release notice of an app update: package file name, its SHA-256 and size, the notes
 * shown to the user, the updater protocol and the publication time. AppUpdateService checks every
 * field after the signature.
 */
namespace AstralAssistant;

public sealed record AppRelease(string Format, string Version, string File, string Sha256, long Bytes,
    string Notes, int UpdaterProtocol, string PublishedUtc);
