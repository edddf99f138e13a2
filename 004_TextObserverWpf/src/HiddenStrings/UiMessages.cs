// Holder for strings the code hides; values are placeholders (member names), by design.
namespace TextObserver.Wpf;

public static class UiMessages
{
    public static readonly string EnAddDataset = nameof(EnAddDataset);
    public static readonly string EnAnalysisWarningTitle = nameof(EnAnalysisWarningTitle);
    public static readonly string EnMissingInputTitle = nameof(EnMissingInputTitle);
    public static readonly string EnNeedTwoDatasets = nameof(EnNeedTwoDatasets);
    public static readonly string EnNeedsTableInputBase = nameof(EnNeedsTableInputBase);
    public static readonly string EnNeedsTableInputColumns = nameof(EnNeedsTableInputColumns);
    public static readonly string EnSequenceFailedTitle = nameof(EnSequenceFailedTitle);
    public static readonly string FrAddDataset = nameof(FrAddDataset);
    public static readonly string FrAnalysisWarningTitle = nameof(FrAnalysisWarningTitle);
    public static readonly string FrContexteSep = nameof(FrContexteSep);
    public static readonly string FrLocaleCode = nameof(FrLocaleCode);
    public static readonly string FrMissingInputTitle = nameof(FrMissingInputTitle);
    public static readonly string FrNeedTwoDatasets = nameof(FrNeedTwoDatasets);
    public static readonly string FrNeedsTableInputBase = nameof(FrNeedsTableInputBase);
    public static readonly string FrNeedsTableInputColumns = nameof(FrNeedsTableInputColumns);
    public static readonly string FrSequenceFailedTitle = nameof(FrSequenceFailedTitle);
}
