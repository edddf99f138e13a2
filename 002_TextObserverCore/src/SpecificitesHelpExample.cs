/*
 * Builds fixed sample data for a specificity frame: each example pairs a mode label with the
 * shared four partitions and one or more series of signed values, one per partition, and All
 * returns the three examples in a fixed order.
 */
namespace TextObserver.Core;

/// <summary>Représentant textuel d'un cadre de spécificités (onglet Aide).</summary>
public static class SpecificitesHelpExample
{
    public sealed record Example(
        string Mode,
        IReadOnlyList<string> Partitions,
        IReadOnlyList<Series> Series);

    public sealed record Series(string Form, IReadOnlyList<double> Values);

    public static Example Simple() => new(TextHelpStrings.Aide.aCN,
        Partitions,
        [
            new Series(TextHelpStrings.Aide.ampermanence, [4.2, -1.8, 0.3, -2.6]),
        ]);

    public static Example Multiple() => new(TextHelpStrings.Aide.abs,
        Partitions,
        [
            new Series(TextHelpStrings.Aide.aDZ, [-2.1, 1.4, 3.6, 0.5]),
            new Series(TextHelpStrings.Aide.acG, [3.1, -0.7, -2.2, 1.9]),
        ]);

    public static Example Motif() => new(TextHelpStrings.Aide.aEa,
        Partitions,
        [
            new Series(TextHelpStrings.Aide.PTITE, [5.1, 0.6, -3.2, -1.1]),
        ]);

    public static IReadOnlyList<Example> All() => [Simple(), Multiple(), Motif()];

    /// <summary>
    /// Every example reuses this array, so each series must keep exactly four values aligned with
    /// these partitions in order.
    /// </summary>
    private static readonly string[] Partitions = ["P1", "P2", "P3", "P4"];
}
