/*
 * Turns co-occurrence results into Graphviz DOT text and renders DOT text to image bytes by
 * running an external dot executable. BuildDotSource only builds a string: a star graph with the
 * focus token in the middle and one edge per shown co-occurrence, shaded and thickened by relative
 * weight. RenderAsync writes the source to a temp file, runs dot with layout and format arguments,
 * reads back the output file and deletes both temp files. IsAvailable and RenderAsync share
 * ResolveDot, so both follow the same search order for the executable.
 */
using System.Diagnostics;
using System.Text;

namespace TextObserver.Core
{
    /// <summary>
    /// Builds Graphviz DOT from co-occurrence data and renders it with the external <c>dot</c> executable.
    /// </summary>
    /// <remarks>
    /// The graph source is built locally; the <c>dot</c> binary is only used for layout: text-in, image-out.
    /// </remarks>
    public sealed class GraphVizService
    {
        /// <summary>True when a usable <c>dot</c> executable can be located.</summary>
        public static bool IsAvailable(string? overridePath = null) => ResolveDot(overridePath) != null;

        /// <summary>
        /// Builds DOT source for a focus token and its most frequent co-occurrences.
        /// Pure &#8212; no IO.
        /// </summary>
        public string BuildDotSource(IReadOnlyList<CooccurrenceLine> lines, string focusToken, int maxNodes = 30, bool useScore = true)
        {
            var sb = new StringBuilder();
            sb.AppendLine("graph TextObserverCooccurrence {");
            sb.AppendLine("    layout=neato;");
            sb.AppendLine("    overlap=false;");
            sb.AppendLine("    splines=true;");
            sb.AppendLine("    node [shape=ellipse];");
            sb.AppendLine("    node [fontname=\"Helvetica,Arial,sans-serif\"];");
            sb.AppendLine("    edge [fontname=\"Helvetica,Arial,sans-serif\"];");
            sb.AppendLine();
            // The focus node gets a fixed light blue fill, which sets it apart from the gray
            // shades given to its neighbours below.
            sb.AppendLine($"    \"{EscapeId(focusToken)}\" [style=filled fillcolor=\"#CFE8FF\"];");

            // Only the first maxNodes entries, in the order given, are drawn. A maxNodes of zero
            // or less leaves a graph with only the focus node.
            var shown = lines.Take(maxNodes).ToList();
            // Weights are scaled against the largest shown value, so the strongest edge gets
            // weight 1. An empty list falls back to 1, and a zero maximum is reset to 1 so the
            // division below cannot divide by zero.
            double maxWeight = shown.Count > 0 ? (useScore ? shown.Max(c => c.Score) : shown.Max(c => c.Count)) : 1;
            if (maxWeight == 0) maxWeight = 1;

            foreach (var co in shown)
            {
                double weight = (useScore ? co.Score : co.Count) / maxWeight; // 0..1
                // Example: weight 1 gives penwidth 5 and rgb 50 (#323232), weight 0.5 gives
                // penwidth 3 and rgb 125 (#7D7D7D), and weight 0 gives penwidth 1 and rgb 200
                // (#C8C8C8), so stronger links are thicker and darker.
                double penwidth = Math.Round(1.0 + weight * 4.0, 2);
                int rgb = (int)(200 - weight * 150);
                string color = $"#{rgb:X2}{rgb:X2}{rgb:X2}";
                // Invariant culture keeps a dot as the decimal separator whatever the machine
                // locale is.
                string label = useScore ? co.Score.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) : co.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
                sb.AppendLine($"    \"{EscapeId(co.Token)}\" [style=filled fillcolor=\"{color}\"];");
                sb.AppendLine($"    \"{EscapeId(focusToken)}\" -- \"{EscapeId(co.Token)}\" [penwidth={penwidth.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)} label=\"{label}\"];");
            }

            sb.AppendLine("}");
            return sb.ToString();
        }

        /// <summary>
        /// Within each directory searched, "dot.exe" is tried before "dot".
        /// </summary>
        private static readonly string[] DotCandidateNames = new[] { "dot.exe", "dot" };

        /// <summary>
        /// Renders <paramref name="dotSource"/> to bytes with <c>dot -T &lt;format&gt;</c>.
        /// The source is passed through a temp file rather than stdin redirection.
        /// </summary>
        public async Task<byte[]> RenderAsync(string dotSource, string format, GraphVizLayout layout = GraphVizLayout.Neato,
            string? executablePath = null, CancellationToken ct = default)
        {
            var dot = ResolveDot(executablePath)
                ?? throw new InvalidOperationException("Graphviz 'dot' executable not found. Set the path in GraphVizPreference, the GRAPHVIZ_DIR environment variable, or add it to PATH.");

            // The enum name is lowercased for the -K switch, so Neato becomes "-Kneato".
            string layoutName = layout.ToString().ToLowerInvariant();
            // GUID-based names keep concurrent renders from sharing temp files. The requested
            // format also serves as the output file extension.
            string tempDot = Path.Combine(Path.GetTempPath(), $"tokv_{Guid.NewGuid():N}.dot");
            string tempOut = Path.Combine(Path.GetTempPath(), $"tokv_{Guid.NewGuid():N}.{format}");
            try
            {
                // The source is written as UTF-8 with no byte-order mark.
                await File.WriteAllTextAsync(tempDot, dotSource, new UTF8Encoding(false), ct);

                var psi = new ProcessStartInfo(dot)
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                // ArgumentList passes each argument separately, so temp paths that contain spaces
                // need no quoting.
                psi.ArgumentList.Add($"-K{layoutName}");
                psi.ArgumentList.Add($"-T{format}");
                psi.ArgumentList.Add(tempDot);
                psi.ArgumentList.Add("-o");
                psi.ArgumentList.Add(tempOut);

                using var process = Process.Start(psi) ?? throw new InvalidOperationException("Failed to start the Graphviz process.");
                // Reading stderr starts before the wait, so dot cannot stall on a full error pipe.
                // The collected text goes into both failure messages.
                var stderr = process.StandardError.ReadToEndAsync(ct);
                await process.WaitForExitAsync(ct);
                string err = await stderr;
                if (process.ExitCode != 0)
                    throw new InvalidOperationException($"dot exited with code {process.ExitCode}: {err}");

                // dot can exit with code 0 and still write no file, so the output file is checked
                // as well.
                if (!File.Exists(tempOut))
                    throw new InvalidOperationException($"Graphviz ('{dot}') did not produce an output file: {err}");

                return await File.ReadAllBytesAsync(tempOut, ct);
            }
            finally
            {
                // Both temp files are removed on success, failure or cancellation alike.
                if (File.Exists(tempDot)) File.Delete(tempDot);
                if (File.Exists(tempOut)) File.Delete(tempOut);
            }
        }

        /// <summary>
        /// The first candidate found wins. An override that names a missing file is ignored without
        /// error, and the search goes on.
        /// </summary>
        private static string? ResolveDot(string? overridePath)
        {
            // 1. explicit override (user preference)
            if (!string.IsNullOrWhiteSpace(overridePath) && File.Exists(overridePath)) return overridePath;
            // 2. environment variable
            string? env = Environment.GetEnvironmentVariable("GRAPHVIZ_DIR");
            // GRAPHVIZ_DIR may name the executable itself or a directory that contains it.
            if (!string.IsNullOrWhiteSpace(env) && File.Exists(env)) return env;
            if (!string.IsNullOrWhiteSpace(env) && Directory.Exists(env) && FindIn(env) is { } inEnv) return inEnv;
            // 3. app-bundled binary
            if (FindIn(Path.Combine(AppContext.BaseDirectory, "GraphViz", "bin")) is { } bundled) return bundled;
            // 4. PATH lookup
            // Entries are tried in PATH order, and for each directory "dot.exe" is tried before
            // "dot".
            foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
                if (FindIn(dir) is { } p) return p;
            // 5. common install locations
            foreach (var path in new[] { "/usr/bin/dot", "/usr/local/bin/dot", "/opt/homebrew/bin/dot" })
                if (File.Exists(path)) return path;
            // Null makes IsAvailable return false and makes RenderAsync throw.
            return null;
        }

        /// <summary>
        /// Returns null when neither candidate name exists in the directory.
        /// </summary>
        private static string? FindIn(string dir) =>
            DotCandidateNames.Select(candidate => Path.Combine(dir, candidate)).FirstOrDefault(File.Exists);

        /// <summary>
        /// Every ID is written inside double quotes, so only embedded double quotes are escaped.
        /// </summary>
        private static string EscapeId(string token) => token.Replace("\"", "\\\"");
    }
}
