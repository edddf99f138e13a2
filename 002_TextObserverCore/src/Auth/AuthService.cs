/*
 * Issues, checks and revokes session tokens using a user store and a token store, and lets admins
 * create accounts. Login checks credentials, looks up the user, saves a random token that expires
 * eight hours later, then records the login time. Validation and account creation read that token
 * back and treat a past expiry as invalid. With auth turned off in the options, login and account
 * creation refuse while token validation accepts everything.
 */
namespace TextObserver.Core.Auth;


public class AuthService : IAuthService
{
    private readonly IUserStore _userStore;
    private readonly AuthOptions _options;
    private readonly ITokenStore _tokenStore;

    public AuthService(IUserStore userStore, AuthOptions options, ITokenStore tokenStore)

    {
        _userStore = userStore;
        _options = options;
        _tokenStore = tokenStore;
    }

    public async Task<SessionToken?> AuthenticateAsync(string username, string password)
    {
        // With auth off no token is issued, so callers get null just as for bad credentials.
        if (!_options.AuthEnabled) return null;
        var valid = await _userStore.ValidateCredentialsAsync(username, password);
        if (!valid) return null;
        var user = await _userStore.GetByUsernameAsync(username);
        if (user == null) return null;
        // Token is a GUID in "N" format, 32 hex digits with no hyphens; expiry is eight hours
        // after issue, in UTC.
        var session = new SessionToken
        {
            Token = Guid.NewGuid().ToString("N"),
            UserId = user.Id,
            ExpiresAt = DateTime.UtcNow.AddHours(8),
        };
        await _tokenStore.SaveTokenAsync(session);
        await _userStore.UpdateLastLoginAsync(user.Id, DateTime.UtcNow);
        return session;
    }

    public async Task<bool> ValidateTokenAsync(string token)
    {
        // Unlike the other methods, auth off means success here, so any token passes, even an
        // empty one.
        if (!_options.AuthEnabled) return true;
        if (string.IsNullOrWhiteSpace(token)) return false;
        var session = await _tokenStore.GetTokenAsync(token);
        if (session == null) return false;
        // An expired token is deleted by the first check that finds it, so later checks fail at
        // the lookup instead.
        if (session.ExpiresAt < DateTime.UtcNow)
        {
            await _tokenStore.RemoveTokenAsync(token);
            return false;
        }
        return true;
    }

    public Task LogoutAsync(string token)
    {
        if (string.IsNullOrWhiteSpace(token)) return Task.CompletedTask;
        return _tokenStore.RemoveTokenAsync(token);
    }

    public async Task<bool> CreateAccountAsync(string adminToken, string username, string displayName, string password, string[] roles)
    {
        if (!_options.AuthEnabled) return false;
        if (string.IsNullOrWhiteSpace(adminToken)) return false;
        var session = await _tokenStore.GetTokenAsync(adminToken);
        // Same expiry rule as ValidateTokenAsync, but an expired admin token is left in the store.
        if (session == null || session.ExpiresAt < DateTime.UtcNow) return false;
        var user = await _userStore.GetByIdAsync(session.UserId);
        // The caller must hold the exact, case-sensitive role "admin".
        if (user == null || user.Roles == null || !user.Roles.Contains("admin")) return false;
        // The roles array is copied into a new list and must not be null.
        var newUser = new User { Username = username, DisplayName = displayName, Roles = new List<string>(roles) };
        return await _userStore.CreateUserAsync(newUser, password);
    }

    public Task<User?> GetUserByUsernameAsync(string username) => _userStore.GetByUsernameAsync(username);
}
