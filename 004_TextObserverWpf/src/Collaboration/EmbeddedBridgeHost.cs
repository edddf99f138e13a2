/*
 * Runs the collaboration SignalR hub inside the app's own process on a free TCP port, listening on
 * every interface, and opens that port in Windows Firewall through netsh. StartAsync picks the
 * port, starts a WebApplication with the hub at "/collaboration", then adds the firewall rule. It
 * tries netsh without elevation first and asks for UAC elevation only if the rule is still
 * missing. DisposeAsync stops the app and removes the rule in the same two steps. Unelevated netsh
 * runs go through a temporary .cmd file, while elevated runs pass the same commands inline.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using TextObserver.Bridge.Hubs;
using TextObserver.Core;
using TextObserver.Core.Collaboration;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;

namespace TextObserver.Wpf.Collaboration;

/// <summary>
/// Levanta el hub de SignalR dentro del mismo proceso y abre el puerto en el firewall.
/// </summary>
public sealed class EmbeddedBridgeHost : IAsyncDisposable
{
    WebApplication? _app;
    int _port;
    /// <summary>
    /// One fixed rule name is used, and every add deletes an existing rule of that name first, so
    /// repeated runs do not stack rules.
    /// </summary>
    const string FwRuleName = "TextObserver-P2P";

    public async Task<int> StartAsync(Action<string>? log = null)
    {
        // Port 0 asks the OS for any free port; the listener is stopped so Kestrel can bind that
        // number.
        _port = FindFreePort();
        log?.Invoke($"Puerto libre encontrado: {_port}");

        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls($"http://0.0.0.0:{_port}");
        builder.Services.AddSignalR(o =>
        {
            o.KeepAliveInterval    = TimeSpan.FromSeconds(2);
            // These values match the client's 2 s keep-alive and 8 s server timeout.
            o.ClientTimeoutInterval = TimeSpan.FromSeconds(8);
        });
        builder.Services.AddCors(o => o.AddDefaultPolicy(p =>
            p.SetIsOriginAllowed(origin => Uri.TryCreate(origin, UriKind.Absolute, out var originUri) && originUri.IsLoopback)
                .AllowAnyHeader().AllowAnyMethod()));
        // A singleton in-memory service, so sessions exist only while this host runs.
        builder.Services.AddSingleton<ICollaborationService, InMemoryCollaborationService>();

        _app = builder.Build();
        _app.UseCors();
        _app.MapHub<CollaborationHub>("/collaboration");

        await _app.StartAsync();
        log?.Invoke($"Hub scheduled: http://0.0.0.0:{_port}");

        // A firewall failure is only logged, and the port is still returned.
        AddFirewallRule(_port, log);

        return _port;
    }

    public async ValueTask DisposeAsync()
    {
        if (_app is not null)
        {
            await _app.StopAsync();
            await _app.DisposeAsync();
        }
        RemoveFirewallRule();
    }

    /// <summary>Devuelve la IP LAN de esta máquina.</summary>
    public static string GetLocalIp()
    {
        try
        {
            using var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.IP);
            // Connecting a UDP socket sends no packet; it only makes the OS choose the outbound
            // interface, whose local address is returned. If that fails, the result is 127.0.0.1.
            s.Connect("8.8.8.8", 65530);
            return ((IPEndPoint)s.LocalEndPoint!).Address.ToString();
        }
        catch { return "127.0.0.1"; }
    }

    static int FindFreePort()
    {
        using var l = new TcpListener(IPAddress.Any, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    static void AddFirewallRule(int port, Action<string>? log)
    {
        try
        {
            // ---- Pasada 1 (NO elevada) ----
            // Eliminar cualquier regla residual y crear la regla de entrada.
            RunNetshScript(
                $"netsh advfirewall firewall delete rule name=\"{FwRuleName}\"\n" +
                $"netsh advfirewall firewall add rule name=\"{FwRuleName}\" dir=in action=allow protocol=TCP" +
                $" localport={port} " +
                "profile=domain,private\n", elevated: false);

            // Si ya está creada bien, no hace falta nada más.
            if (IsRulePresent()) { log?.Invoke($"Firewall OK — puerto {port}"); return; }

            // ---- Pasada 2 (elevada via UAC, una sola vez) ----
            log?.Invoke("Solicitando permiso para abrir puertos (UAC)…");

            // Runs only when the unelevated pass left no rule, so UAC is requested at most once
            // per start.
            RunNetshScript(
                $"netsh advfirewall firewall delete rule name=\"{FwRuleName}\"\n" +
                $"netsh advfirewall firewall add rule name=\"{FwRuleName}\" dir=in action=allow protocol=TCP" +
                $" localport={port} " +
                "profile=domain,private\n", elevated: true);

            log?.Invoke(IsRulePresent()
                ? $"Firewall OK — puerto {port} (abierto con UAC)"
                : $"Firewall NO abierto (puerto {port}) — pide admin manual");
        }
        catch (Exception ex)
        {
            log?.Invoke($"Firewall error: {ex.Message}");
        }
    }

    static void RemoveFirewallRule()
    {
        try
        {
            RunNetshScript($"netsh advfirewall firewall delete rule name=\"{FwRuleName}\"", elevated: false);
            // The elevated delete runs only if the unelevated delete left the rule in place.
            if (IsRulePresent())
                RunNetshScript($"netsh advfirewall firewall delete rule name=\"{FwRuleName}\"", elevated: true);
        }
        catch { }
    }

    static bool IsRulePresent()
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo("netsh", $"advfirewall firewall show rule name=\"{FwRuleName}\" verbose")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var p = System.Diagnostics.Process.Start(psi)!;
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit(4000);
            // Presence is judged by whether netsh's output mentions Branding.AppFolderName, not by
            // its exit code; start or read errors count as absent.
            return output.Contains(Branding.AppFolderName, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>Ejecuta el contenido como script .cmd.</summary>
    static void RunNetshScript(string netshCommands, bool elevated)
    {
        string script = Path.Combine(Path.GetTempPath(), "textobs-fw.cmd");
        // The "@" prefix stops cmd from echoing each command.
        var lines = netshCommands.Split("\n", StringSplitOptions.RemoveEmptyEntries)
                                 .Select(l => "@" + l);
        File.WriteAllLines(script, lines);

        // Elevation needs shell execution with the "runas" verb, and the commands are joined with
        // " & " on the command line; unelevated runs execute the script file.
        var psi = new ProcessStartInfo("cmd.exe", elevated
            ? $"/s /c \"{string.Join(" & ", lines)}\""
            : $"/c \"{script}\"")
        {
            UseShellExecute = elevated,
            CreateNoWindow = !elevated,
            WindowStyle = elevated ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Hidden,
        };
        if (elevated) psi.Verb = "runas";

        using var p = Process.Start(psi);
        // Waits at most 10 s; a UAC prompt still open after that leaves the elevated commands
        // running, which are passed inline and do not read the script file.
        p?.WaitForExit(10_000);
        // The temp script is deleted after the wait, and delete errors are ignored.
        try { File.Delete(script); } catch { }
    }
}
