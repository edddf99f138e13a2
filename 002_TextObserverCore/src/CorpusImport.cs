/*
 * Immutable records holding the paths, options and counts passed into and out of corpus imports.
 */
namespace TextObserver.Core;

public sealed record TxtCorpusImportRequest(string InputTextPath, string OutputTabPath, bool Lowercase = true, string? PartitionAttribute = null, string PAttribute = "word");

public sealed record TxtCorpusImportResult(string OutputTabPath, int UniqueTerms, int TotalTokens);

/// <summary>
/// Encoding defaults to Windows-1252 unless another name is given.
/// </summary>
public sealed record LexicoImportRequest(string InputPath, string OutputTabPath, string EncodingName = "Windows-1252");
