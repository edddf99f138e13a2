// Holder for strings the code hides; values are placeholders (member names), by design.
namespace TextObserver.Core;

public static class ProcessResourceNames
{
    public static readonly string ParameterAsciiFataFileNameEn = nameof(ParameterAsciiFataFileNameEn);
    public static readonly string ParameterFallbackFileName = nameof(ParameterFallbackFileName);
    public static readonly string ParameterUtf8FileName = nameof(ParameterUtf8FileName);
    public static readonly string ParameterUtf8FileNameEn = nameof(ParameterUtf8FileNameEn);
    public static readonly string TreeTaggerRequestFormat = nameof(TreeTaggerRequestFormat);
    public static readonly string TreeTaggerRequestPrefix = nameof(TreeTaggerRequestPrefix);
}
