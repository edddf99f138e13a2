/*
 * One concordance hit: keyword, surrounding context, token span and partition label.
 */
namespace TextObserver.Core;

public sealed record class ConcordanceLine(
    int MatchIndex,
    string LeftContext,
    string Keyword,
    string RightContext,
    int StartTokenIndex,
    int EndTokenIndex,
    string Partition = "");
