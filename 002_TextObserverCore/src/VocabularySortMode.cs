namespace TextObserver.Core;

/// <summary>
/// Chooses how vocabulary rows are ordered: by frequency, alphabetically or by unit length.
/// </summary>
public enum VocabularySortMode
{
    Frequency,
    Lexicographic,
    UnitLength
}
