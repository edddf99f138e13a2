// Holder for strings the code hides; values are placeholders (member names), by design.
namespace TextObserver.Models;

public static class TonalemeXml
{
    public static readonly string Lemma = nameof(Lemma);
    public static readonly string Mfs = nameof(Mfs);
    public static readonly string Pos = nameof(Pos);
    public static readonly string TextElement = nameof(TextElement);
}
