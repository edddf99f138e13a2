/*
 * Declares one async call that turns a CooccurrenceRequest into a CooccurrenceResult.
 */
namespace TextObserver.Core;

public interface ICooccurrenceService
{
    Task<CooccurrenceResult> ComputeAsync(CooccurrenceRequest request, CancellationToken cancellationToken = default);
}
