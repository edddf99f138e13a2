/*
 * Declares publishing a SharedEvent, plus a SharedEventReceived event raised with SharedEvent
 * values.
 */
using TextObserver.Core.Auth;

namespace TextObserver.Core.Auth;

public interface ISyncService
{
    event Action<SharedEvent>? SharedEventReceived;

    Task PublishSharedEventAsync(SharedEvent ev);
}
