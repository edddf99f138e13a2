/*
 * Declares async TreeCloud generation from a TreeCloudRequest, and lists three input types: Text,
 * Concordance and UnitexHtmlConcordance.
 */
namespace TextObserver.Core.TreeCloud;

public interface ITreeCloudService
{
    Task<TreeCloudResult> GenerateAsync(TreeCloudRequest request, CancellationToken cancellationToken = default);
}

public enum TreeCloudInputType
{
    Text,
    Concordance,
    UnitexHtmlConcordance
}
