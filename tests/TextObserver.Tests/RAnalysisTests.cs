using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using TextObserver.Core;

namespace TextObserver.Tests;

/// <summary>
/// One factory and client serve every test in the class, and each instance writes its tables into
/// its own temp directory, which Dispose deletes.
/// </summary>
public sealed class RAnalysisTests : IClassFixture<WebApplicationFactory<Program>>, IDisposable
{
    private static readonly string[] Words = ["maison", "été", "chat", "lune", "mer", "tag"];
    /// <summary>
    /// Six rows by three columns in Words order. Every row and column total is non-zero, so no
    /// expected count in Inertia is zero. A sums to 76, with row "maison" at 13 and column P1 at
    /// 21.
    /// </summary>
    private static readonly int[][] A = [[10, 2, 1], [3, 9, 2], [1, 2, 12], [0, 7, 3], [2, 1, 6], [5, 5, 5]];
    private static readonly int[][] B = [[1, 2, 1], [4, 1, 2], [1, 0, 2], [2, 2, 2], [0, 3, 1], [1, 1, 1]];
    private readonly WebApplicationFactory<Program> _factory;
    private readonly HttpClient _client;
    private readonly string _dir = Directory.CreateTempSubdirectory("r-analysis-").FullName;

    public RAnalysisTests(WebApplicationFactory<Program> factory)
    {
        _factory = factory;
        _client = factory.CreateClient();
    }

    public void Dispose() => Directory.Delete(_dir, true);

    private string Table(string name, int[][] counts)
    {
        var path = Path.Combine(_dir, name);
        // The header row is followed by one tab-separated row per word, so counts must have one
        // row per entry of Words.
        File.WriteAllLines(path, ["word\tP1\tP2\tP3", .. Words.Select((w, i) => w + "\t" + string.Join('\t', counts[i]))]);
        return path;
    }

    // Total inertia of a table: its chi-square divided by its grand total.
    private static double Inertia(int[][] m)
    {
        // n is a double, so the expected count on the next lines divides in floating point. For
        // "maison" in P1 that is 13 * 21 / 76 ≈ 3.592.
        double n = m.Sum(r => r.Sum()), chi = 0;
        for (var i = 0; i < m.Length; i++)
            for (var j = 0; j < m[i].Length; j++)
            {
                var e = m[i].Sum() * m.Sum(r => r[j]) / n;
                chi += (m[i][j] - e) * (m[i][j] - e) / e;
            }
        return chi / n;
    }

    private static void AssertCa(AnalysisResult ca, int[][] m)
    {
        // The squared singular values split the total inertia across the axes, so their sum must
        // equal it to 9 places.
        Assert.Equal(Inertia(m), ca.SingularValues.Sum(s => s * s), 9);
        Assert.Equal(["P1", "P2", "P3"], ca.ColumnLabels);
        // Principal coordinates: the mass-weighted squares on an axis add up to its eigenvalue.
        for (var k = 0; k < ca.RowCoordinates[0].Length; k++)
            Assert.Equal(ca.SingularValues[k] * ca.SingularValues[k], ca.RowCoordinates.Select((c, i) => ca.RowMass![i] * c[k] * c[k]).Sum(), 9);
    }

    /// <summary>
    /// Summing logs of (n-k+i)/i avoids the overflow of factorials. k = 0 gives an empty range, so
    /// log C(n,0) = 0.
    /// </summary>
    private static double LogChoose(int n, int k) => Enumerable.Range(1, k).Sum(i => Math.Log(n - k + i) - Math.Log(i));

    /// <summary>
    /// This is P(X = x) for k draws from m successes and n failures. For example, Hyper(2,10,15,6)
    /// = 45 * 1365 / 177100 ≈ 0.3468.
    /// </summary>
    private static double Hyper(int x, int m, int n, int k) => Math.Exp(LogChoose(m, x) + LogChoose(n, k - x) - LogChoose(m + n, k));

    private async Task<T> Post<T>(string url, object body)
    {
        var response = await _client.PostAsJsonAsync(url, body);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<T>())!;
    }

    [Fact]
    public async Task CaMatchesTableInertia()
    {
        var ca = await Post<AnalysisResult>("/api/analysis/ca", new AnalysisRequest(Table("a.tab", A), 100, 1));
        AssertCa(ca, A);
        // Both sides are sorted, so the order of the result's rows is not checked.
        Assert.Equal(Words.Order(), ca.RowLabels.Order());
    }

    [Fact]
    public async Task EnrichedCaContributionsAddUpPerAxis()
    {
        var fca = await Post<FcaImportResult>("/api/analysis/ca/enriched", new AnalysisRequest(Table("a.tab", A), 100, 1));
        Assert.Equal(Inertia(A), fca.EigenValues.Sum(), 9);
        for (var k = 0; k < fca.EigenValues.Length; k++)
        {
            // Contributions are percentages, and rows and columns each total 100 on every axis.
            Assert.Equal(100, fca.Rows.Sum(p => p.AxisContributions[k]), 6);
            Assert.Equal(100, fca.Columns.Sum(p => p.AxisContributions[k]), 6);
        }
    }

    [Fact]
    public async Task MergedCaAnalysesTheSummedTable()
    {
        var ca = await Post<AnalysisResult>("/api/analysis/ca/merge", new MultiAnalysisRequest([Table("a.tab", A), Table("b.tab", B)], 100, 1));
        // The expected table is A plus B cell by cell, so "maison" becomes [11, 4, 2].
        AssertCa(ca, A.Select((r, i) => r.Zip(B[i], (x, y) => x + y).ToArray()).ToArray());
    }

    [Fact]
    public async Task DhyperIsTheHypergeometricProbability()
    {
        var result = await Post<DhyperResult>("/api/analysis/dhyper", new DhyperRequest(2, 10, 15, 6));
        Assert.Equal(Hyper(2, 10, 15, 6), result.Value, 12);
    }

    [Fact]
    public async Task SpecificitiesAreSignedHypergeometricScores()
    {
        var result = await Post<SpecificitesResult>("/api/analysis/specificites", new SpecificitesRequest(Table("a.tab", A)));
        Assert.Equal(Words, result.TypeNames);
        Assert.Equal(A.Select(r => r.Sum()), result.FormFrequencies);
        // total = 76, F = 13 for the "maison" row and t = 21 for the P1 column.
        int total = A.Sum(r => r.Sum()), F = A[0].Sum(), t = A.Sum(r => r[0]);
        for (var i = 0; i < A.Length; i++)
            for (var j = 0; j < 3; j++)
            {
                var expected = (double)A[i].Sum() * A.Sum(r => r[j]) / total;
                // Cells that equal their expected count are skipped because their sign would be 0.
                // Every other score must have the sign of observed minus expected.
                if (A[i][j] != expected) Assert.Equal(Math.Sign(A[i][j] - expected), Math.Sign(result.SpecificitesIndex[i][j]));
            }
        // "maison" in P1: -log10 P(X >= 10), X drawing P1's tokens from the table.
        var tail = Enumerable.Range(A[0][0], F - A[0][0] + 1).Sum(x => Hyper(x, F, total - F, t));
        Assert.Equal(-Math.Log10(tail), result.SpecificitesIndex[0][0], 9);
    }

    [Fact]
    public async Task VrHubRunsCaMergedCaAndDhyper()
    {
        await using var hub = new HubConnectionBuilder()
            .WithUrl(new Uri(_factory.Server.BaseAddress, "hubs/vr"), o =>
            {
                // Requests go to the in-memory test server instead of a socket.
                o.HttpMessageHandlerFactory = _ => _factory.Server.CreateHandler();
                // Long polling needs only plain HTTP requests, which the in-memory handler serves.
                o.Transports = HttpTransportType.LongPolling;
            })
            .Build();
        await hub.StartAsync();
        AssertCa(await hub.InvokeAsync<AnalysisResult>("RunCa", new AnalysisRequest(Table("a.tab", A), 100, 1)), A);
        AssertCa(await hub.InvokeAsync<AnalysisResult>("RunMergedCa", new MultiAnalysisRequest([Table("a.tab", A), Table("b.tab", B)], 100, 1)), A.Select((r, i) => r.Zip(B[i], (x, y) => x + y).ToArray()).ToArray());
        Assert.Equal(Hyper(1, 4, 6, 3), (await hub.InvokeAsync<DhyperResult>("RunDhyper", new DhyperRequest(1, 4, 6, 3))).Value, 12);
        // A failure on the server reaches the client as a HubException.
        await Assert.ThrowsAsync<HubException>(() => hub.InvokeAsync<AnalysisResult>("RunCa", new AnalysisRequest(Path.Combine(_dir, "missing.tab"))));
    }

    [Theory]
    [InlineData("/api/analysis/ca")]
    [InlineData("/api/analysis/ca/merge")]
    [InlineData("/api/analysis/specificites")]
    public async Task MissingFileAnswersAnError(string url)
    {
        var missing = Path.Combine(_dir, "missing.tab");
        // The body carries both inputPath and inputPaths, so one payload fits the single-file and
        // the multi-file endpoints.
        var response = await _client.PostAsJsonAsync(url, new { inputPath = missing, inputPaths = new[] { missing } });
        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        // The app must still answer after the failed request.
        Assert.True((await _client.GetAsync("/health")).IsSuccessStatusCode);
    }
}
