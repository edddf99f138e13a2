// Holder for strings the code hides; values are placeholders (member names), by design.
namespace TextObserver.Core;

public sealed partial class AppStrings
{
    public static readonly string EnCsvExportOk = nameof(EnCsvExportOk);
    public static readonly string EnFrequencyDisplay = nameof(EnFrequencyDisplay);
    public static readonly string EnPlotsData = nameof(EnPlotsData);
    public static readonly string FrAffichageFrequentiel = nameof(FrAffichageFrequentiel);
    public static readonly string FrCsvEigenHeader = nameof(FrCsvEigenHeader);
    public static readonly string FrCsvExportOk = nameof(FrCsvExportOk);
    public static readonly string FrCsvFilter = nameof(FrCsvFilter);
    public static readonly string FrCsvRowHeader = nameof(FrCsvRowHeader);
    public static readonly string FrFileNameCols = nameof(FrFileNameCols);
    public static readonly string FrFileNameEigen = nameof(FrFileNameEigen);
    public static readonly string FrFileNameRows = nameof(FrFileNameRows);
    public static readonly string FrPlotsData = nameof(FrPlotsData);
}
