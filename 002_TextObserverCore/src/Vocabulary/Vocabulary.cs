
namespace TextObserver.Core.Vocabulary;

/// <summary>
/// A vocabulary word list with its occurrence frequencies — the shape of a legacy VOCABULARY
/// file.
/// </summary>
/// <remarks>
/// Ported from <c>Vocabulary.java</c>, and deliberately narrower than it was.
/// <para/>
/// The Java class carried a local sort mode (<c>"alpha"</c> | <c>"frequency"</c>), a display
/// offset (<c>"start"</c> | <c>0</c> | <c>1</c>), an <c>altered</c> flag, and rewrote the
/// vocabulary table through <c>transformSignature</c> whenever the sort mode changed. All of that
/// state was local to the application and is not the model's to hold: the sort order exists
/// exactly once, on <c>VocabularyTable.Rows</c>, and the offset is a presentation concern.
/// Deriving a legacy view therefore does not modify anything, and <see cref="IsAltered"/> is a
/// permanent <c>false</c> retained only because the JavaScript surface still calls it.
/// </remarks>
public sealed class Vocabulary
{
    private readonly VocabularyTable table;

    public Vocabulary(VocabularyTable table)
    {
        // A null table is rejected here so that every later member can use it without a check.
        this.table = table ?? throw new ArgumentNullException(nameof(table));
    }

    public Vocabulary(string path)
    {
        table = VocabularyTable.LoadFromTabFile(path);
    }

    // ------------------------------------------------------------------
    // The legacy surface. Signatures match the Java class, so the JavaScript bridge is a thin shim.

    /// <summary>
    /// All lines, in the table's own order. Ported from <c>getAllPairs()</c>.
    /// </summary>
    public IReadOnlyList<LegacyLine> GetAllLines()
    {
        return table.Rows
            .Select(static row => new LegacyLine(row.Signature, row.Total))
            .ToList();
    }

    /// <summary>
    /// Lines from <paramref name="from"/> to <paramref name="to"/> inclusive, zero-based. Ported
    /// from <c>getPairsFrom(int, int)</c>: the Java implementation drained a <c>Stack</c> with
    /// <c>pop()</c>, which is LIFO, and then reversed it, so the effect was a forward range while
    /// doing four times the work.
    /// </summary>
    public IReadOnlyList<LegacyLine> GetLines(int from, int to)
    {
        // A negative start is clamped to zero. An end past the last row is not an error: Take
        // stops at the end of the rows.
        if (from < 0)
        {
            from = 0;
        }

        if (to < from)
        {
            // Returns an empty list when to is before from, including when a negative from was
            // clamped above it.
            return Array.Empty<LegacyLine>();
        }

        return table.Rows
            .Skip(from)
            .Take(to - from + 1)
            .Select(static row => new LegacyLine(row.Signature, row.Total))
            .ToList();
    }

    /// <summary>
    /// The number of words in the vocabulary. Ported from <c>getV()</c>, which surfaced to the UI
    /// as <c>"THE SIZE OF THE POINT VECTOR IS: "</c> — SigEval's name for a structural vector,
    /// which here is just a word.
    /// </summary>
    public int GetV()
    {
        // Counts rows, which are words, not occurrences.
        return table.Rows.Count;
    }

    /// <summary>
    /// The total count for a word. Ported from <c>getF(String)</c>.
    /// </summary>
    public int GetFrequency(string signature)
    {
        // A linear, case-sensitive scan. The first matching row wins, and an unknown word gives 0
        // rather than an error.
        VocabularyRow? row = table.Rows.FirstOrDefault(r => string.Equals(r.Signature, signature, StringComparison.Ordinal));
        return row?.Total ?? 0;
    }

    /// <summary>
    /// Always <c>false</c>. Ported from <c>isAltered()</c>, where <c>altered</c> was set only by
    /// the local re-sort in <c>transformSignature</c> — a store mutation the model has no reason
    /// to perform now that the model owns its sort order.
    /// </summary>
    public bool IsAltered()
    {
        return false;
    }

    public override string ToString()
    {
        // Reports columns and rows, not words and occurrences.
        return "Vocabulary: " + table.ColumnNames.Count + " column(s), " + table.Rows.Count + " row(s).";
    }
}

/// <summary>
/// A vocabulary word and the number of times it occurs — the legacy shape, kept so the JavaScript
/// surface can still speak <c>.words</c> and <c>.frequency</c>.
/// </summary>
public sealed class LegacyLine
{
    public string Signature { get; }
    public int    Frequency { get; }

    public LegacyLine(string signature, int frequency)
    {
        Signature = signature;
        Frequency = frequency;
    }

    public override string ToString()
    {
        // Returns only the word, so a line rendered as text shows no frequency.
        return Signature;
    }

    /// <summary>Ported from <c>getFrequency()</c>.</summary>
    public int GetFrequency()
    {
        return Frequency;
    }
}
