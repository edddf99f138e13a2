namespace TextObserver.Core.Collaboration;

/// <summary>
/// Interface for collaboration workspace management.
/// </summary>
public interface ICollaborationService
{
    /// <summary>Create a new collaboration session. Returns the session.</summary>
    WorkspaceSession CreateSession(string hostConnectionId, string hostName);

    /// <summary>Get a session by its access code.</summary>
    WorkspaceSession? GetSessionByCode(string code);

    /// <summary>Get session by connection ID.</summary>
    WorkspaceSession? GetSessionByConnectionId(string connectionId);

    /// <summary>Add a member to a session.</summary>
    void AddMember(string sessionId, SessionMember member);

    /// <summary>Remove a member by connection ID.</summary>
    void RemoveMember(string connectionId);

    /// <summary>Update the analysis result for a session.</summary>
    void UpdateAnalysisResult(string sessionId, string corpusName, string resultJson);

    /// <summary>Update corpus content.</summary>
    void UpdateCorpus(string sessionId, string fileName, string contentBase64);

    /// <summary>Get all sessions.</summary>
    IEnumerable<WorkspaceSession> GetAllSessions();
}
