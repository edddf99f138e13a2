/*
 * Treatment outcome: treated count, failed count, and one message per failure.
 */
namespace TextObserver.Core;

public sealed record CleanerTreatmentResult(
    int FilesTreated,
    int FilesFailed,
    IReadOnlyList<string> Errors);
