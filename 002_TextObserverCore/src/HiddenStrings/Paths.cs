// Holder for strings the code hides; values are placeholders (member names), by design.
namespace TextObserver.Core;

public static class Paths
{
    public static readonly string CorpusDir = nameof(CorpusDir);
}
