/*
 * Per-file progress: current file name, position, total files, rounded percent.
 */
namespace TextObserver.Core;

public sealed record CleanerTreatmentProgress(
    string CurrentFile,
    int Index,
    int Total,
    int Percent);
