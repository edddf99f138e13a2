// Holder for strings the code hides; values are placeholders (member names), by design.
namespace TextObserver.Core;

public static class CwbPaths
{
    public static readonly string TokenExtension = nameof(TokenExtension);
}
