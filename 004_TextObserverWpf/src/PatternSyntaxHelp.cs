namespace TextObserver.Wpf;

/// <summary>Rows of the help window's pattern table: the constructs <see cref="TextObserver.Core.Patterns.CorpusPattern"/> parses.</summary>
internal static class PatternSyntaxHelp
{
    /// <summary>
    /// SyntaxFr and SyntaxEn are one description in two languages; Example is the same for both.
    /// </summary>
    public sealed record Entry(string SyntaxFr, string SyntaxEn, string Example);

    /// <summary>
    /// The list order is the row order of the help table.
    /// </summary>
    public static IReadOnlyList<Entry> Entries { get; } =
    [
        new("Mot : forme exacte", "Word: exact form", "maison"),
        new("\"…\" : expression régulière sur la forme", "\"…\": regular expression on the form", "\"maisons?\""),
        new("[attribut=\"…\"] : lemma (l, lem), pos (tag, c), word (form, f)", "[attribute=\"…\"]: lemma (l, lem), pos (tag, c), word (form, f)", "[lemma=\"aller\"]"),
        new("Plusieurs tests sur un mot (&, virgule ou espace)", "Several tests on one token (&, comma or space)", "[lemma=\"être\" & pos=\"VER.*\"]"),
        new("[] : n'importe quel mot", "[]: any token", "le [] maison"),
        new("%c : sans distinction de casse", "%c: ignore case", "\"paris\"%c"),
        new("Répétition : * + ? {n} {n,m} {n,}", "Repetition: * + ? {n} {n,m} {n,}", "[pos=\"ADJ\"]{1,2} [pos=\"NOM\"]"),
        new("Groupe et alternatives : ( | )", "Group and alternatives: ( | )", "(le | la) maison"),
        new("Suite de mots", "Sequence of tokens", "[pos=\"DET.*\"] [pos=\"NOM\"]"),
    ];
}
