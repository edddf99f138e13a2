// Holder for strings the code hides; values are placeholders (member names), by design.
namespace TextObserver.Wpf;

public static class T
{
    public static string All() => nameof(All);
    public static string ApplicationName() => nameof(ApplicationName);
    public static string AucunContexte() => nameof(AucunContexte);
    public static string AucunSegment() => nameof(AucunSegment);
    public static string Concordance() => nameof(Concordance);
    public static string Cooccurrences() => nameof(Cooccurrences);
    public static string CorpusOUvrirIni() => nameof(CorpusOUvrirIni);
    public static string CorpusOpenFirst() => nameof(CorpusOpenFirst);
    public static string CsvSaveFilter() => nameof(CsvSaveFilter);
    public static string Default() => nameof(Default);
    public static string DossierNonReconnu() => nameof(DossierNonReconnu);
    public static string EmptyCloudQuery() => nameof(EmptyCloudQuery);
    public static string FolderNotRecognised() => nameof(FolderNotRecognised);
    public static string Frequency() => nameof(Frequency);
    public static string InvalidPattern() => nameof(InvalidPattern);
    public static string Length() => nameof(Length);
    public static string Maximal() => nameof(Maximal);
    public static string No() => nameof(No);
    public static string NoContexts() => nameof(NoContexts);
    public static string NoSegment() => nameof(NoSegment);
    public static string NotApplicable() => nameof(NotApplicable);
    public static string Parts() => nameof(Parts);
    public static string PatronInvalide() => nameof(PatronInvalide);
    public static string Regions() => nameof(Regions);
    public static string RequeteNuageVide() => nameof(RequeteNuageVide);
    public static string Segment() => nameof(Segment);
    public static string SegmentsFileName() => nameof(SegmentsFileName);
    public static string SpecifOrigin() => nameof(SpecifOrigin);
    public static string SpecifPatronOuFormeVide() => nameof(SpecifPatronOuFormeVide);
    public static string SpecifPatternOrFormEmpty() => nameof(SpecifPatternOrFormEmpty);
    public static string Specificites() => nameof(Specificites);
    public static string StatisticsCsvFailed() => nameof(StatisticsCsvFailed);
    public static string StatisticsExported() => nameof(StatisticsExported);
    public static string StatisticsFailed() => nameof(StatisticsFailed);
    public static string StatisticsInProgress() => nameof(StatisticsInProgress);
    public static string StatistiquesEnCours() => nameof(StatistiquesEnCours);
    public static string StatistiquesExportees() => nameof(StatistiquesExportees);
    public static string StatistiquesImpossibles() => nameof(StatistiquesImpossibles);
    public static string Yes() => nameof(Yes);
}
