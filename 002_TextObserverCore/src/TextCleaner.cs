namespace TextObserver.Core;

/// <summary>Character clean-up applied before tokenizing or tagging, with the cleaner's default rules.</summary>
public static class TextCleaner
{
    public static string Clean(string text) => CorpusCleanerService.CleanText(text, new CleaningOptions());
}
