using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace TextObserver.Core.Auth;

/// <summary>
/// In-memory implementation of IFriendService. Good for local dev/tests.
/// </summary>
public class InMemoryFriendStore : IFriendService
{
    /// <summary>
    /// Keyed by relation Id, so repeated requests between the same two users create separate
    /// pending relations; nothing checks for an existing one.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, FriendRelation> _relations = new();

    public Task SendFriendRequestAsync(Guid fromUser, Guid toUser)
    {
        var r = new FriendRelation { UserA = fromUser, UserB = toUser, Status = FriendStatuses.Pending(), Initiator = fromUser };
        _relations[r.Id] = r;
        return Task.CompletedTask;
    }

    public Task AcceptFriendAsync(Guid relationId, Guid acceptorUserId)
    {
        if (_relations.TryGetValue(relationId, out var r))
        {
            // Only the non-initiating party of this relation can accept; unknown ids and other
            // callers are ignored without error.
            if (r.Initiator != acceptorUserId && (r.UserB == acceptorUserId || r.UserA == acceptorUserId))
            {
                r.Status = FriendStatuses.Accepted();
            }
        }

        return Task.CompletedTask;
    }

    public Task RemoveFriendAsync(Guid userA, Guid userB)
    {
        // stable ordering not required for in-memory dictionary; find and remove any matching relation
        var found = _relations.Values.FirstOrDefault(r => (r.UserA == userA && r.UserB == userB) || (r.UserA == userB && r.UserB == userA));
        if (found != null)
        {
            // Only the first matching relation is removed, so duplicates from repeated requests
            // can remain.
            _relations.TryRemove(found.Id, out _);
        }
        return Task.CompletedTask;
    }

    public Task<IEnumerable<FriendRelation>> GetFriendsAsync(Guid userId)
    {
        // Pending and accepted relations alike, so the friends window can list requests to accept; a user
        // appears as either UserA or UserB.
        var res = _relations.Values.Where(r => r.UserA == userId || r.UserB == userId).ToList();
        return Task.FromResult<IEnumerable<FriendRelation>>(res);
    }
}
