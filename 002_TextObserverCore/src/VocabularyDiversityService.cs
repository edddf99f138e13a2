/*
 * Computes lexical diversity measures for each column of a vocabulary table and, optionally, for
 * the whole corpus, where each row's counts are summed across columns. Analyse scans every row
 * once per column, collecting four things: token total, type count, sum of squared counts and a
 * frequency spectrum. It passes these to BuildPoint, which derives the ratios and indices. The
 * token sizes of the non-empty parts give the smallest and largest lengths, and ComparabilityNote
 * uses them to decide whether to attach a caution. DiversityIndexes is a static description list
 * that the calculation does not read.
 */
using System.Runtime.CompilerServices;

namespace TextObserver.Core;

/// <summary>
/// One column's lexical diversity.
/// </summary>
public sealed record VocabularyDiversityPoint(
    string Part,
    int Tokens,
    int Types,
    int Hapax,
    double HapaxShare,
    double TypeTokenRatio,
    double Guiraud,
    double Herdan,
    double YuleK,
    IReadOnlyList<int> Spectrum);

/// <summary>What the analytics task asks of the current vocabulary table.</summary>
public sealed record VocabularyDiversityRequest(
    VocabularyTable Table,
    bool IncludeWholeCorpus = true,
    int SpectrumLength = 10);

/// <summary>Per-part diversity plus, when asked, the same measures for the whole corpus.</summary>
public sealed record VocabularyDiversityResult(
    IReadOnlyList<VocabularyDiversityPoint> Parts,
    VocabularyDiversityPoint? WholeCorpus,
    int SmallestPart,
    int LargestPart,
    string? Note)
{
    /// <summary>
    /// Parts holds one point per column even when that column is empty, so this is false only after
    /// the early return for a table with no columns or rows.
    /// </summary>
    public bool HasData => Parts.Count > 0;
}

/// <summary>
/// Vocabulary richness for the current vocabulary table.
///
/// Each part's point carries the hapax legomena count (V(1)), the V(m) spectrum and the
/// type-token ratio, Guiraud, Herdan and Yule's K indices. When the parts differ widely in length
/// a comparability note is added to the result.
/// </summary>
public sealed class VocabularyDiversityService
{
    /// <summary>
    /// How unequal two parts may be before the comparability note appears.
    /// </summary>
    public const double ComparabilityRatio = 2.0;

    /// <summary>The diversity measures described, in display order.</summary>
    public static readonly IReadOnlyList<DiversityIndex> DiversityIndexes =
    [
        new("Hapax legomena", "V(1)", LengthSensitive: false, HigherMeansRicher: false,
            "Raw types encountered exactly once — the task's first yardstick. A counting of the rarest, not yet a corrected richness measure, and not fair like-for-like: it over-rewards longer texts."),
        new("Type–token ratio", "V/N", LengthSensitive: true, HigherMeansRicher: true,
            "Types divided by total tokens. The simplest measure, but it falls roughly as 1/√N, so it is meaningless across texts of very different lengths."),
        new("Guiraud’s R", "V / √N", LengthSensitive: true, HigherMeansRicher: true,
            "The ratio divided by the square root of the length. A first-order correction; still rises somewhat with N, so it is only crudely fair."),
        new("Herdan’s C", "log V / log N", LengthSensitive: true, HigherMeansRicher: true,
            "Types as a power of total tokens. Nearly length-independent, but rises towards 1 as a text grows mostly repetitive."),
        new("Yule’s K", "10⁴ · (S₂ − N) / N²", LengthSensitive: true, HigherMeansRicher: true,
            "A concentration measure rather than a ratio: small when usage is spread evenly across the vocabulary, large when a few words dominate. Length-independent by construction."),
    ];

    public VocabularyDiversityResult Analyse(VocabularyDiversityRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.Table);

        var table = request.Table;
        // Spectrum length is kept within 1 to 50, so a request of 0 becomes 1 and a request of 100
        // becomes 50.
        var spectrumLength = Math.Clamp(request.SpectrumLength, 1, 50);
        int width = table.ColumnNames.Count;

        // An empty table yields no parts, no whole-corpus point, zero sizes and no note.
        if (width == 0 || table.Rows.Count == 0)
        {
            return new VocabularyDiversityResult(Array.Empty<VocabularyDiversityPoint>(), null, 0, 0, null);
        }

        var parts = new List<VocabularyDiversityPoint>(width);
        for (int c = 0; c < width; c++)
        {
            ct.ThrowIfCancellationRequested();

            long tokens = 0;
            long squares = 0;
            int types = 0;
            var spectrum = new int[spectrumLength];
            foreach (var row in table.Rows)
            {
                // A row whose Counts array is shorter than the column list contributes nothing to
                // this column instead of throwing.
                if (row.Counts.Length <= c)
                {
                    continue;
                }

                int count = row.Counts[c];
                // Zero and negative counts are skipped, so they add neither a type nor tokens.
                if (count <= 0)
                {
                    continue;
                }

                types++;
                tokens += count;
                // The cast to long happens before multiplying so the square of a large count is
                // not computed in int.
                squares += (long)count * count;
                // spectrum[m-1] counts the types seen exactly m times. Counts above the spectrum
                // length still add to types and tokens but not to the spectrum. For example,
                // counts 1, 1, 3 and 12 with length 10 give spectrum[0]=2 and spectrum[2]=1.
                if (count <= spectrumLength)
                {
                    spectrum[count - 1]++;
                }
            }

            parts.Add(BuildPoint(table.ColumnNames[c], tokens, types, squares, spectrum));
        }

        VocabularyDiversityPoint? whole = null;
        if (request.IncludeWholeCorpus)
        {
            ct.ThrowIfCancellationRequested();

            long tokens = 0;
            long squares = 0;
            int types = 0;
            var spectrum = new int[spectrumLength];
            foreach (var row in table.Rows)
            {
                // Each row becomes one type whose frequency is its total over all columns, so
                // counts [2, 0, 1] give one type of 3 tokens.
                int count = row.Counts.Length == 0 ? 0 : row.Counts.Sum();
                if (count <= 0)
                {
                    continue;
                }

                types++;
                tokens += count;
                squares += (long)count * count;
                if (count <= spectrumLength)
                {
                    spectrum[count - 1]++;
                }
            }

            whole = BuildPoint("Whole corpus", tokens, types, squares, spectrum);
        }

        // Empty columns are left out so they cannot pull the smallest size to 0 and suppress the
        // note.
        var realised = parts.Where(static p => p.Tokens > 0).Select(static p => p.Tokens).ToList();
        int smallest = realised.Count == 0 ? 0 : realised.Min();
        int largest = realised.Count == 0 ? 0 : realised.Max();

        return new VocabularyDiversityResult(parts, whole, smallest, largest, ComparabilityNote(smallest, largest));
    }

    /// <summary>
    /// The standing caution that parts of very different length should not be compared directly. Null
    /// when the parts are of comparable length.
    /// </summary>
    public static string? ComparabilityNote(int smallest, int largest)
    {
        // With no realised parts both sizes are 0, so no note is produced.
        if (smallest <= 0 || largest <= 0)
        {
            return null;
        }

        double ratio = (double)largest / smallest;
        // For example, 1,000 against 2,500 tokens gives 2.5 and produces the note, while 1,000
        // against 1,900 gives 1.9 and returns null.
        if (ratio < ComparabilityRatio)
        {
            return null;
        }

        return
            $"The shortest part realised is {smallest:N0} tokens against {largest:N0} for the longest — a ratio of {ratio:F1}\u00d7. " +
            "V(1) and V(m), and the ranges between adjacent parts (which borrow their line from the two endpoints), " +
            "all reward length by construction, so their shapes are describing different lengths rather than a " +
            "change in how the text is written. Prefer the normalised and length-corrected measures below, which fix only part of that.";
    }

    private static VocabularyDiversityPoint BuildPoint(string part, long tokens, int types, long squares, int[] spectrum)
    {
        // The hapax count is the first spectrum slot, the types occurring exactly once.
        int hapax = spectrum.Length == 0 ? 0 : spectrum[0];

        double ttr = tokens > 0 ? (double)types / tokens : 0;
        double guiraud = tokens > 0 ? types / Math.Sqrt(tokens) : 0;
        // Both values must exceed 1 because log 1 is 0, which would make the divisor zero when
        // tokens is 1.
        double herdan = tokens > 1 && types > 1 ? Math.Log(types) / Math.Log(tokens) : 0;
        // For counts 1, 1 and 2: N=4 and S₂=6, so K = 10000·(6−4)/16 = 1250.
        double yuleK = tokens > 0 ? 10000.0 * (squares - tokens) / ((double)tokens * tokens) : 0;

        // Tokens is summed as a long and capped at int.MaxValue to fit the record's int field.
        return new VocabularyDiversityPoint(
            part,
            Tokens: (int)Math.Min(tokens, int.MaxValue),
            Types: types,
            Hapax: hapax,
            HapaxShare: types > 0 ? (double)hapax / types : 0,
            TypeTokenRatio: ttr,
            Guiraud: guiraud,
            Herdan: herdan,
            YuleK: yuleK,
            Spectrum: spectrum);
    }
}
