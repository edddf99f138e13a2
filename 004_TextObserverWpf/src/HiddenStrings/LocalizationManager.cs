// Holder for strings the code hides; values are placeholders (member names), by design.
namespace TextObserver.Wpf;

public static class LocalizationManager
{
    public static readonly string HelpExampleBaseLabelSeparator = nameof(HelpExampleBaseLabelSeparator);
    public static readonly string HelpExampleTitleEnPrefix = nameof(HelpExampleTitleEnPrefix);
    public static readonly string HelpExampleTitleFrPrefix = nameof(HelpExampleTitleFrPrefix);
    public static readonly string HelpExampleYAxisTitleEn = nameof(HelpExampleYAxisTitleEn);
    public static readonly string HelpExampleYAxisTitleFr = nameof(HelpExampleYAxisTitleFr);
    public static readonly string HelpWindowPatternExampleColumnHeaderEn = nameof(HelpWindowPatternExampleColumnHeaderEn);
    public static readonly string HelpWindowPatternExampleColumnHeaderFr = nameof(HelpWindowPatternExampleColumnHeaderFr);
    public static readonly string HelpWindowPatternSyntaxColumnHeaderEn = nameof(HelpWindowPatternSyntaxColumnHeaderEn);
    public static readonly string HelpWindowPatternSyntaxColumnHeaderFr = nameof(HelpWindowPatternSyntaxColumnHeaderFr);
    public static readonly string HelpWindowTitleEn = nameof(HelpWindowTitleEn);
    public static readonly string HelpWindowTitleFr = nameof(HelpWindowTitleFr);
}
