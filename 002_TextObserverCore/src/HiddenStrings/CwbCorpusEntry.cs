// Holder for strings the code hides; values are placeholders (member names), by design.
namespace TextObserver.Core;

public static class CwbCorpusEntry
{
    public static readonly string VirtualPrefix = nameof(VirtualPrefix);
}
