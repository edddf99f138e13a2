/*
 * Declares the statistical entry points: correspondence analysis on one request or on a merged
 * multi-request, plus Dhyper, ProbaBinomVector and Specificites runs. Each is an async request-in,
 * result-out call with optional cancellation. Two further members work directly against a
 * Cwb.CwbInstallation: one runs a concordance query and the other builds a partition frequency
 * matrix.
 */
namespace TextObserver.Core;

public interface IAnalysisService
{
    Task<AnalysisResult> RunCorrespondenceAnalysisAsync(AnalysisRequest request, CancellationToken cancellationToken = default);
    Task<AnalysisResult> RunMergedCorrespondenceAnalysisAsync(MultiAnalysisRequest request, CancellationToken cancellationToken = default);
    Task<DhyperResult> RunDhyperAsync(DhyperRequest request, CancellationToken cancellationToken = default);

    Task<ProbaBinomVectorResult> RunProbaBinomVectorAsync(ProbaBinomVectorRequest request, CancellationToken cancellationToken = default);

    Task<SpecificitesResult> RunSpecificitesAsync(SpecificitesRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the input name and query string, with left and right as ints; partFilter is nullable
    /// and may be left out.
    /// </summary>
    Task<IReadOnlyList<ConcordanceRow>> RunConcordanceAsync(Cwb.CwbInstallation install, string input, string query, int left, int right, string? partFilter, CancellationToken cancellationToken = default);

    /// <summary>Part × form counts of a registered corpus split by a structural attribute, with their correspondence analysis.</summary>
    Task<(List<string> order, Dictionary<string, Dictionary<string, int>> matrix, AnalysisResult result, string pAttr)> BuildPartitionFrequencyMatrixAsync(
        Cwb.CwbInstallation install, string corpusId, string attr, IReadOnlyList<string>? partitionValues, string pAttr, CancellationToken cancellationToken = default);
}
