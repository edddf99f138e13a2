/*
 * Immutable record holding a session's code, session id, host name and server address.
 */
namespace TextObserver.Core.Collaboration;

public record SessionInfo(string Code, string SessionId, string HostName, string ServerAddress);
