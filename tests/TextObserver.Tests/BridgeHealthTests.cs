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
    }
}
