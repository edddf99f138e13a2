// Holder for strings the code hides; values are placeholders (member names), by design.
namespace TextObserver.Wpf;

public sealed class LanguageService
{
    public static LanguageService Current { get; } = new();
    public string Code => nameof(Code);
    public static readonly string CorpusAlerte = nameof(CorpusAlerte);
    public static readonly string CorpusAucunAucun = nameof(CorpusAucunAucun);
    public static readonly string CorpusAucunAucunEn = nameof(CorpusAucunAucunEn);
    public static readonly string CorpusAucunLumiereTrouvee = nameof(CorpusAucunLumiereTrouvee);
    public static readonly string CorpusBoundaryWordBreak = nameof(CorpusBoundaryWordBreak);
    public static readonly string CorpusCaracteres = nameof(CorpusCaracteres);
    public static readonly string CorpusChargerFichHint = nameof(CorpusChargerFichHint);
    public static readonly string CorpusDecoupagePartition = nameof(CorpusDecoupagePartition);
    public static readonly string CorpusDecoupagePartitionEn = nameof(CorpusDecoupagePartitionEn);
    public static readonly string CorpusErreurLecture = nameof(CorpusErreurLecture);
    public static readonly string CorpusErreurLectureEn = nameof(CorpusErreurLectureEn);
    public static readonly string CorpusErreurLectureMyCorpus = nameof(CorpusErreurLectureMyCorpus);
    public static readonly string CorpusErreurLectureMyCorpusEn = nameof(CorpusErreurLectureMyCorpusEn);
    public static readonly string CorpusErreurOuverture = nameof(CorpusErreurOuverture);
    public static readonly string CorpusErreurOuvertureEn = nameof(CorpusErreurOuvertureEn);
    public static readonly string CorpusFiltreTout = nameof(CorpusFiltreTout);
    public static readonly string CorpusFooter = nameof(CorpusFooter);
    public static readonly string CorpusFooterEn = nameof(CorpusFooterEn);
    public static string CorpusHintPx(params object?[] values) => nameof(CorpusHintPx) + " " + string.Join(" ", values);
    public static readonly string CorpusLignes = nameof(CorpusLignes);
    public static readonly string CorpusLignesEn = nameof(CorpusLignesEn);
    public static readonly string CorpusNewline = nameof(CorpusNewline);
    public static readonly string CorpusNoMyCorpus = nameof(CorpusNoMyCorpus);
    public static readonly string CorpusNoMyCorpusEn = nameof(CorpusNoMyCorpusEn);
    public static readonly string CorpusOuvrirFichier = nameof(CorpusOuvrirFichier);
    public static readonly string CorpusOuvrirFichierEn = nameof(CorpusOuvrirFichierEn);
    public static readonly string CorpusPasser = nameof(CorpusPasser);
    public static readonly string CorpusPasserEn = nameof(CorpusPasserEn);
    public static readonly string CorpusPatternIncorrect = nameof(CorpusPatternIncorrect);
    public static readonly string CorpusPresse = nameof(CorpusPresse);
    public static readonly string CorpusPresseEn = nameof(CorpusPresseEn);
    public static readonly string CorpusPresseMsg = nameof(CorpusPresseMsg);
    public static readonly string CorpusPresseMsgEn = nameof(CorpusPresseMsgEn);
    public static readonly string CorpusTitre = nameof(CorpusTitre);
    public static readonly string CorpusTitreEn = nameof(CorpusTitreEn);
    public static readonly string CorpusVoirLeCorpus = nameof(CorpusVoirLeCorpus);
    public static readonly string CorpusVoirLeCorpusEn = nameof(CorpusVoirLeCorpusEn);
    public static readonly string MwAideKbd = nameof(MwAideKbd);
    public static readonly string MwAideStatus = nameof(MwAideStatus);
    public static readonly string Tab0DefaultZero = nameof(Tab0DefaultZero);
}
