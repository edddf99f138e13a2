/*
 * Holds the signed-in token and user and raises Changed after every assignment to either, even of
 * the same value.
 */
namespace TextObserver.Core.Auth;

public sealed class AuthState
{
    private SessionToken? _currentToken;
    private User? _currentUser;

    public SessionToken? CurrentToken
    {
        get => _currentToken;
        set
        {
            _currentToken = value;
            Notify();
        }
    }

    public User? CurrentUser
    {
        get => _currentUser;
        set
        {
            _currentUser = value;
            Notify();
        }
    }

    /// <summary>
    /// Becomes false once the expiry passes, though the token stays set and no event fires.
    /// </summary>
    public bool IsAuthenticated => CurrentToken != null && CurrentToken.ExpiresAt > DateTime.UtcNow;
    public event Action? Changed;
    private void Notify() => Changed?.Invoke();
}
