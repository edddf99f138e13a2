// Holder for strings the code hides; values are placeholders (member names), by design.
namespace TextObserver.Models;

public static class TonalemeFields
{
    public static readonly string Sample = nameof(Sample);
}
