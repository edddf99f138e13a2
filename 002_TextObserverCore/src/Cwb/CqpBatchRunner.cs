using System.Diagnostics;

namespace TextObserver.Core.Cwb;

public sealed record CqpBatchResult(int ExitCode, string StdOut, string StdErr);

/// <summary>
/// Runs the CWB query processor in child mode on the installation's registry and feeds it the
/// commands on standard input.
/// </summary>
public sealed class CqpBatchRunner
{
    private readonly CwbInstallation _installation;

    public CqpBatchRunner(CwbInstallation installation) => _installation = installation;

    public async Task<CqpBatchResult> RunAsync(IReadOnlyList<string> commands, CancellationToken cancellationToken = default)
    {
        var psi = new ProcessStartInfo
        {
            FileName = _installation.CqpPath,
            WorkingDirectory = _installation.WorkingDirectory,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        psi.ArgumentList.Add("-c");
        psi.ArgumentList.Add("-r");
        psi.ArgumentList.Add(_installation.RegistryPath);

        using var process = Process.Start(psi) ?? throw new InvalidOperationException(_installation.CqpPath);
        var stdout = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var stderr = process.StandardError.ReadToEndAsync(cancellationToken);
        foreach (var command in commands)
        {
            await process.StandardInput.WriteLineAsync(command.AsMemory(), cancellationToken).ConfigureAwait(false);
        }
        process.StandardInput.Close();
        await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        return new CqpBatchResult(process.ExitCode, await stdout.ConfigureAwait(false), await stderr.ConfigureAwait(false));
    }
}
