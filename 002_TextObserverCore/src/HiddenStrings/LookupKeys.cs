// Holder for strings the code hides; values are placeholders (member names), by design.
namespace TextObserver.Core;

public static class LookupKeys
{
    public static readonly string TextSeparator = nameof(TextSeparator);
}
