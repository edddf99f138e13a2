/*
 * Holds the auth configuration named by SectionName, the Argon2id cost settings that
 * InMemoryUserStore reads whenever it hashes a password, and the user record, which keeps a Base64
 * hash and salt alongside roles and login times.
 */
using System;
using System.Collections.Generic;

namespace TextObserver.Core.Auth;

public sealed class AuthOptions
{
    public const string SectionName = "Auth";
    /// <summary>
    /// Auth is off unless configured; Mode has no initializer, so it takes the enum's default
    /// value.
    /// </summary>
    public bool AuthEnabled { get; set; } = false;
    public AppMode Mode { get; set; }
    public PasswordHashingOptions Hashing { get; set; } = new PasswordHashingOptions();
}

public sealed class PasswordHashingOptions
{
    public int SaltLength { get; set; } = 16;
    public int MemorySize { get; set; } = 1 << 16; // 65536 KB
    public int Iterations { get; set; } = 4;
    public int DegreeOfParallelism { get; set; } = 8;
    public int HashLength { get; set; } = 32;
}

public sealed class User
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Username { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;

    /// <summary>
    /// The user store sets this to the Base64 of the Argon2id output and Salt to the Base64 of the
    /// random salt bytes.
    /// </summary>
    public string PasswordHash { get; set; } = string.Empty;
    public string Salt { get; set; } = string.Empty;

    public List<string> Roles { get; set; } = new List<string>();
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? LastLogin { get; set; }
}
