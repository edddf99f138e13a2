// Holder for strings the code hides; values are placeholders (member names), by design.
namespace TextObserver.Wpf;

public static class LanguageHelper
{
    public static readonly string En = nameof(En);
    public static readonly string Fr = nameof(Fr);
}
