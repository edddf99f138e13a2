/*
 * Holds one match's start and end, with an optional target span.
 */
namespace TextObserver.Core.Cwb;

public sealed record CwbMatch(int Start, int End, int? TargetStart = null, int? TargetEnd = null);
