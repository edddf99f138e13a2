/*
 * Declares immutable records for a co-occurrence query: a request holding the query, window sizes,
 * thresholds and filters; a scored line; and a result that pairs focus and window counts with the
 * lines.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace TextObserver.Core;

/// <summary>
/// Every parameter after Query has a default. Windows default to 5 on each side, minimum distances
/// to 1, MaxResults to 200, and PAttribute to "word".
/// </summary>
public sealed record CooccurrenceRequest(
    string InputPath,
    string Query,
    int LeftWindow = 5,
    int RightWindow = 5,
    int MinLeftDistance = 1,
    int MinRightDistance = 1,
    string? AntiContextToken = null,
    int MinFrequency = 1,
    int MinCount = 1,
    double MinScore = 0d,
    int MaxResults = 200,
    string? CorpusId = null,
    string? LimitStructure = null,
    string? LimitAttribute = null,
    string? LimitValue = null,
    string PAttribute = "word",
    IReadOnlyList<string>? LimitValues = null,
    bool LimitExclude = false,
    CooccurrenceFilterList? FilterList = null,
    string? PartitionAttribute = null,
    string? PartFilter = null);

/// <summary>
/// Level defaults to 1 and Via to null when a line is built from only the first five values.
/// </summary>
public sealed record CooccurrenceLine(
    string Token,
    int Count,
    int Frequency,
    double Score,
    double AverageDistance,
    int Level = 1,
    string? Via = null);

/// <summary>
/// Record equality compares Lines by reference, because list types do not supply value equality.
/// </summary>
public sealed record CooccurrenceResult(
    string Query,
    int FocusCount,
    int CorpusWindowCount,
    IReadOnlyList<CooccurrenceLine> Lines);
