/*
 * Carries the message text of a pattern the parser rejects.
 */
namespace TextObserver.Core.Patterns;

public sealed class CorpusPatternException : Exception
{
    public CorpusPatternException(string message) : base(message)
    {
    }
}
