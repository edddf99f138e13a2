namespace TextObserver.Core;

/// <summary>Classifies surface tokens for indexing (punctuation vs lexical).</summary>
public static class TokenClass
{
    /// <summary>Property whose values give the canonical (case-folded) form of a token.</summary>
    public const string CanonicalCase = TaggedProperty.Word;

    /// <summary>True when the token is entirely punctuation or symbols (no letters/digits).</summary>
    public static bool IsPunctuation(string token)
    {
        // Null, empty and whitespace-only tokens count as punctuation, so callers that skip
        // punctuation also skip blanks.
        if (string.IsNullOrWhiteSpace(token))
            return true;
        foreach (var c in token)
        {
            // One letter or digit anywhere makes the token lexical, so a token like "3." is a
            // word.
            if (char.IsLetterOrDigit(c))
                return false;
        }

        return true;
    }

    public static bool IsWord(string token) => !IsPunctuation(token);
}
