// Holder for strings the code hides; values are placeholders (member names), by design.
namespace TextObserver.Core;

public static class ParsedFileCodec
{
    public static readonly string Scheme = nameof(Scheme);
}
