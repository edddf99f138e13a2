/*
 * Scan result holding the number of files scanned, the summed issue count and every entry.
 */
namespace TextObserver.Core;

public sealed record CleanerReport(
    int FilesScanned,
    int TotalIssues,
    IReadOnlyList<CleanerIssue> Issues);
