// Holder for strings the code hides; values are placeholders (member names), by design.
namespace TextObserver.Core;

public static class SiteString
{
    public static string f1662() => nameof(f1662);
    public static string f1663() => nameof(f1663);
}
