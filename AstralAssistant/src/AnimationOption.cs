/*
 * Pairs an animation rate value with a name as one immutable record.
 */
namespace AstralAssistant;
public sealed record AnimationOption(double Rate, string Name);
