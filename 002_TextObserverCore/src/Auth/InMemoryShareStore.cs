/*
 * Keeps shared events in a concurrent dictionary keyed by Id and forwards each recorded event to
 * an optional sync service. Recording overwrites the event's Id and Timestamp, so any values the
 * caller set are discarded.
 */
using System.Collections.Concurrent;

namespace TextObserver.Core.Auth;

/// <summary>
/// Simple in-memory implementation of IShareService for development/testing.
/// </summary>
public class InMemoryShareStore : IShareService
{
    private readonly ConcurrentDictionary<Guid, SharedEvent> _events = new();
    private readonly ISyncService? _sync;

    public InMemoryShareStore(ISyncService? sync = null)
    {
        _sync = sync;
    }
    public async Task RecordSharedEventAsync(SharedEvent ev)
    {
        ev.Id = Guid.NewGuid();
        ev.Timestamp = DateTime.UtcNow;
        _events[ev.Id] = ev;

        // Publish to sync bus if available
        if (_sync != null)
        {
            await _sync.PublishSharedEventAsync(ev);
        }
    }

    public Task<IEnumerable<SharedEvent>> GetEventsForUserAsync(Guid userId)
    {
        // Matches the user's own events plus every public one, copied into a list so later records
        // do not appear in the returned result.
        var res = _events.Values.Where(e => e.OwnerUserId == userId || e.Permissions == SharePermissions.Public()).ToList();
        return Task.FromResult<IEnumerable<SharedEvent>>(res);
    }
}
