/*
 * Declares recording of SharedEvent records and retrieval of them per user Guid.
 */
using TextObserver.Core.Auth;

namespace TextObserver.Core.Auth;

public interface IShareService
{
    Task RecordSharedEventAsync(SharedEvent ev);
    Task<IEnumerable<SharedEvent>> GetEventsForUserAsync(Guid userId);
}
