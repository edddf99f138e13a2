/*
 * Carries everything needed to build a concordance: a path and query the service requires to be
 * non-blank, context sizes defaulting to 5, a 500-line cap and optional limit settings.
 */
namespace TextObserver.Core;

public sealed record ConcordanceRequest(
    string InputPath,
    string Query,
    int LeftContextSize = 5,
    int RightContextSize = 5,
    int MaxLines = 500,
    string? CorpusId = null,
    string? LimitStructure = null,
    string? LimitAttribute = null,
    string? LimitValue = null,
    string PAttribute = "word",
    IReadOnlyList<string>? LimitValues = null,
    bool LimitExclude = false,
    string? PartitionAttribute = null,
    string? SourceCorpusPath = null,
    IReadOnlyList<string>? SearchDirectories = null);
