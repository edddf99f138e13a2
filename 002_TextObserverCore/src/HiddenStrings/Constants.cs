// Holder for strings the code hides; values are placeholders (member names), by design.
namespace TextObserver.Core;

public static class Constants
{
    public static readonly string Id = nameof(Id);
}
