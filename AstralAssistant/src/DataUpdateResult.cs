/*
 * Result of a data update: changed flag, message and dataset.
 */
namespace AstralAssistant;

public sealed record DataUpdateResult(bool Updated, string Message, Dataset Dataset);
