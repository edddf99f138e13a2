// Holder for strings the code hides; values are placeholders (member names), by design.
namespace TextObserver.Core;

public static class DicoConstantes
{
    public static readonly string defaultCharset = nameof(defaultCharset);
    public static readonly string defaultSeparator = nameof(defaultSeparator);
}
