/*
 * Connects the WPF app to a SignalR collaboration hub in one of two ways: as host, it starts an
 * embedded server and creates a session, and as member, it parses an "IP:PORT#CODE" string and
 * joins an existing session. Both paths go through ConnectAsync, which builds the connection,
 * registers handlers and starts it. Each handler moves the incoming message onto the WPF
 * dispatcher before updating Members and raising the matching event. Broadcast methods serialize
 * outgoing data and return without sending when there is no live connection. CollabSessionLogger
 * keeps one log file per session, named after the code and the member set, and it writes nothing
 * until Start has run. DisconnectAsync sets a flag while it tears things down, so the Closed
 * handler does not report a lost host.
 */
using System.Collections.Generic;
using System.IO;
using Microsoft.AspNetCore.SignalR.Client;
using TextObserver.Core;
using TextObserver.Core.Collaboration;
using System.Net.Sockets;

namespace TextObserver.Wpf.Collaboration;

public sealed class CollaborationClient : IAsyncDisposable
{
    /// <summary>
    /// Sent as the sender name in outgoing payloads until HostSessionAsync or JoinSessionAsync
    /// replaces it.
    /// </summary>
    private string _displayName = "Anonimo";
    private HubConnection? _conn;
    private EmbeddedBridgeHost? _host;
    /// <summary>
    /// True only while DisconnectAsync runs, so a close caused by our own teardown does not raise
    /// HostEnded.
    /// </summary>
    private bool _intentionalDisconnect;
    private readonly CollabSessionLogger _sessionLog = new();

    /// <summary>
    /// A null connection counts as not connected, and so does any state other than Connected, such
    /// as Connecting or Reconnecting.
    /// </summary>
    public bool IsConnected => _conn?.State == HubConnectionState.Connected;
    public bool IsHosting { get; private set; }
    public string? SessionCode { get; private set; }
    public string? ConnectionString { get; private set; }
    /// <summary>
    /// Changed by host and join, by the member handlers on the UI thread, and by DisconnectAsync.
    /// </summary>
    public List<string> Members { get; } = new();
    public string? SessionLogFilePath => _sessionLog.FilePath;

    public event Action<AnalysisResultPayload>? AnalysisResultReceived;
    public event Action<CorpusPayload>? CorpusLoadedReceived;
    public event Action<ChatPayload>? ChatReceived;
    /// <summary>name, new member count</summary>
    public event Action<string, int>? MemberJoined;
    public event Action<string, int>? MemberLeft;
    public event Action? StateChanged;
    /// <summary>Línea de diagnóstico para la UI (paso actual / error).</summary>
    public event Action<string>? DiagLog;

    /// <summary>
    /// Disparado cuando llega un estado compartido persistido de un canal (DV/DF/...).
    /// Permite reproducir el estado de otros miembros al fusionarse a una sesión.
    /// </summary>
    public event Action<string, string>? StateReceived;

    /// <summary>El host cerró la sesión y todos los miembros fueron desconectados.</summary>
    public event Action? HostEnded;

    void Log(string msg)
    {
        _sessionLog.Log(msg);
        // Dispatcher.Invoke is synchronous, so a caller on a background thread waits until the UI
        // has handled DiagLog.
        System.Windows.Application.Current.Dispatcher.Invoke(() => DiagLog?.Invoke(msg));
    }

    // ---- HOST: crea servidor embebido + se conecta ----
    public async Task<string> HostSessionAsync(string displayName)
    {
        _displayName = displayName;
        IsHosting = true;
        Log("Iniciando servidor local…");

        _host = new EmbeddedBridgeHost();
        int port = await _host.StartAsync(line => Log(line));
        string ip = EmbeddedBridgeHost.GetLocalIp();
        string hub = $"http://127.0.0.1:{port}";
        string serverAddress = $"{ip}:{port}";
        Log($"IP local: {ip}");
        Log("Conectando al hub embebido…");

        await ConnectAsync(hub);
        Log("Creando sesión…");
        var info = await _conn!.InvokeAsync<SessionInfo>("CreateSession", displayName, serverAddress);
        SessionCode = info.Code;
        ConnectionString = $"{serverAddress}#{info.Code}";
        Members.Clear();
        Members.Add(displayName);
        _sessionLog.Start(info.Code, displayName);
        Log($"Sesión creada — código {info.Code}, servidor {serverAddress}");
        Log($"Log de sesión: {_sessionLog.FilePath}");
        StateChanged?.Invoke();

        return ConnectionString;
    }

    // ---- JOIN: se conecta por la IP del host y entra ----
    public async Task<SessionSnapshot> JoinSessionAsync(string connectionString, string displayName)
    {
        _displayName = displayName;
        IsHosting = false;

        var parts = connectionString.Split('#');
        if (parts.Length != 2) throw new ArgumentException("Formato inválido. Usa: IP:PUERTO#CODIGO");

        string serverUrl = "http://" + parts[0];
        string code = parts[1].Trim().ToUpperInvariant();

        Log($"Servidor: {serverUrl}…");
        Log($"Sondeando {parts[0]}…");
        // The probe only logs its result, and a failed probe does not stop the hub connection
        // attempt that follows.
        await TcpProbeAsync(parts[0]);
        Log("Conectando al hub…");
        await ConnectAsync(serverUrl);
        Log($"Entrando a sesión {code}…");
        var snap = await _conn!.InvokeAsync<SessionSnapshot>("JoinSession", code, displayName);
        SessionCode = snap.Code;
        ConnectionString = connectionString;
        Members.Clear();
        Members.AddRange(snap.MemberNames);
        // The logger is started before the member loop, because AddMember ignores names until a
        // file path exists; the set also drops duplicates, including our own name.
        _sessionLog.Start(snap.Code, displayName);
        foreach (var m in snap.MemberNames)
            _sessionLog.AddMember(m);
        Log($"Entraste a la sesión — {snap.MemberNames.Count} miembro(s) activo(s)");
        Log($"Log de sesión: {_sessionLog.FilePath}");
        StateChanged?.Invoke();

        // Reproducir estados compartidos persistidos del host (DV/DF/etc.) — uno por canal.
        if (snap.StateByChannel is not null)
        {
            // Runs after StateChanged, so listeners already see the joined session, and raises one
            // event for each persisted channel.
            foreach (var (ch, json) in snap.StateByChannel)
                StateReceived?.Invoke(ch, json);
        }

        return snap;
    }

    // TCP probe para diagnóstico — determina si el puerto es alcanzable antes del SignalR handshake
    async Task TcpProbeAsync(string hostPort)
    {
        try
        {
            // Splits on the last colon; any parse or connect failure, including a missing colon or
            // a non-numeric port, is caught and only logged.
            int colon = hostPort.LastIndexOf(':');
            string host = hostPort[..colon];
            int port = int.Parse(hostPort[(colon + 1)..]);
            using var tcp = new TcpClient();
            // Cancels the connect after 3000 ms, and the resulting cancellation exception lands in
            // the catch below.
            using var cts = new CancellationTokenSource(3000);
            await tcp.ConnectAsync(host, port, cts.Token);
            Log($"Socket TCP ok (puerto {port} alcanzable)");
        }
        catch (Exception ex)
        {
            Log($"TCP probe falló: {ex.Message}");
            Log("El puerto parece no estar alcanzable — revisa firewall del host");
        }
    }

    // ---- Difusión de resultados y estado compartido ----
    public async Task BroadcastAnalysisResultAsync(string corpusName, AnalysisResult result)
    {
        if (!IsConnected) return;
        // The result travels as a JSON string inside the payload, so the hub relays it without
        // knowing its type.
        string resultJson = System.Text.Json.JsonSerializer.Serialize(result);
        var payload = new AnalysisResultPayload(_displayName, corpusName, resultJson);
        await _conn!.InvokeAsync("BroadcastAnalysisResult", payload);
        Log($"⊳ RESULTADO enviado ({_displayName}): {corpusName}");
    }

    public async Task BroadcastCorpusAsync(string filePath)
    {
        if (!IsConnected) return;
        try
        {
            byte[] bytes = await File.ReadAllBytesAsync(filePath);
            // The limit is 5 × 1024 × 1024 = 5,242,880 bytes; larger files are skipped without a
            // log line, and read or send errors are swallowed by the catch.
            if (bytes.Length > 5 * 1024 * 1024) return; // >5MB: omitir
            string b64 = Convert.ToBase64String(bytes);
            var payload = new CorpusPayload(_displayName, Path.GetFileName(filePath), b64);
            await _conn!.InvokeAsync("BroadcastCorpusLoaded", payload);
            Log($"⊳ CORPUS enviado ({_displayName}): {Path.GetFileName(filePath)}");
        }
        catch { }
    }

    public async Task SendChatAsync(string text)
    {
        // Empty or whitespace-only text is dropped.
        if (!IsConnected || string.IsNullOrWhiteSpace(text)) return;
        await _conn!.InvokeAsync("BroadcastChat", text);
        Log($"⊳ CHAT _{_displayName}_: {text}");
    }

    /// <summary>
    /// Broadcast del estado compartido de un canal (DV, DF, etc.) en formato JSON.
    /// El servidor persiste el último estado por canal en el snapshot de la sesión.
    /// </summary>
    public async Task BroadcastStateAsync<T>(string channel, T state)
    {
        if (!IsConnected) return;
        // Any state type is serialized to JSON; receivers get only the channel name and the raw
        // JSON through StateReceived.
        string json = System.Text.Json.JsonSerializer.Serialize(state);
        var payload = new StateSyncPayload(_displayName, channel, json);
        await _conn!.InvokeAsync("BroadcastState", payload);
        Log($"⊳ ESTADO enviado ({_displayName}): {channel}");
    }

    // ---- Desconexión ----
    public async Task DisconnectAsync()
    {
        // Set before disposing, so a Closed callback fired during teardown returns early instead
        // of raising HostEnded.
        _intentionalDisconnect = true;
        // The connection is disposed before the embedded host, so the client is not left talking
        // to a stopped server.
        if (_conn is not null) { await _conn.DisposeAsync(); _conn = null; }
        if (_host is not null) { await _host.DisposeAsync(); _host = null; }
        IsHosting = false;
        SessionCode = null;
        ConnectionString = null;
        Members.Clear();
        _sessionLog.Stop();
        StateChanged?.Invoke();
        _intentionalDisconnect = false;
    }

    public async ValueTask DisposeAsync() => await DisconnectAsync();

    // ---- conexión privada ----
    async Task ConnectAsync(string serverUrl)
    {
        // The "/collaboration" path matches the hub mapping in EmbeddedBridgeHost.
        _conn = new HubConnectionBuilder()
            .WithUrl(serverUrl + "/collaboration")
            .Build();

        // Heartbeat matched con el host para reconocer caídas rápido sin falsos positivos
        // por CPU saturada de TextObserver ejecutando un análisis pesado.
        _conn.KeepAliveInterval = TimeSpan.FromSeconds(2);
        // Together with the 2 s keep-alive, this matches the server's 2 s keep-alive and 8 s
        // client timeout.
        _conn.ServerTimeout     = TimeSpan.FromSeconds(8);

        _conn.On<AnalysisResultPayload>("AnalysisResultReceived", payload =>
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                Log($"⊲ RESULTADO de {payload.SentBy}: {payload.CorpusName}");
                AnalysisResultReceived?.Invoke(payload);
            }));

        _conn.On<CorpusPayload>("CorpusLoadedReceived", payload =>
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                Log($"⊲ CORPUS de {payload.SentBy}: {payload.FileName}");
                CorpusLoadedReceived?.Invoke(payload);
            }));

        _conn.On<ChatPayload>("ChatReceived", payload =>
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                Log($"⊲ CHAT _{payload.SenderName}_: {payload.Text}");
                ChatReceived?.Invoke(payload);
            }));

        _conn.On<StateSyncPayload>("StateReceived", payload =>
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                Log($"⊲ ESTADO de {payload.SentBy}: {payload.Channel}");
                StateReceived?.Invoke(payload.Channel, payload.StateJson);
            }));

        _conn.On<string, int>("MemberJoined", (name, count) =>
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                // The Contains check keeps Members free of repeats; count is passed through from
                // the server as sent.
                if (!Members.Contains(name)) Members.Add(name);
                _sessionLog.AddMember(name);
                Log($"→ {name} se unió (total: {count})");
                MemberJoined?.Invoke(name, count);
                StateChanged?.Invoke();
            }));

        _conn.On<string, int>("MemberLeft", (name, count) =>
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                // Removes the first matching name and does nothing if the name is absent.
                Members.Remove(name);
                Log($"← {name} se fue (total: {count})");
                MemberLeft?.Invoke(name, count);
                StateChanged?.Invoke();
            }));

        // Fires on any close not caused by DisconnectAsync, and raises HostEnded for hosts and
        // members alike.
        _conn.Closed += _ =>
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                if (_intentionalDisconnect) return;
                Log(IsHosting ? "⚠ Conexión con tu servidor embebido perdida" : "⚠ Conexión con el host perdida");
                HostEnded?.Invoke();
            });
            return Task.CompletedTask;
        };

        // Handlers are registered before StartAsync, so messages that arrive right after the
        // handshake have a receiver.
        await _conn.StartAsync();
    }
}

/// <summary>
/// Escribe un archivo de log por cada sesión de colaboración en
/// %AppData%\TextObserver\logs\ con nombre según el código y los miembros.
/// Si llega un miembro nuevo (host o join), el nombre del archivo se actualiza.
/// </summary>
public sealed class CollabSessionLogger
{
    /// <summary>
    /// Stays "-" until Start supplies a session code.
    /// </summary>
    string _code = "-";
    readonly object _lock = new();
    /// <summary>
    /// Case-insensitive, so "Ana" and "ana" count as one member and do not trigger a rename.
    /// </summary>
    readonly HashSet<string> _members = new(StringComparer.OrdinalIgnoreCase);
    string? _filePath;

    public string? FilePath => _filePath;

    /// <summary>
    /// Resets the members to our own name alone, recomputes the path, then writes the header line.
    /// </summary>
    public void Start(string sessionCode, string selfName)
    {
        _code = sessionCode;
        _members.Clear();
        _members.Add(selfName);
        RebuildFile();
        Append($"=== Sesión iniciada — código {sessionCode} — {selfName} ===");
    }

    /// <summary>Añade un nuevo miembro. Si cambia el conjunto, se actualiza el nombre del archivo.</summary>
    public void AddMember(string name)
    {
        // Before Start or after Stop there is no path, so the name is not recorded.
        if (_filePath is null) return;
        if (_members.Add(name))
            RebuildFile();
    }

    public void Log(string line) => Append(line);

    public void Stop()
    {
        if (_filePath is not null) Append("=== Sesión terminada ===");
        // After this, Log and AddMember do nothing until the next Start.
        _filePath = null;
        _members.Clear();
    }

    // ---- internos ----

    void RebuildFile()
    {
        // The folder under ApplicationData is created if missing; CreateDirectory does nothing
        // when it already exists.
        string dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            Branding.AppFolderName, "logs");
        Directory.CreateDirectory(dir);

        // Participantes sanitizados para el nombre de archivo
        string membersPart = string.Join("_", _members.Select(Sanitize));
        // With code "AB12" and members "Ana López" and "Bo", the name is "AB12_Ana_López_Bo.log".
        string newPath = Path.Combine(dir, $"{Sanitize(_code)}_{membersPart}.log");

        // Si el archivo anterior existía, moverlo al nuevo nombre
        if (_filePath is not null && _filePath != newPath && File.Exists(_filePath))
        {
            // Overwrites any file already at the new name; if the move fails, later lines go to
            // the new path anyway.
            try { File.Move(_filePath, newPath, overwrite: true); } catch { }
        }

        _filePath = newPath;
    }

    void Append(string line)
    {
        if (_filePath is null) return;
        // The lock serializes appends coming from several threads, and I/O errors are swallowed.
        lock (_lock)
        {
            try
            {
                File.AppendAllText(_filePath,
                    $"[{DateTime.Now:HH:mm:ss}] {line}{Environment.NewLine}");
            }
            catch { }
        }
    }

    static string Sanitize(string s)
    {
        // Every invalid file-name character is replaced with '_', and spaces are replaced too.
        foreach (char c in Path.GetInvalidFileNameChars())
            s = s.Replace(c, '_');
        return s.Replace(' ', '_');
    }
}
