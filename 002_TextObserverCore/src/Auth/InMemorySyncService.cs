/*
 * Hands each published shared event to SharedEventReceived subscribers on a thread-pool task, so
 * publishing returns at once and handler exceptions never reach the publisher.
 */
namespace TextObserver.Core.Auth;

public class InMemorySyncService : ISyncService
{
    public event Action<SharedEvent>? SharedEventReceived;

    public Task PublishSharedEventAsync(SharedEvent ev)
    {
        var handler = SharedEventReceived;
        if (handler != null)
        {
            // invoke asynchronously to avoid blocking caller
            _ = Task.Run(() => handler(ev));
        }

        return Task.CompletedTask;
    }
}
