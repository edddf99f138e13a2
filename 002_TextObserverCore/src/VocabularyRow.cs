using System.Linq;

namespace TextObserver.Core;

/// <summary>One match signature and its per-file counts.</summary>
public sealed class VocabularyRow
{
    public required string Signature { get; init; }

    /// <summary>Counts of this match in each source file (the table's columns), matching <see cref="VocabularyTable.ColumnNames"/>.</summary>
    public required int[] Counts { get; set; }

    /// <summary>
    /// Nullable; when set, keeps counts separate from the mutable Counts.
    /// </summary>
    public int[]? OriginalCounts { get; set; }

    public bool Selected { get; set; } = true;

    /// <summary>
    /// Sums Counts on every read; nothing is cached.
    /// </summary>
    public int Total => Counts.Sum();
}
