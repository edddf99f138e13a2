namespace TextObserver.Core;

/// <summary>
/// Resultado de analizar un corpus antes de limpiarlo. <see cref="HasIssues"/> indica si la limpieza tendrá trabajo que hacer;
/// la lista viene ordenada de mayor a menor número de ocurrencias.
/// </summary>
public sealed record CleaningReport(IReadOnlyList<CleaningFinding> Findings, int LineCount)
{
    /// <summary>
    /// True only when at least one rule matched; an empty text or one with no problem characters
    /// yields no findings.
    /// </summary>
    public bool HasIssues => Findings.Count > 0;

    /// <summary>Suma de ocurrencias de todas las reglas.</summary>
    public int TotalCount => Findings.Sum(f => f.Count);
}
