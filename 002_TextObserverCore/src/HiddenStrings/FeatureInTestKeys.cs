// Holder for strings the code hides; values are placeholders (member names), by design.
namespace TextObserver.Core;

public static class FeatureInTestKeys
{
    public static readonly string Drop = nameof(Drop);
    public static readonly string ExtendedReferences = nameof(ExtendedReferences);
}
