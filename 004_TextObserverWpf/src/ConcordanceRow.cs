using System.Windows.Media;

namespace TextObserver.Wpf;

/// <summary>
/// One visible concordance line in the popup: left context, keyword and right context, then the
/// partition and an annotation, plus the match and the token range it came from.
/// </summary>
internal sealed class PopupConcordanceRow
{
    /// <summary>
    /// Every text column starts from the same shared default rather than null, so bindings never
    /// get a null string.
    /// </summary>
    public string LeftContext    { get; init; } = InterfaceTexts.av();
    public string Keyword        { get; init; } = InterfaceTexts.av();
    public string RightContext   { get; init; } = InterfaceTexts.av();
    public string Partition      { get; init; } = InterfaceTexts.av();
    public string Annotation     { get; init; } = InterfaceTexts.av();
    /// <summary>
    /// MatchIndex and the token range point back into the source text so a selected row can be
    /// located there.
    /// </summary>
    public int MatchIndex      { get; init; }
    public int StartTokenIndex { get; init; }
    public int EndTokenIndex   { get; init; }
}

/// <summary>Per-token co-occurrence statistics.</summary>
internal sealed class PopupCoocRow
{
    public string Token            { get; init; } = InterfaceTexts.av();
    public int Count             { get; init; }
    public int Frequency         { get; init; }
    public double Score            { get; init; }
    public double AverageDistance  { get; init; }
    /// <summary>
    /// Already in pixels, so the view binds it straight to the rectangle width with no converter.
    /// </summary>
    public double ScoreBarWidth    { get; init; }   // pre-computed pixels for the fill rectangle
}

/// <summary>
/// One row in the popup's specificity grid.
/// </summary>
internal sealed class PopupSpecifRow
{
    public string   Term            { get; init; } = InterfaceTexts.av();
    public int      Frequency       { get; init; }
    public double   Score           { get; init; }
    public int      TotalFrequency  { get; init; }
    public double   BarWidth        { get; init; }
    /// <summary>
    /// Defaults apply when a row is built without colours; each row can still carry its own
    /// brushes.
    /// </summary>
    public Brush    BarColor        { get; init; } = Brushes.SteelBlue;
    public Brush    ScoreColor      { get; init; } = Brushes.LightBlue;
}

/// <summary>
/// One bar in the frequency chart.
/// </summary>
internal sealed class PopupFreqItem
{
    public string Part     { get; init; } = InterfaceTexts.av();
    public int    Count    { get; init; }
    /// <summary>
    /// Width in pixels computed by the producer, like the other bar widths, not a share of the
    /// total.
    /// </summary>
    public double BarWidth { get; init; }
}
