/*
 * Immutable record of one report entry: file, issue label, lines text, count.
 */
namespace TextObserver.Core;

public sealed record CleanerIssue(string FileName, string IssueType, string Lines, int Count);
