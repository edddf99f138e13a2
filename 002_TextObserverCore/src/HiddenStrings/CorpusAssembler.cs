// Holder for strings the code hides; values are placeholders (member names), by design.
namespace TextObserver.Core;

public static class CorpusAssembler
{
    public static readonly string CanonicalMarker = nameof(CanonicalMarker);
}
