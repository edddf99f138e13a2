/*
 * Keeps shared workspaces in memory, each found by a random six-character join code or by any
 * member's connection id. Two concurrent maps hold the state: sessions by id, and connection id to
 * session id. Creating a session registers the host as its first member, adding and removing
 * members update both maps, and the last member leaving drops the session. Member list changes
 * lock on the list itself, while corpus and analysis fields are plain overwrites where the last
 * writer wins.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace TextObserver.Core.Collaboration;

public class WorkspaceSession
{
    /// <summary>
    /// First eight hex digits of a GUID, upper-cased, e.g. "3F9A0C1B".
    /// </summary>
    public string Id { get; } = Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
    public string Code { get; set; } = "";
    public string HostConnectionId { get; set; } = "";
    public string HostName { get; set; } = "";
    /// <summary>
    /// A plain list; the service locks on it when adding or removing members.
    /// </summary>
    public List<SessionMember> Members { get; } = [];
    public string? LastCorpusFileName { get; set; }
    public string? LastCorpusContentBase64 { get; set; }
    public string? LastAnalysisResultJson { get; set; }
    /// <summary>Last known state per channel.</summary>
    public Dictionary<string, string> LastStateByChannel { get; } = new();
}

public class InMemoryCollaborationService : ICollaborationService
{
    private readonly ConcurrentDictionary<string, WorkspaceSession> _sessions = new();
    private readonly ConcurrentDictionary<string, string> _connectionToSession = new();

    public WorkspaceSession CreateSession(string hostConnectionId, string hostName)
    {
        var code = GenerateCode();
        var session = new WorkspaceSession
        {
            Code = code,
            HostConnectionId = hostConnectionId,
            HostName = hostName
        };
        session.Members.Add(new SessionMember(hostConnectionId, hostName, DateTime.UtcNow));
        _sessions[session.Id] = session;
        _connectionToSession[hostConnectionId] = session.Id;
        return session;
    }

    /// <summary>
    /// Codes match whatever case the caller uses, since stored codes are all upper case; every
    /// session is scanned.
    /// </summary>
    public WorkspaceSession? GetSessionByCode(string code) =>
        _sessions.Values.FirstOrDefault(s => s.Code == code.ToUpperInvariant());

    /// <summary>
    /// Null if the connection is unknown or its session has already been removed.
    /// </summary>
    public WorkspaceSession? GetSessionByConnectionId(string connectionId) =>
        _connectionToSession.TryGetValue(connectionId, out var sid) && _sessions.TryGetValue(sid, out var session) ? session : null;

    public void AddMember(string sessionId, SessionMember member)
    {
        // An unknown session id is ignored and the connection is not mapped.
        if (!_sessions.TryGetValue(sessionId, out var session)) return;
        lock (session.Members)
        {
            session.Members.Add(member);
            // Restores the session if the last member left between the lookup and the lock.
            _sessions.TryAdd(sessionId, session);
        }
        // Set outside the lock; a connection already mapped to another session is repointed here.
        _connectionToSession[member.ConnectionId] = sessionId;
    }

    public void RemoveMember(string connectionId)
    {
        // Removing the mapping first makes a repeat call for the same connection a no-op.
        if (!_connectionToSession.TryRemove(connectionId, out var sid)) return;
        if (!_sessions.TryGetValue(sid, out var session)) return;
        lock (session.Members)
        {
            session.Members.RemoveAll(m => m.ConnectionId == connectionId);
            if (session.Members.Count == 0)
                _sessions.TryRemove(sid, out _);
        }
    }

    public void UpdateAnalysisResult(string sessionId, string corpusName, string resultJson)
    {
        // Unknown session ids are silently ignored.
        if (_sessions.TryGetValue(sessionId, out var session))
            session.LastAnalysisResultJson = resultJson;
    }

    public void UpdateCorpus(string sessionId, string fileName, string contentBase64)
    {
        if (!_sessions.TryGetValue(sessionId, out var session)) return;
        session.LastCorpusFileName = fileName;
        session.LastCorpusContentBase64 = contentBase64;
    }

    public IEnumerable<WorkspaceSession> GetAllSessions() => _sessions.Values;

    private static string GenerateCode()
    {
        // 32 symbols without I, O, 0 and 1; six picks from a cryptographic RNG give 32^6, about
        // 1.07 billion codes.
        const string chars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        return new string(Enumerable.Range(0, 6).Select(_ => chars[RandomNumberGenerator.GetInt32(chars.Length)]).ToArray());
    }
}
