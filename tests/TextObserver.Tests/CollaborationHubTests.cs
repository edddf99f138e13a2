using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using TextObserver.Core.Collaboration;

namespace TextObserver.Tests;

public sealed class CollaborationHubTests
{
    /// <summary>
    /// Every awaited hub message times out after this, so a broadcast that never comes fails the
    /// test instead of hanging it.
    /// </summary>
    static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    static async Task<HubConnection> Connect(WebApplicationFactory<Program> f)
    {
        var c = new HubConnectionBuilder().WithUrl(new Uri(f.Server.BaseAddress, "/hubs/collaboration"), o =>
        {
            // Connections go through the in-memory test server's handler; long polling uses plain
            // HTTP requests, which that handler can carry.
            o.HttpMessageHandlerFactory = _ => f.Server.CreateHandler();
            o.Transports = HttpTransportType.LongPolling;
        }).Build();
        await c.StartAsync();
        return c;
    }

    static Task<T> Next<T>(HubConnection c, string method)
    {
        // Continuations run asynchronously, so the awaiting test does not run on the hub client's
        // receive callback.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Only the first message resolves the task; TrySetResult ignores later ones. Call this
        // before the invoke that triggers the message.
        c.On<T>(method, v => tcs.TrySetResult(v));
        return tcs.Task.WaitAsync(Wait);
    }

    static Task<(string Name, int Count)> NextMember(HubConnection c, string method)
    {
        var tcs = new TaskCompletionSource<(string, int)>(TaskCreationOptions.RunContinuationsAsynchronously);
        c.On<string, int>(method, (n, k) => tcs.TrySetResult((n, k)));
        return tcs.Task.WaitAsync(Wait);
    }

    [Fact]
    public async Task SessionRunsThroughTheBridgeHub()
    {
        await using var f = new WebApplicationFactory<Program>();
        await using var host = await Connect(f);
        await using var bob = await Connect(f);
        await using var eve = await Connect(f);

        var info = await host.InvokeAsync<SessionInfo>("CreateSession", "Ann", "127.0.0.1:5000");
        Assert.Equal(("Ann", "127.0.0.1:5000", 6), (info.HostName, info.ServerAddress, info.Code.Length));

        // Subscribe before JoinSession so the MemberJoined sent during the join cannot be missed.
        var bobJoined = NextMember(host, "MemberJoined");
        // The code is sent in lower case: joining matches the code case-insensitively.
        var snap = await bob.InvokeAsync<SessionSnapshot>("JoinSession", info.Code.ToLowerInvariant(), "Bob");
        Assert.Equal((info.SessionId, info.Code), (snap.SessionId, snap.Code));
        Assert.Equal(["Ann", "Bob"], snap.MemberNames);
        Assert.Null(snap.LastCorpusContentBase64);
        // The count is the member total after the join: Ann and Bob make 2.
        Assert.Equal(("Bob", 2), await bobJoined);

        var echoes = 0;
        bob.On<CorpusPayload>("CorpusLoadedReceived", _ => Interlocked.Increment(ref echoes));
        host.On<AnalysisResultPayload>("AnalysisResultReceived", _ => Interlocked.Increment(ref echoes));
        host.On<StateSyncPayload>("StateReceived", _ => Interlocked.Increment(ref echoes));
        var corpus = new CorpusPayload("Bob", "a.txt", Convert.ToBase64String("un texte"u8.ToArray()));
        var result = new AnalysisResultPayload("Ann", "a.txt", """{"rows":[1,2]}""");
        var state = new StateSyncPayload("Ann", "wordfilter", """{"FilterCsv":"a,b"}""");
        // All listeners are attached before any broadcast is sent.
        var (gotCorpus, gotResult, gotState) = (Next<CorpusPayload>(host, "CorpusLoadedReceived"),
            Next<AnalysisResultPayload>(bob, "AnalysisResultReceived"), Next<StateSyncPayload>(bob, "StateReceived"));
        var (hostChat, bobChat) = (Next<ChatPayload>(host, "ChatReceived"), Next<ChatPayload>(bob, "ChatReceived"));
        await bob.InvokeAsync("BroadcastCorpusLoaded", corpus);
        await host.InvokeAsync("BroadcastAnalysisResult", result);
        await host.InvokeAsync("BroadcastState", state);
        await host.InvokeAsync("BroadcastChat", "salut");
        Assert.Equal(corpus, await gotCorpus);
        Assert.Equal(result, await gotResult);
        Assert.Equal(state, await gotState);
        foreach (var chat in new[] { await hostChat, await bobChat })
            Assert.Equal(("Ann", "salut"), (chat.SenderName, chat.Text));
        Assert.Equal(0, echoes); // chat comes after the broadcasts on each connection, so no echo reached a sender

        var (eveAtHost, eveAtBob) = (NextMember(host, "MemberJoined"), NextMember(bob, "MemberJoined"));
        // A late joiner gets the last corpus, the last analysis result and the latest state per
        // channel in its snapshot.
        var late = await eve.InvokeAsync<SessionSnapshot>("JoinSession", info.Code, "Eve");
        Assert.Equal(["Ann", "Bob", "Eve"], late.MemberNames);
        Assert.Equal((corpus.FileName, corpus.ContentBase64, result.ResultJson),
            (late.LastCorpusFileName, late.LastCorpusContentBase64, late.LastAnalysisResultJson));
        Assert.Equal(state.StateJson, late.StateByChannel![state.Channel]);
        Assert.Equal(("Eve", 3), await eveAtHost);
        Assert.Equal(("Eve", 3), await eveAtBob);
    }

    [Fact]
    public async Task UnknownCodeAnswersHubError()
    {
        await using var f = new WebApplicationFactory<Program>();
        await using var c = await Connect(f);
        var ex = await Assert.ThrowsAsync<HubException>(() => c.InvokeAsync<SessionSnapshot>("JoinSession", "ZZZZ00", "Bob"));
        Assert.Contains("Session 'ZZZZ00' not found.", ex.Message);
    }

    [Fact]
    public async Task DisconnectingMemberIsAnnounced()
    {
        await using var f = new WebApplicationFactory<Program>();
        await using var host = await Connect(f);
        // Eve connects but joins only after Bob has left, so her snapshot shows whether Bob was
        // removed.
        await using var eve = await Connect(f);
        // The server address may be empty.
        var info = await host.InvokeAsync<SessionInfo>("CreateSession", "Ann", "");
        var bob = await Connect(f);
        await bob.InvokeAsync<SessionSnapshot>("JoinSession", info.Code, "Bob");

        var left = NextMember(host, "MemberLeft");
        // Dropping the connection, with no hub call, is what makes the hub announce MemberLeft; 1
        // is the count with only Ann left.
        await bob.DisposeAsync();
        Assert.Equal(("Bob", 1), await left);
        Assert.Equal(["Ann", "Eve"], (await eve.InvokeAsync<SessionSnapshot>("JoinSession", info.Code, "Eve")).MemberNames);
    }
}
