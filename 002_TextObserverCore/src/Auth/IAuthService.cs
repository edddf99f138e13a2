/*
 * Declares the account contract: a username and password sign-in yields a SessionToken, whose
 * token string is then passed to validation and logout. Account creation takes a separate admin
 * token string.
 */
using TextObserver.Core.Auth;

namespace TextObserver.Core.Auth;

public interface IAuthService
{
    Task<SessionToken> AuthenticateAsync(string username, string password);

    Task<bool> ValidateTokenAsync(string token);

    Task LogoutAsync(string token);

    Task<bool> CreateAccountAsync(string adminToken, string username, string displayName, string password, string[] roles);

    Task<User?> GetUserByUsernameAsync(string username);
}
