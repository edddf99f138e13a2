namespace TextObserver.Core;

public static partial class CorpusSegmentReader
{
    // Names of the Lexico format's internal variables (hidden strings: placeholders, by design).
    private const string LxVarDoubleLeftParen = nameof(LxVarDoubleLeftParen);
    private const string LxVarParenLeftParen = nameof(LxVarParenLeftParen);
}
