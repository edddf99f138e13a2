using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.SignalR;
using TextObserver.Bridge.Hubs;
using TextObserver.Core;
using TextObserver.Core.Collaboration;
using TextObserver.R;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSignalR();
var allowedOrigins = builder.Configuration.GetSection("Cors:AllowedOrigins").Get<string[]>() ?? Array.Empty<string>();
// Loopback origins are always allowed; any other origin must match a configured
// Cors:AllowedOrigins entry, ignoring case. With the section absent, only loopback passes, and a
// non-absolute origin such as "null" can only match the list.
builder.Services.AddCors(o => o.AddDefaultPolicy(p => p.SetIsOriginAllowed(origin =>
        (Uri.TryCreate(origin, UriKind.Absolute, out var originUri) && originUri.IsLoopback)
        || allowedOrigins.Contains(origin, StringComparer.OrdinalIgnoreCase))
    .AllowAnyHeader().AllowAnyMethod()));
builder.Services.AddSingleton<IAnalysisService, RScriptAnalysisService>();
// Both providers share one interface, so they resolve as IEnumerable in registration order, while
// a single IConcordanceProvider injection gets the last one registered.
builder.Services.AddSingleton<IConcordanceProvider, CwbConcordanceProvider>();
builder.Services.AddSingleton<IConcordanceProvider, RegexFallbackConcordanceProvider>();
builder.Services.AddSingleton<IConcordanceService, TextConcordanceService>();
builder.Services.AddSingleton<ICooccurrenceService, TextCooccurrenceService>();
builder.Services.AddSingleton<ICorpusImportService, CorpusImportService>();
// Hubs are created per invocation, so session state must live in this singleton; it is held in
// process memory only.
builder.Services.AddSingleton<ICollaborationService, InMemoryCollaborationService>();

var app = builder.Build();
// Must run before the endpoints so preflight requests for the API and hub negotiation get CORS
// headers.
app.UseCors();

app.MapGet("/health", () => Results.Ok(new { ok = "ok" }));
app.MapPost("/api/analysis/ca", async (
    AnalysisRequest request,
    IAnalysisService analysis,
    CancellationToken ct) =>
{
    var result = await analysis.RunCorrespondenceAnalysisAsync(request, ct);
    return Results.Ok(result);
});
// Runs the same analysis as /ca, then reshapes the result with FcaImportBuilder.
app.MapPost("/api/analysis/ca/enriched", async (
    AnalysisRequest request,
    IAnalysisService analysis,
    CancellationToken ct) =>
{
    var ca = await analysis.RunCorrespondenceAnalysisAsync(request, ct);
    var enriched = FcaImportBuilder.Build(ca);
    return Results.Ok(enriched);
});
app.MapPost("/api/analysis/ca/merge", async (
    MultiAnalysisRequest request,
    IAnalysisService analysis,
    CancellationToken ct) =>
{
    var result = await analysis.RunMergedCorrespondenceAnalysisAsync(request, ct);
    return Results.Ok(result);
});
app.MapPost("/api/analysis/dhyper", async (
    DhyperRequest request,
    IAnalysisService analysis,
    CancellationToken ct) =>
{
    var result = await analysis.RunDhyperAsync(request, ct);
    return Results.Ok(result);
});
app.MapPost("/api/analysis/concordance", async (
    ConcordanceRequest request,
    IConcordanceService concordance,
    CancellationToken ct) =>
{
    var result = await concordance.BuildAsync(request, ct);
    return Results.Ok(result);
});
app.MapPost("/api/analysis/cooccurrence", async (
    CooccurrenceRequest request,
    ICooccurrenceService cooccurrence,
    CancellationToken ct) =>
{
    var result = await cooccurrence.ComputeAsync(request, ct);
    return Results.Ok(result);
});
app.MapPost("/api/analysis/specificites", async (
    SpecificitesRequest request,
    IAnalysisService analysis,
    CancellationToken ct) =>
{
    var result = await analysis.RunSpecificitesAsync(request, ct);
    return Results.Ok(result);
});
app.MapPost("/api/corpus/import/txt", async (TxtCorpusImportRequest request, ICorpusImportService importer, CancellationToken ct) =>
{
    var result = await importer.ImportTxtAsVocabularyTabAsync(request, ct);
    return Results.Ok(result);
});
// XML and Alceste imports reuse the TXT request shape.
app.MapPost("/api/corpus/import/xml", async (TxtCorpusImportRequest request, ICorpusImportService importer, CancellationToken ct) =>
{
    var result = await importer.ImportXmlAsVocabularyTabAsync(request, ct);
    return Results.Ok(result);
});
app.MapPost("/api/corpus/import/alceste", async (TxtCorpusImportRequest request, ICorpusImportService importer, CancellationToken ct) =>
{
    var result = await importer.ImportAlcesteAsVocabularyTabAsync(request, ct);
    return Results.Ok(result);
});
app.MapHub<VrBridgeHub>("/hubs/vr");
app.MapHub<CollaborationHub>("/hubs/collaboration");
app.Run();

/// <summary>
/// Exposes the analysis calls to hub clients. Context.ConnectionAborted cancels a running analysis
/// when the caller disconnects.
/// </summary>
public sealed class VrBridgeHub : Hub
{
    private readonly IAnalysisService _analysisService;

    public VrBridgeHub(IAnalysisService analysisService) => _analysisService = analysisService;

    public async Task<AnalysisResult> RunCa(AnalysisRequest request) =>
        await _analysisService.RunCorrespondenceAnalysisAsync(request, Context.ConnectionAborted);

    public async Task<AnalysisResult> RunMergedCa(MultiAnalysisRequest request) =>
        await _analysisService.RunMergedCorrespondenceAnalysisAsync(request, Context.ConnectionAborted);

    public async Task<DhyperResult> RunDhyper(DhyperRequest request) =>
        await _analysisService.RunDhyperAsync(request, Context.ConnectionAborted);
}
