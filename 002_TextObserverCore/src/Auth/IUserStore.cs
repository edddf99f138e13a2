/*
 * Declares user persistence: lookup by username or by Guid, listing all users, creating a user and
 * checking credentials (both with the plain password), and recording a last-login time.
 */
using TextObserver.Core.Auth;

namespace TextObserver.Core.Auth;

public interface IUserStore
{
    Task<User?> GetByUsernameAsync(string username);
    Task<User?> GetByIdAsync(Guid id);
    Task<IEnumerable<User>> GetAllAsync();

    Task<bool> CreateUserAsync(User user, string passwordPlain);

    Task<bool> ValidateCredentialsAsync(string username, string passwordPlain);

    Task UpdateLastLoginAsync(Guid id, DateTime when);
}
