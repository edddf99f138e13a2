using System.Text.Json;

namespace TextObserver.Core.Collaboration;

/// <summary>Membre d'une session de collaboration.</summary>
public record SessionMember(string ConnectionId, string DisplayName, DateTime JoinedAt);

/// <summary>Snapshot complet d'une session.
/// Inclut le contenu du corpus actuel (base64) et le dernier résultat d'analyse.</summary>
public record SessionSnapshot(
    string SessionId,
    string Code,
    List<string> MemberNames,
    string? LastCorpusFileName,
    string? LastCorpusContentBase64,
    string? LastAnalysisResultJson,
    Dictionary<string, string>? StateByChannel = null);

/// <summary>
/// Carries an analysis result as already-serialized JSON, so receivers deserialize it themselves;
/// SentBy and CorpusName let them tell which member and corpus it belongs to.
/// </summary>
public record AnalysisResultPayload(
    string  SentBy,
    string  CorpusName,
    string  ResultJson);

/// <summary>
/// File content travels as base64 text so binary corpora survive JSON serialization; FileName pairs
/// with SessionSnapshot.LastCorpusFileName.
/// </summary>
public record CorpusPayload(string SentBy, string FileName, string ContentBase64);
/// <summary>
/// Timestamp is a DateTime without a stated kind, so sender and receiver must agree on UTC or local
/// time.
/// </summary>
public record ChatPayload(string SenderName, string Text, DateTime Timestamp);

/// <summary>
/// Synchronise un état JSON opaque pour un canal discret. Le core n'interprète pas
/// le contenu ; c'est la jonction UI qui construit/applique le JSON.
///
/// Stockage snapshot via <see cref="SessionSnapshot.StateByChannel"/>.
/// </summary>
public record StateSyncPayload(
    string SentBy,
    string Channel,
    string StateJson);

/// <summary>
/// État de marquage d'un mot (label + couleur + taille relative), partagé comme
/// JSON opaque via StateSyncPayload/SessionSnapshot.
/// </summary>
public record MarquageState(
    List<string> Labels,
    string       ColorHex,
    double       SizeMultiplier);
