// Holder for strings the code hides; values are placeholders (member names), by design.
namespace TextObserver.Wpf;

public static class Txt
{
    public static readonly string CsvFieldSep = nameof(CsvFieldSep);
    public static readonly string CsvHeaderPart = nameof(CsvHeaderPart);
    public static readonly string CsvHeaderWord = nameof(CsvHeaderWord);
    public static readonly string CsvQuote = nameof(CsvQuote);
    public static readonly string CsvQuoteSep = nameof(CsvQuoteSep);
    public static readonly string CsvSepQuote = nameof(CsvSepQuote);
    public static readonly string FreqVsCorpusEnd = nameof(FreqVsCorpusEnd);
    public static readonly string FreqVsCorpusMid = nameof(FreqVsCorpusMid);
    public static readonly string LbCommaSep = nameof(LbCommaSep);
    public static readonly string LbCsvFilter = nameof(LbCsvFilter);
    public static readonly string LbEllipsis = nameof(LbEllipsis);
    public static readonly string LbEmpty = nameof(LbEmpty);
    public static readonly string LbPlus = nameof(LbPlus);
    public static readonly string LbSpace = nameof(LbSpace);
    public static readonly string LbSpecifComputing = nameof(LbSpecifComputing);
    public static readonly string LbSpecifComputingEn = nameof(LbSpecifComputingEn);
    public static readonly string LbSpecifCsvSaved = nameof(LbSpecifCsvSaved);
    public static readonly string LbSpecifCsvSavedEn = nameof(LbSpecifCsvSavedEn);
    public static readonly string LbSpecifFooter = nameof(LbSpecifFooter);
    public static readonly string LbSpecifFooterEn = nameof(LbSpecifFooterEn);
    public static readonly string LbSpecifNotFoundEn = nameof(LbSpecifNotFoundEn);
    public static readonly string LbSpecifNotFoundFr = nameof(LbSpecifNotFoundFr);
    public static readonly string LbSpecifOpenVocab = nameof(LbSpecifOpenVocab);
    public static readonly string LbSpecifOpenVocabEn = nameof(LbSpecifOpenVocabEn);
    public static readonly string LbSpecifRegexInvalid = nameof(LbSpecifRegexInvalid);
    public static readonly string LbSpecifRegexInvalidEn = nameof(LbSpecifRegexInvalidEn);
    public static readonly string LbSpecifWindowTitle = nameof(LbSpecifWindowTitle);
    public static readonly string LbSpecifWindowTitleEn = nameof(LbSpecifWindowTitleEn);
    public static readonly string LrtUnitGroupSuffix = nameof(LrtUnitGroupSuffix);
    public static readonly string PartStatusFromN = nameof(PartStatusFromN);
    public static readonly string PartStatusMid = nameof(PartStatusMid);
    public static readonly string PlusLeftQuote = nameof(PlusLeftQuote);
    public static readonly string RegexOrJoinSpaced = nameof(RegexOrJoinSpaced);
    public static readonly string RightParenWordspace = nameof(RightParenWordspace);
    public static readonly string SpecifAxisTitleEn = nameof(SpecifAxisTitleEn);
    public static readonly string SpecifAxisTitleFr = nameof(SpecifAxisTitleFr);
    public static readonly string SpecifDefaultCsvPart = nameof(SpecifDefaultCsvPart);
    public static readonly string SpecifDefaultCsvWror = nameof(SpecifDefaultCsvWror);
    public static readonly string SpecifNegativeAlt = nameof(SpecifNegativeAlt);
    public static readonly string SpecifNegativeEn = nameof(SpecifNegativeEn);
    public static readonly string SpecifNegativeFr = nameof(SpecifNegativeFr);
    public static readonly string SpecifPositiveAlt = nameof(SpecifPositiveAlt);
    public static readonly string SpecifPositiveEn = nameof(SpecifPositiveEn);
    public static readonly string SpecifPositiveFr = nameof(SpecifPositiveFr);
    public static readonly string SpecifStandardAlt = nameof(SpecifStandardAlt);
    public static readonly string SpecifStandardEn = nameof(SpecifStandardEn);
    public static readonly string SpecifStandardFr = nameof(SpecifStandardFr);
    public static readonly string VocabModePlain = nameof(VocabModePlain);
    public static readonly string WordFormsParen = nameof(WordFormsParen);
    public static readonly string WordMatchedN = nameof(WordMatchedN);
    public static readonly string WordStatusPfxRegex = nameof(WordStatusPfxRegex);
    public static readonly string WordStatusPrefix = nameof(WordStatusPrefix);
    public static readonly string WordsEachStatusSuffix = nameof(WordsEachStatusSuffix);
}
