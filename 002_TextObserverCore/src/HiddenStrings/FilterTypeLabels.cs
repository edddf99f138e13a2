// Holder for strings the code hides; values are placeholders (member names), by design.
namespace TextObserver.Core;

public static class FilterTypeLabels
{
    public static readonly string CqpAttributeSeparator = nameof(CqpAttributeSeparator);
    public static readonly string CqpFirstEscapeReplacement = nameof(CqpFirstEscapeReplacement);
    public static readonly string CqpFirstEscapeSource = nameof(CqpFirstEscapeSource);
    public static readonly string CqpSecondEscapeReplacement = nameof(CqpSecondEscapeReplacement);
    public static readonly string CqpSecondEscapeSource = nameof(CqpSecondEscapeSource);
    public static readonly string CqpSelectorClose = nameof(CqpSelectorClose);
    public static readonly string CqpSelectorOpen = nameof(CqpSelectorOpen);
    public static readonly string CqpValueClose = nameof(CqpValueClose);
    public static readonly string CqpValueOpen = nameof(CqpValueOpen);
    public static readonly string CqpWrapClose = nameof(CqpWrapClose);
    public static readonly string CqpWrapOpen = nameof(CqpWrapOpen);
    public static readonly string RegistryPathMustNotBeEmpty_ExpectedDir = nameof(RegistryPathMustNotBeEmpty_ExpectedDir);
    public static readonly string _CodePoint_002E = nameof(_CodePoint_002E);
}
