namespace TextObserver.Core.Importing.Filters;

/// <summary>States of the tokeniser filter's line scanner.</summary>
public static class TokeniserStates
{
    public const string SearchWordTagPair = nameof(SearchWordTagPair);
    public const string SearchSentStart = nameof(SearchSentStart);
    public const string SearchOpenTokTag = nameof(SearchOpenTokTag);
    public const string SearchMwuTokTag = nameof(SearchMwuTokTag);
    public const string SearchTokTag = nameof(SearchTokTag);
}
