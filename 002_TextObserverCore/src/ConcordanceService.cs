/*
 * Declares two contracts that each turn a ConcordanceRequest into a ConcordanceResult, with
 * optional cancellation. Providers also expose an int Priority and a CanHandle test for a given
 * request.
 */
using System.Text.Json;

namespace TextObserver.Core;

public interface IConcordanceProvider
{
    int Priority { get; }
    bool CanHandle(ConcordanceRequest request);
    Task<ConcordanceResult> BuildAsync(ConcordanceRequest request, CancellationToken cancellationToken = default);
}

public interface IConcordanceService
{
    Task<ConcordanceResult> BuildAsync(ConcordanceRequest request, CancellationToken cancellationToken = default);
}
