// Holder for strings the code hides; values are placeholders (member names), by design.
namespace TextObserver.Services;

public static class AlcesteDocumentParser
{
    public static readonly string MarkerPrefix = nameof(MarkerPrefix);
    public static readonly string NewInstruction = nameof(NewInstruction);
}
