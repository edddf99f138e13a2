/*
 * Holds session tokens in a concurrent dictionary keyed by the token string, so saving a token
 * whose string already exists replaces the earlier entry.
 */
using System.Collections.Concurrent;

namespace TextObserver.Core.Auth;

public class InMemoryTokenStore : ITokenStore
{
    private readonly ConcurrentDictionary<string, SessionToken> _tokens = new();

    public Task SaveTokenAsync(SessionToken token)
    {
        _tokens[token.Token] = token;
        return Task.CompletedTask;
    }

    public Task<SessionToken?> GetTokenAsync(string token)
    {
        // An unknown token string leaves t null, which is returned as is.
        _tokens.TryGetValue(token, out var t);
        return Task.FromResult<SessionToken?>(t);
    }

    public Task RemoveTokenAsync(string token)
    {
        _tokens.TryRemove(token, out _);
        return Task.CompletedTask;
    }

    public Task<IEnumerable<SessionToken>> GetTokensByUserIdAsync(Guid userId)
    {
        // Scans every stored token; ExpiresAt is not checked here, so expired tokens are listed
        // too.
        var list = _tokens.Values.Where(t => t.UserId == userId).ToList();
        return Task.FromResult<IEnumerable<SessionToken>>(list);
    }
}
