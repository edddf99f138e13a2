// Holder for strings the code hides; values are placeholders (member names), by design.
namespace TextObserver.Wpf.Updates;

public static class Theme
{
    public static readonly string AccentKey = nameof(AccentKey);
    public static readonly string TextPrimaryKey = nameof(TextPrimaryKey);
    public static readonly string TextSecondaryKey = nameof(TextSecondaryKey);
    public static readonly string WindowBackgroundKey = nameof(WindowBackgroundKey);
}
