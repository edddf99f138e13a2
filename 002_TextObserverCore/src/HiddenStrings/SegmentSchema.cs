// Holder for strings the code hides; values are placeholders (member names), by design.
namespace TextObserver.Core;

public static class SegmentSchema
{
    public static readonly string AgatiAttribute = nameof(AgatiAttribute);
    public static readonly string BookAttribute = nameof(BookAttribute);
    public static readonly string ChapterAttribute = nameof(ChapterAttribute);
    public static readonly string GhatikaAttribute = nameof(GhatikaAttribute);
    public static readonly string MinsAttribute = nameof(MinsAttribute);
    public static readonly string MinuteAttribute = nameof(MinuteAttribute);
    public static readonly string ParaAttribute = nameof(ParaAttribute);
}
