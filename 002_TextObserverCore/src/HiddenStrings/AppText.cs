// Holder for strings the code hides; values are placeholders (member names), by design.
namespace TextObserver.Core;

public static class AppText
{
    public static readonly string All = nameof(All);
    public static string Get(string text) => text;
}
