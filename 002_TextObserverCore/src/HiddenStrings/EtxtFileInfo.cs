// Holder for strings the code hides; values are placeholders (member names), by design.
namespace TextObserver.Core;

public static class EtxtFileInfo
{
    public static readonly string CanonicalExtension = nameof(CanonicalExtension);
}
