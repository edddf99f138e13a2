/*
 * Records a friendship between two users that starts as pending, with the initiator kept so that
 * the accept step can refuse the requester accepting their own request.
 */
using System;

namespace TextObserver.Core.Auth;

public sealed class FriendRelation
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid UserA { get; set; }
    public Guid UserB { get; set; }
    // Status strings are provided by `FriendStatuses` helpers
    public string Status { get; set; } = FriendStatuses.Pending();
    public Guid Initiator { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
