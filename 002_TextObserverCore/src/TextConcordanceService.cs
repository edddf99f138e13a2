/*
 * Builds a concordance by trying registered providers from highest Priority down, skipping any
 * whose CanHandle rejects the request. The first provider to return wins. If none does, a
 * missing-corpus error outranks a generic error listing each failure.
 */
namespace TextObserver.Core;

public sealed class TextConcordanceService : IConcordanceService
{
    private readonly IEnumerable<IConcordanceProvider> _providers;

    public TextConcordanceService(IEnumerable<IConcordanceProvider> providers)
    {
        _providers = providers;
    }

    public async Task<ConcordanceResult> BuildAsync(
        ConcordanceRequest request,
        CancellationToken cancellationToken = default)
    {
        // Both checks run before any provider is consulted, so a blank path or query never reaches
        // one.
        if (string.IsNullOrWhiteSpace(request.InputPath))
            throw new ArgumentException(UiText.InputPathRequired, nameof(request));
        if (string.IsNullOrWhiteSpace(request.Query))
            throw new ArgumentException(UiText.ConcordanceQueryRequired, nameof(request));

        // OrderByDescending is stable, so providers with equal priority keep their registration
        // order.
        var providers = _providers
            .OrderByDescending(static p => p.Priority)
            .ToList();

        var failures = new List<string>();
        // Only the latest missing-corpus exception is kept; it is thrown after the loop in place
        // of the combined failure message.
        MissingCorpusTextException? missingCorpus = null;
        foreach (var provider in providers)
        {
            if (!provider.CanHandle(request))
                continue;

            try
            {
                // Cancellation of the caller's token surfaces as an exception and propagates to
                // the caller without trying the remaining providers.
                return await provider.BuildAsync(request, cancellationToken);
            }
            catch (MissingCorpusTextException ex)
            {
                missingCorpus = ex;
                failures.Add($"{provider.GetType().Name}: {ex.Message}");
            }
            catch (Exception ex) when (!(ex is OperationCanceledException && cancellationToken.IsCancellationRequested))
            {
                // Any other error is recorded and the next provider is tried.
                failures.Add($"{provider.GetType().Name}: {ex.Message}");
            }
        }

        if (missingCorpus is not null)
            throw missingCorpus;

        // With no eligible provider the list stays empty and the no-providers message is used;
        // otherwise each failure gets its own line.
        throw new InvalidOperationException(
            failures.Count == 0
                ? UiText.ConcordanceNoProviders
                : $"{UiText.ConcordanceBuildFailed}\n{string.Join('\n', failures)}");
    }
}
