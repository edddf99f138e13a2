/*
 * Holds on/off switches for text-cleaning steps. The first eight, from RemoveTabs through
 * NormalizeDoubleQuotes, default to on. The rest, from ReplaceLessThan onward, default to off
 * until a caller sets them.
 */
namespace TextObserver.Core;

public sealed class CleaningOptions
{
    public bool RemoveTabs { get; set; } = true;
    public bool CollapseTripleQuotes { get; set; } = true;
    public bool ReplaceAmpersand { get; set; } = true;

    public bool NormalizeApostrophes { get; set; } = true;
    public bool ReplacePoints { get; set; } = true;
    public bool ReplaceLigatures { get; set; } = true;
    public bool ReplaceEllipsis { get; set; } = true;
    public bool NormalizeDoubleQuotes { get; set; } = true;
    public bool ReplaceLessThan { get; set; }

    public bool ReplaceCopyright { get; set; }
    public bool ReplaceTrademark { get; set; }
    public bool ReplaceAtSymbol { get; set; }
    public bool ReplaceParagraphSign { get; set; }
    public bool RemoveSpecialChars { get; set; }
    public bool WrapInXmlTags { get; set; }
}
