using System.Net.Http.Json;
using Microsoft.AspNetCore.Mvc.Testing;

namespace TextObserver.Tests;

public sealed class BridgeHealthTests
{
    [Fact]
    public async Task HealthAnswersOk()
    {
        await using var factory = new WebApplicationFactory<Program>();
        using var client = factory.CreateClient();
        var body = await client.GetFromJsonAsync<Dictionary<string, string>>("/health");
        Assert.Equal("ok", body!["ok"]);
        // The local dev origin gets Access-Control-Allow-Origin on the POST preflight; the other
        // origin gets no such header, so cross-origin calls from it are refused.
        foreach (var (origin, allowed) in new[] { ("http://localhost:3000", true), ("https://pages.example", false) })
        {
            using var preflight = new HttpRequestMessage(HttpMethod.Options, "/api/analysis/ca");
            preflight.Headers.Add("Origin", origin);
            preflight.Headers.Add("Access-Control-Request-Method", "POST");
            using var answer = await client.SendAsync(preflight);
            Assert.Equal(allowed, answer.Headers.Contains("Access-Control-Allow-Origin"));
        }
    }
}
