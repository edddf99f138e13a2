namespace TextObserver.Core;

/// <summary>
/// Chooses how vocabulary rows are ordered: by frequency, alphabetically, by unit length, alphabetically by the
/// lemma (first part of a "lemme_pos" signature) or in source order (rows as built, first occurrence first).
/// </summary>
public enum VocabularySortMode
{
    Frequency,
    Lexicographic,
    UnitLength,
    LemmatizedAlphabetical,
    SourceOrder
}
