// Holder for strings the code hides; values are placeholders (member names), by design.
namespace raltavel.core.StringEnum;

public static class ReadOnlyString
{
    public static string SolraBexsJson() => nameof(SolraBexsJson);
    public static string TextObserver() => nameof(TextObserver);
    public static string TheTextOf() => nameof(TheTextOf);
    public static string TheTextOf1() => nameof(TheTextOf1);
    public static string corpora() => nameof(corpora);
    public static string corpusDupLeftSuffix() => nameof(corpusDupLeftSuffix);
    public static string corpusDupParentSuffix() => nameof(corpusDupParentSuffix);
    public static string corpusDupPrevSuffix() => nameof(corpusDupPrevSuffix);
    public static string corpusDupRevSuffix() => nameof(corpusDupRevSuffix);
    public static string corpusDupSuffix() => nameof(corpusDupSuffix);
    public static string dotTxt1() => nameof(dotTxt1);
    public static string extractFileLead() => nameof(extractFileLead);
    public static string fileTag() => nameof(fileTag);
    public static string folderKeySeparator() => nameof(folderKeySeparator);
    public static string frenchDoubleQuoteLeft() => nameof(frenchDoubleQuoteLeft);
    public static string httpProtocol() => nameof(httpProtocol);
    public static string lemmaAttr() => nameof(lemmaAttr);
    public static string pathTag() => nameof(pathTag);
    public static string posAttr() => nameof(posAttr);
    public static string self() => nameof(self);
    public static string sourcePathReport() => nameof(sourcePathReport);
    public static string txtExtension() => nameof(txtExtension);
    public static string unicodeLetterRun() => nameof(unicodeLetterRun);
    public static string word() => nameof(word);
}
