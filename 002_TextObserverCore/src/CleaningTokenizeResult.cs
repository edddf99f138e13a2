/*
 * Tokenizer output: unknown tokens with int lists, and character errors, ordinal-keyed.
 */
namespace TextObserver.Core;

public sealed class CleaningTokenizeResult
{
    public Dictionary<string, List<int>> UnknownWords { get; } = new(StringComparer.Ordinal);
    public HashSet<string> CharacterErrors { get; } = new(StringComparer.Ordinal);
}
