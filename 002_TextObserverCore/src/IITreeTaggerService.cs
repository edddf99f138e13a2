/*
 * Declares file-to-file TreeTagger tagging in French or English, with optional int progress
 * reporting and cancellation.
 */
namespace TextObserver.Core;

public interface ITreeTaggerService
{
    Task TagFileAsync(
        string inputFilePath,
        string outputFilePath,
        TreeTaggerLanguage language,
        IProgress<int>? progress = null,
        CancellationToken cancellationToken = default);
}

public enum TreeTaggerLanguage
{
    French,
    English
}
