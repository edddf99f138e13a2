namespace TextObserver.Core;

/// <summary>
/// A contiguous window cut from a corpus token stream.
/// </summary>
/// <param name="Tokens">Tokens of the window.</param>
/// <param name="GlobalStartIndex">Index of the first returned token within the full token stream.</param>
/// <param name="FocusOffset">Offset of the requested focus token within <paramref name="Tokens" />.</param>
/// <param name="Partition">Partition the focus token belongs to.</param>
public sealed record CorpusTextExcerpt(
    IReadOnlyList<string> Tokens,
    int GlobalStartIndex,
    int FocusOffset,
    string Partition);
