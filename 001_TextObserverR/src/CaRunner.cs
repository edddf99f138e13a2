/*
 * Runs correspondence analysis on an existing matrix file by launching Rscript with ca_runner.R
 * and reading back the JSON file that the script writes. RBridgeInfo supplies the Rscript location
 * and the script path. The results pass through a private DTO before they are copied into an
 * AnalysisResult. The call blocks the calling thread until R exits or the timeout elapses. Unlike
 * RScriptAnalysisService, it does not filter the matrix and does not set R_HOME or a package
 * library.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using TextObserver.Core;
using TextObserver.Core.Importing;

namespace TextObserver.R;

public static class CaRunner
{
    /// <summary>
    /// Checks the input path and the script before any process starts; a null timeout means two
    /// minutes.
    /// </summary>
    public static AnalysisResult RunCorrespondenceAnalysis(string matrixPath, TimeSpan? timeout = null)
    {
        if (string.IsNullOrWhiteSpace(matrixPath))
        {
            throw new ArgumentNullException(nameof(matrixPath));
        }

        if (!File.Exists(matrixPath))
        {
            throw new FileNotFoundException("Matrix file not found.", matrixPath);
        }

        // Rscript may resolve to the bare name "Rscript", so a missing R installation only shows
        // up when Process.Start runs.
        var rscript = RBridgeInfo.ResolveRscriptPath();
        var script = RBridgeInfo.GetScriptPath("ca_runner.R");
        if (!File.Exists(script))
        {
            throw new InvalidOperationException($"CA runner script not found: {script}");
        }

        // The "N" GUID format gives 32 hex digits without hyphens, so concurrent runs do not share
        // an output file.
        var outputPath = Path.Combine(Path.GetTempPath(), "textobserver-ca-" + Guid.NewGuid().ToString("N") + ".json");

        // --vanilla stops Rscript from reading profile files or restoring a saved workspace.
        // ArgumentList quotes each argument itself, so paths with spaces reach the script intact.
        var startInfo = new ProcessStartInfo
        {
            FileName = rscript,
            ArgumentList = { "--vanilla", script, matrixPath, outputPath },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // This is set only in the child's environment and asks the rgl package for its null
        // device, so no graphics window opens.
        startInfo.Environment["RGL_USE_NULL"] = "TRUE";

        using var process = Process.Start(startInfo);
        if (process is null)
        {
            throw new InvalidOperationException("Failed to start Rscript process.");
        }

        // For example, the default of two minutes becomes 120000 milliseconds in the WaitForExit
        // call.
        timeout ??= TimeSpan.FromMinutes(2);
        // Stdout and stderr are drained while the process runs, so a script that writes more
        // than the pipe buffer does not block on a full pipe.
        var stdoutTask = process.StandardOutput.ReadToEndAsync();
        var stderrTask = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit((int)timeout.Value.TotalMilliseconds))
        {
            // Kill can throw if the process exits between the wait and this call; that exception
            // is swallowed so the timeout is the error reported.
            try { process.Kill(); } catch { }
            throw new TimeoutException("Rscript ca_runner.R timed out.");
        }

        if (process.ExitCode != 0)
        {
            // The process has exited, so both reads complete here; after a successful run the two
            // tasks are left unobserved.
            var stderr = stderrTask.GetAwaiter().GetResult();
            var stdout = stdoutTask.GetAwaiter().GetResult();
            throw new InvalidOperationException($"Rscript failed (exit {process.ExitCode}). Stdout: {stdout} Stderr: {stderr}");
        }

        if (!File.Exists(outputPath))
        {
            throw new InvalidOperationException("CA runner did not produce output file.");
        }

        var json = File.ReadAllText(outputPath);
        // A failed delete is ignored because the JSON is already held in memory.
        try { File.Delete(outputPath); } catch { }

        // Case-insensitive matching lets a key such as singularValues bind to SingularValues.
        var opts = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };
        var dto = JsonSerializer.Deserialize<CaJsonDto>(json, opts)
            ?? throw new InvalidOperationException("Failed to parse CA JSON output.");

        // Any array missing from the JSON becomes empty, so callers need no null checks.
        return new AnalysisResult
        {
            SingularValues = dto.SingularValues ?? Array.Empty<double>(),
            RowLabels = dto.RowLabels ?? Array.Empty<string>(),
            RowCoordinates = dto.RowCoordinates ?? Array.Empty<double[]>(),
            RowMass = dto.RowMass ?? Array.Empty<double>(),
            ColumnLabels = dto.ColumnLabels ?? Array.Empty<string>(),
            ColumnCoordinates = dto.ColumnCoordinates ?? Array.Empty<double[]>(),
            ColumnMass = dto.ColumnMass ?? Array.Empty<double>()
        };
    }

    /// <summary>
    /// Mirrors the keys the script writes; all seven properties are copied into the AnalysisResult.
    /// </summary>
    private sealed class CaJsonDto
    {
        public double[]? SingularValues { get; set; }
        public double[][]? RowCoordinates { get; set; }
        public double[][]? ColumnCoordinates { get; set; }
        public string[]? RowLabels { get; set; }
        public string[]? ColumnLabels { get; set; }
        public double[]? RowMass { get; set; }
        public double[]? ColumnMass { get; set; }
    }
}
