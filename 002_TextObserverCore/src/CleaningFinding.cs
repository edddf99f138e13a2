namespace TextObserver.Core;

/// <summary>
/// Ocurrencias de un carácter o patrón problemático agrupadas por regla. 
/// </summary>
public sealed record CleaningFinding(string RuleId, int Count, IReadOnlyList<int> Lines);
