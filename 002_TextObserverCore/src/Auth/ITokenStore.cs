/*
 * Declares persistence of SessionToken objects: save them, look them up or remove them by token
 * string, and list them by user Guid.
 */
using TextObserver.Core.Auth;

namespace TextObserver.Core.Auth;

public interface ITokenStore
{
    Task SaveTokenAsync(SessionToken token);
    Task<SessionToken?> GetTokenAsync(string token);
    Task RemoveTokenAsync(string token);
    Task<IEnumerable<SessionToken>> GetTokensByUserIdAsync(Guid userId);
}
