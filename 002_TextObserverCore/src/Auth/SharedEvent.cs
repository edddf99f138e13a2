using System;

namespace TextObserver.Core.Auth;

/// <summary>
/// Represents a shared event/file that can be referenced by clients.
/// </summary>
public sealed class SharedEvent
{
    /// <summary>
    /// Overwritten by InMemoryShareStore.RecordSharedEventAsync.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid OwnerUserId { get; set; }
    public string PathOrFileId { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to public, so an event is visible to every user of GetEventsForUserAsync unless set
    /// otherwise.
    /// </summary>
    public string Permissions { get; set; } = SharePermissions.Public();
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    public string Metadata { get; set; } = string.Empty;
}
