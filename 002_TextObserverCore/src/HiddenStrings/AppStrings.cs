// Holder for strings the code hides; values are placeholders (member names), by design.
namespace TextObserver.Core;

public sealed partial class AppStrings
{
    public static AppStrings Current { get; } = new();

    public string PoolingCwbPAttributeNoTokenStreamFormat(params object?[] values) => nameof(PoolingCwbPAttributeNoTokenStreamFormat) + " " + string.Join(" ", values);
    public string PoolingCwbRequiresIndexedAnnotatedInput => nameof(PoolingCwbRequiresIndexedAnnotatedInput);
}
