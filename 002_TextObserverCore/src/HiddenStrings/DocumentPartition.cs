// Holder for strings the code hides; values are placeholders (member names), by design.
namespace TextObserver.Models;

public static class DocumentPartition
{
    public static readonly string Ungrouped = nameof(Ungrouped);
    public static readonly string Unnamed = nameof(Unnamed);
    public static readonly string UnnamedDocument = nameof(UnnamedDocument);
}
