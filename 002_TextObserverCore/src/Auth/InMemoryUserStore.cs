/*
 * Keeps users in two concurrent dictionaries, one keyed by case-insensitive username and one by
 * Id, and hashes passwords with Argon2id using the configured PasswordHashingOptions. Creating a
 * user generates a random salt, stores the salt and hash as Base64 and assigns a fresh Id.
 * Validation recomputes the hash with the stored salt and compares the bytes in constant time. The
 * constructor seeds one admin account, so the store starts non-empty.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Konscious.Security.Cryptography;

namespace TextObserver.Core.Auth;

/// <summary>
/// In-memory implementation of IUserStore suitable for local development and tests.
/// Uses Argon2id for password hashing.
/// </summary>
public class InMemoryUserStore : IUserStore
{
    /// <summary>
    /// Case-insensitive, so "Admin" and "admin" are the same user for both creation and lookup.
    /// </summary>
    private readonly ConcurrentDictionary<string, User> _byUsername = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<Guid, User> _byId = new();
    private readonly PasswordHashingOptions _hashingOptions;

    public InMemoryUserStore(AuthOptions? authOptions = null)
    {
        // With no options, the defaults apply: a 16-byte salt, 65536 KB of memory, 4 iterations,
        // parallelism 8 and a 32-byte hash.
        _hashingOptions = authOptions?.Hashing ?? new PasswordHashingOptions();

        // Seed an admin user for convenience
        var admin = new User { Username = TestCredentials.AdminUsername(), DisplayName = TestCredentials.AdminDisplayName(), Roles = new List<string> { Roles.Admin() } };
        // CreateUserAsync runs synchronously and returns a completed task, so blocking on it here
        // does not wait on anything.
        CreateUserAsync(admin, TestCredentials.AdminUsername()).GetAwaiter().GetResult();
    }

    public Task<bool> CreateUserAsync(User user, string passwordPlain)
    {
        if (string.IsNullOrWhiteSpace(user.Username) || string.IsNullOrWhiteSpace(passwordPlain))
        {
            return Task.FromResult(false);
        }

        // A duplicate username, compared case-insensitively, yields false rather than an
        // exception.
        if (_byUsername.ContainsKey(user.Username))
        {
            return Task.FromResult(false);
        }

        // Generate salt and hash
        var salt = GenerateSalt();
        var hash = HashPassword(passwordPlain, salt);

        user.Salt = Convert.ToBase64String(salt);
        user.PasswordHash = Convert.ToBase64String(hash);
        // Any Id the caller set is replaced, so read user.Id after this call to reach the stored
        // record.
        user.Id = Guid.NewGuid();
        user.CreatedAt = DateTime.UtcNow;

        _byUsername[user.Username] = user;
        _byId[user.Id] = user;

        return Task.FromResult(true);
    }

    public Task<User?> GetByUsernameAsync(string username)
    {
        if (username == null) return Task.FromResult<User?>(null);
        _byUsername.TryGetValue(username, out var u);
        return Task.FromResult(u);
    }

    public Task<User?> GetByIdAsync(Guid id)
    {
        _byId.TryGetValue(id, out var u);
        return Task.FromResult(u);
    }

    public Task<IEnumerable<User>> GetAllAsync()
    {
        return Task.FromResult<IEnumerable<User>>(_byUsername.Values.AsEnumerable());
    }

    public Task<bool> ValidateCredentialsAsync(string username, string passwordPlain)
    {
        if (!_byUsername.TryGetValue(username, out var user))
        {
            return Task.FromResult(false);
        }

        var salt = Convert.FromBase64String(user.Salt);
        var expected = Convert.FromBase64String(user.PasswordHash);
        // This reproduces the stored hash only if the hashing options match those in force when
        // the user was created.
        var actual = HashPassword(passwordPlain, salt);

        return Task.FromResult(SlowEquals(actual, expected));
    }

    public Task UpdateLastLoginAsync(Guid id, DateTime when)
    {
        if (_byId.TryGetValue(id, out var u))
        {
            u.LastLogin = when;
        }

        return Task.CompletedTask;
    }

    private byte[] GenerateSalt()
    {
        var salt = new byte[_hashingOptions.SaltLength];
        using var rng = RandomNumberGenerator.Create();
        rng.GetBytes(salt);
        return salt;
    }

    private byte[] HashPassword(string password, byte[] salt)
    {
        // Use Argon2id from Konscious.Security.Cryptography
        var argon2 = new Argon2id(Encoding.UTF8.GetBytes(password))
        {
            Salt = salt,
            DegreeOfParallelism = _hashingOptions.DegreeOfParallelism,
            MemorySize = _hashingOptions.MemorySize,
            Iterations = _hashingOptions.Iterations
        };

        return argon2.GetBytes(_hashingOptions.HashLength);
    }

    /// <summary>
    /// ORs together every byte difference over the full length instead of stopping at the first
    /// mismatch, so the time taken does not show where the hashes differ; for example, bytes 0x0F
    /// and 0x0A XOR to 0x05, which leaves diff non-zero and gives false.
    /// </summary>
    private static bool SlowEquals(byte[] a, byte[] b)
    {
        if (a.Length != b.Length) return false;
        int diff = 0;
        for (int i = 0; i < a.Length; i++) diff |= a[i] ^ b[i];
        return diff == 0;
    }
}
