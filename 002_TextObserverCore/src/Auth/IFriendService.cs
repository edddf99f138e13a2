/*
 * Declares friend operations keyed by user Guids: send a request, accept by relation id, remove a
 * pair, and list FriendRelation records.
 */
using TextObserver.Core.Auth;

namespace TextObserver.Core.Auth;

public interface IFriendService
{
    Task SendFriendRequestAsync(Guid fromUser, Guid toUser);

    Task AcceptFriendAsync(Guid relationId, Guid acceptorUserId);

    Task RemoveFriendAsync(Guid userA, Guid userB);

    Task<IEnumerable<FriendRelation>> GetFriendsAsync(Guid userId);
}
