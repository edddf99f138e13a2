using System;

namespace TextObserver.Core.Auth;

/// <summary>
/// Represents a persisted session token for a user. Token value is stored in‑memory in the in‑memory implementation.
/// </summary>
public sealed class SessionToken
{
    /// <summary>
    /// Opaque token string sent to clients.
    /// </summary>
    public string Token { get; set; } = string.Empty;

    /// <summary>
    /// Id of the user this token belongs to.
    /// </summary>
    public Guid UserId { get; set; }

    /// <summary>
    /// UTC time when the token expires.
    /// </summary>
    public DateTime ExpiresAt { get; set; }
}
