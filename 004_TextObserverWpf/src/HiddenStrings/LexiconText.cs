// Holder for strings the code hides; values are placeholders (member names), by design.
namespace TextObserver.Wpf;

public static class LexiconText
{
    public static string T(string key, string language) => key;
    public static readonly string French = nameof(French);
    public static readonly string NotAvailable = nameof(NotAvailable);
}
