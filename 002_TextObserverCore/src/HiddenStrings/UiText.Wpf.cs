// Holder for strings the code hides; values are placeholders (member names), by design.
namespace TextObserver.Core;

public static partial class UiText
{
    public static class Fr
    {
        public static readonly string ActionExport = nameof(ActionExport);
        public static readonly string ColTotalTokens = nameof(ColTotalTokens);
        public static readonly string CorpsLabel = nameof(CorpsLabel);
        public static readonly string CountFormat = nameof(CountFormat);
        public static readonly string CountVisiblesJoiner = nameof(CountVisiblesJoiner);
        public static readonly string CountVisiblesPrefix = nameof(CountVisiblesPrefix);
        public static readonly string CsvQuote = nameof(CsvQuote);
        public static readonly string CsvQuoteEscaped = nameof(CsvQuoteEscaped);
        public static readonly string DefaultStatusDataName = nameof(DefaultStatusDataName);
        public static readonly string FcaSliderPointsAffiches = nameof(FcaSliderPointsAffiches);
        public static readonly string FcaSliderSeuil = nameof(FcaSliderSeuil);
        public static readonly string FcaSliderSuffix = nameof(FcaSliderSuffix);
        public static readonly string FilterCsv = nameof(FilterCsv);
        public static readonly string LabelSeparator = nameof(LabelSeparator);
        public static readonly string LexExportFileSuffix = nameof(LexExportFileSuffix);
        public static readonly string LexExportTotalHeader = nameof(LexExportTotalHeader);
        public static readonly string LexObjLine = nameof(LexObjLine);
        public static readonly string LexObjLinesAcross = nameof(LexObjLinesAcross);
        public static readonly string LexObjLinesShownOf = nameof(LexObjLinesShownOf);
        public static readonly string LexTableNone = nameof(LexTableNone);
        public static readonly string ListTitleCols = nameof(ListTitleCols);
        public static readonly string ListTitleLexical = nameof(ListTitleLexical);
        public static readonly string ListTitleRows = nameof(ListTitleRows);
        public static readonly string NoColumnLabels = nameof(NoColumnLabels);
        public static readonly string OperationFailSave = nameof(OperationFailSave);
        public static readonly string StatusExportNothing = nameof(StatusExportNothing);
        public static readonly string StatusFormsEmpty = nameof(StatusFormsEmpty);
        public static readonly string StatusPoleEmpty = nameof(StatusPoleEmpty);
        public static readonly string StatusQueryEmpty = nameof(StatusQueryEmpty);
        public static readonly string StatusTableExported = nameof(StatusTableExported);
    }

    public static class En
    {
        public static readonly string CorpsLabel = nameof(CorpsLabel);
        public static readonly string CountVisiblesPrefix = nameof(CountVisiblesPrefix);
        public static readonly string FcaSliderSuffix = nameof(FcaSliderSuffix);
        public static readonly string LexObjLine = nameof(LexObjLine);
        public static readonly string LexObjLinesShownOf = nameof(LexObjLinesShownOf);
        public static readonly string LexObjSubsets = nameof(LexObjSubsets);
        public static readonly string LexTableNone = nameof(LexTableNone);
        public static readonly string StatusExportNothing = nameof(StatusExportNothing);
        public static readonly string StatusFormsEmpty = nameof(StatusFormsEmpty);
        public static readonly string StatusPoleEmpty = nameof(StatusPoleEmpty);
        public static readonly string StatusQueryEmpty = nameof(StatusQueryEmpty);
        public static readonly string StatusTableExported = nameof(StatusTableExported);
    }
}
