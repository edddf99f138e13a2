// Holder for strings the code hides; values are placeholders (member names), by design.
namespace TextObserver.Core;

public static class FileLabels
{
    public static readonly string DefaultColumnName = nameof(DefaultColumnName);
    public static readonly string DefaultPropertyHeader = nameof(DefaultPropertyHeader);
}
