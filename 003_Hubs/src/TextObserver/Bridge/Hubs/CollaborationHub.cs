using Microsoft.AspNetCore.SignalR;
using TextObserver.Core.Collaboration;

namespace TextObserver.Bridge.Hubs;

/// <summary>
/// All session state sits in ICollaborationService; the SignalR group name is the session Id.
/// </summary>
public sealed class CollaborationHub : Hub
{
    private readonly ICollaborationService _collab;

    public CollaborationHub(ICollaborationService collab) => _collab = collab;

    /// <summary>
    /// serverAddress is only echoed back in SessionInfo.
    /// </summary>
    public async Task<SessionInfo> CreateSession(string hostDisplayName, string serverAddress)
    {
        var session = _collab.CreateSession(Context.ConnectionId, hostDisplayName);
        await Groups.AddToGroupAsync(Context.ConnectionId, session.Id);
        return new SessionInfo(session.Code, session.Id, hostDisplayName, serverAddress);
    }

    public async Task<SessionSnapshot> JoinSession(string code, string displayName)
    {
        // HubException text reaches the calling client; an unknown code ends the join before any
        // state changes.
        var session = _collab.GetSessionByCode(code) ?? throw new HubException($"Session '{code}' not found.");
        var member = new SessionMember(Context.ConnectionId, displayName, DateTime.UtcNow);
        _collab.AddMember(session.Id, member);
        await Groups.AddToGroupAsync(Context.ConnectionId, session.Id);

        // The count is read after AddMember, so it includes the new member.
        await Clients.OthersInGroup(session.Id).SendAsync("MemberJoined", displayName, session.Members.Count);

        List<string> names;
        // Members is shared across connections; lock it while copying so the snapshot does not see
        // a list being changed.
        lock (session.Members) names = session.Members.Select(m => m.DisplayName).ToList();
        return new SessionSnapshot(
            session.Id,
            session.Code,
            names,
            session.LastCorpusFileName,
            session.LastCorpusContentBase64,
            session.LastAnalysisResultJson,
            new Dictionary<string, string>(session.LastStateByChannel));
    }

    public async Task BroadcastAnalysisResult(AnalysisResultPayload payload)
    {
        var session = _collab.GetSessionByConnectionId(Context.ConnectionId);
        // Connections outside any session are ignored without error.
        if (session is null) return;

        _collab.UpdateAnalysisResult(session.Id, payload.CorpusName, payload.ResultJson);
        // The sender is excluded, and the stored result lets later joiners get it through the
        // snapshot.
        await Clients.OthersInGroup(session.Id).SendAsync("AnalysisResultReceived", payload);
    }

    public async Task BroadcastCorpusLoaded(CorpusPayload payload)
    {
        var session = _collab.GetSessionByConnectionId(Context.ConnectionId);
        if (session is null) return;

        _collab.UpdateCorpus(session.Id, payload.FileName, payload.ContentBase64);
        await Clients.OthersInGroup(session.Id).SendAsync("CorpusLoadedReceived", payload);
    }

    public async Task BroadcastChat(string text)
    {
        var session = _collab.GetSessionByConnectionId(Context.ConnectionId);
        if (session is null) return;

        var member = session.Members.FirstOrDefault(m => m.ConnectionId == Context.ConnectionId);
        var chatPayload = new ChatPayload(member?.DisplayName ?? "?", text, DateTime.UtcNow);
        // Chat goes to the whole group, sender included; "?" stands in when the member is not
        // found.
        await Clients.Group(session.Id).SendAsync("ChatReceived", chatPayload);
    }

    public async Task BroadcastState(StateSyncPayload payload)
    {
        var session = _collab.GetSessionByConnectionId(Context.ConnectionId);
        if (session is null) return;

        // Only the latest state per channel is kept for the snapshot.
        session.LastStateByChannel[payload.Channel] = payload.StateJson;
        await Clients.OthersInGroup(session.Id).SendAsync("StateReceived", payload);
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        var session = _collab.GetSessionByConnectionId(Context.ConnectionId);
        if (session is not null)
        {
            SessionMember? member;
            // Look the member up before RemoveMember, because the display name is needed
            // afterwards and the count sent is the one after removal.
            lock (session.Members) member = session.Members.FirstOrDefault(m => m.ConnectionId == Context.ConnectionId);
            _collab.RemoveMember(Context.ConnectionId);
            if (member is not null)
                await Clients.Group(session.Id).SendAsync("MemberLeft", member.DisplayName, session.Members.Count);
        }
        await base.OnDisconnectedAsync(exception);
    }
}
