/*
 * Declares async imports of txt, XML, Alceste and Lexico corpora as a vocabulary tab, each
 * returning a TxtCorpusImportResult. The synchronous Detect methods take a file path and return a
 * list of partition variable names, so a caller can inspect a file before importing it. Lexico
 * import has a second overload that takes a LexicoImportRequest instead of a
 * TxtCorpusImportRequest.
 */
namespace TextObserver.Core;

public interface ICorpusImportService
{
    Task<TxtCorpusImportResult> ImportTxtAsVocabularyTabAsync(TxtCorpusImportRequest request, CancellationToken cancellationToken = default);
    Task<TxtCorpusImportResult> ImportXmlAsVocabularyTabAsync(TxtCorpusImportRequest request, CancellationToken cancellationToken = default);
    Task<TxtCorpusImportResult> ImportAlcesteAsVocabularyTabAsync(TxtCorpusImportRequest request, CancellationToken cancellationToken = default);
    IReadOnlyList<string> DetectXmlPartitionVariables(string xmlPath);
    IReadOnlyList<string> DetectAlcestePartitionVariables(string alcestePath);
    IReadOnlyList<string> DetectLexicoPartitionVariables(string lexicoPath);
    Task<TxtCorpusImportResult> ImportLexicoAsVocabularyTabAsync(TxtCorpusImportRequest request, CancellationToken cancellationToken = default);
    Task<TxtCorpusImportResult> ImportLexicoAsVocabularyTabAsync(LexicoImportRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// The caller passes in the ITreeTaggerService and the language to use. Progress reports int
    /// values, and both progress and cancellation are optional.
    /// </summary>
    Task ProcessTreeTaggerUnknownsAsync(string treeTaggedFilePath, ITreeTaggerService treeTaggerService, TreeTaggerLanguage language, IProgress<int>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Process all files in a directory with TreeTagger.
    /// </summary>
    Task<string> ProcessDirectoryWithTreeTaggerAsync(string inputDirectory, string outputDirectory, ITreeTaggerService treeTaggerService, TreeTaggerLanguage language, IProgress<int>? progress = null, CancellationToken cancellationToken = default);
}
