// Holder for strings the code hides; values are placeholders (member names), by design.
namespace TextObserver.Core;

public static partial class UiText
{
    public static readonly string ConcordanceBuildFailed = nameof(ConcordanceBuildFailed);
    public static readonly string ConcordanceNoProviders = nameof(ConcordanceNoProviders);
    public static readonly string ConcordanceQueryRequired = nameof(ConcordanceQueryRequired);
    public static readonly string InputPathRequired = nameof(InputPathRequired);
}
