/*
 * Builds a CWB corpus from a folder of .txt files. IndexAsync validates the ID, merges every file
 * into one temporary vertical file through WriteMergedVrtAsync and Tokenize, then runs cwb-encode
 * and cwb-makeall through RunAsync in that order. The instance's directories are shared by both
 * tool calls. Progress messages and tool output flow back through an optional IProgress, any tool
 * failure surfaces as an exception, and the temporary file is deleted only when both tools finish
 * without throwing.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace TextObserver.Core.Cwb;

/// <summary>
/// Encodes plain-text corpus files into CWB indexes.
/// The text files are merged into a temporary .vrt file (one token per line,
/// wrapped in text and paragraph elements), which is then encoded with
/// <c>cwb-encode</c> and indexed with <c>cwb-makeall</c>.
/// </summary>
public sealed class CwbIndexer
{
    /// <summary>
    /// Set once by the constructor; the registry directory is handed to both cwb-encode and
    /// cwb-makeall.
    /// </summary>
    private readonly string _cwbBinDir, _corporaRoot, _registryDir;

    public CwbIndexer(string cwbBinDir, string corporaRoot, string registryDir)
    {  this._cwbBinDir = cwbBinDir;  this._corporaRoot = corporaRoot;  this._registryDir = registryDir; }

    /// <summary>
    /// Expects the tools under the application's base directory and keeps corpora and registry
    /// under roaming application data, creating both folders so encoding can write into them.
    /// </summary>
    public static CwbIndexer CreateDefault()
    {
        var bin  = Path.Combine(AppContext.BaseDirectory, "cwb2_5_win", "bin");
        var app  = Path.Combine(Environment.GetFolderPath(
                       Environment.SpecialFolder.ApplicationData), "TextObserver");
        var corp = Path.Combine(app, "corpora");
        var reg  = Path.Combine(app, "registry");
        Directory.CreateDirectory(corp);
        Directory.CreateDirectory(reg);
        return new(bin, corp, reg);
    }
    public string RegistryDir
    {
        
        get { return 
            _registryDir; }
    }

    public async Task IndexAsync(string corpusId, string txtFolder, string language,
        IProgress<string>? progress = null, CancellationToken ct = default)
    {
        // Upper-casing and trimming happen before validation, so " my_corp " becomes "MY_CORP" and
        // passes, while "my-corp" fails on the hyphen.
        corpusId = corpusId.ToUpperInvariant().Trim();
        if (!Regex.IsMatch(corpusId, "^[A-Z0-9_]{1,20}$"))
            throw new ArgumentException("Corpus ID '" + corpusId + "' must be 1–20 uppercase letters, digits or underscores.");

        // Subfolders are searched too, so nested .txt files join the same corpus.
        string[] txts = Directory.GetFiles(txtFolder, "*.txt", SearchOption.AllDirectories);
        if (txts.Length == 0) throw new InvalidOperationException("No .txt files found in: " + txtFolder);

        // Data and registry entry use the lowercase ID, while cwb-makeall below is given the
        // uppercase ID.
        string outputDir = Path.Combine(_corporaRoot, corpusId.ToLowerInvariant(), "data");
        Directory.CreateDirectory(outputDir);

        progress?.Report($"Starting with {txts.Length} files…");

        // The GUID keeps concurrent runs with the same corpus ID from writing into one temporary
        // file.
        string merged = Path.Combine(Path.GetTempPath(), $"corpus_{corpusId}_{Guid.NewGuid():N}.vrt");

        // ── Step 1: merge ────────────────────────────────────────────────────
        await WriteMergedVrtAsync(txts, merged, language, ct);
        progress?.Report("Encoding with cwb-encode (this may take several minutes)…");

        // ── Step 2: encode ───────────────────────────────────────────────────
        string encodeExe = Path.Combine(_cwbBinDir, "cwb-encode.exe");
        // Falls back to the extensionless name when no .exe build is present.
        if (!File.Exists(encodeExe)) encodeExe = Path.Combine(_cwbBinDir, "cwb-encode");
        if (!File.Exists(encodeExe)) throw new FileNotFoundException("cwb-encode not found in " + _cwbBinDir);

        // Each token line carries two tab-separated columns: the word and its lowercase form. The
        // lowercase form is declared as positional attribute "wordUp" ("pos" follows with no column
        // of its own), text and p are declared as structures, and -xsB applies to the structural markup.
        await RunAsync(encodeExe,
            $"-d \"{outputDir}\" -f \"{merged}\" -R \"{Path.Combine(_registryDir, corpusId.ToLowerInvariant())}\" -P wordUp -P pos -S text:0+id+author+date -S p -xsB",
            progress, ct);

        // ── Step 3: index ────────────────────────────────────────────────────
        progress?.Report("Building index structures…");
        string indexExe = Path.Combine(_cwbBinDir, "cwb-makeall.exe");
        if (!File.Exists(indexExe)) indexExe = Path.Combine(_cwbBinDir, "cwb-makeall");
        if (!File.Exists(indexExe)) throw new FileNotFoundException("cwb-makeall not found in " + _cwbBinDir);

        // cwb-makeall reads the registry entry and data files that cwb-encode just wrote, so it
        // must run after step 2.
        await RunAsync(indexExe, $"-r \"{_registryDir}\" {corpusId}", progress, ct);

        // Clean up temp file
        try { File.Delete(merged); } catch { }

        progress?.Report($"Done. Corpus '{corpusId}' is ready.");
    }

    // ── Merge ─────────────────────────────────────────────────────────────────

    private static async Task WriteMergedVrtAsync(string[] txts, string outPath,
        string language, CancellationToken ct)
    {
        // UTF-8 without a byte order mark, so no BOM bytes precede the first text tag in the file.
        await using StreamWriter w = new(outPath, false, new UTF8Encoding(false));

        foreach (string f in txts)
        {
            string docId = Path.GetFileNameWithoutExtension(f);

            // Author and date are written empty but present, matching the attributes declared for
            // text in the encode call.
            await w.WriteLineAsync($"<text id=\"{docId}\" author=\"\" date=\"\">");

            string content = await File.ReadAllTextAsync(f, ct);
            // Splits on both CRLF and LF; each non-blank line becomes one paragraph and blank
            // lines are dropped.
            foreach (string line in Regex.Split(content.Trim(), @"\r?\n").Where(l => !string.IsNullOrWhiteSpace(l)))
            {
                await w.WriteLineAsync("<p>");

                foreach (string word in Tokenize(line))
                {
                    // Checked per token, so cancelling stops even inside a long line.
                    ct.ThrowIfCancellationRequested();
                    await w.WriteLineAsync($"{word}\t{word.ToLowerInvariant()}");
                }

                await w.WriteLineAsync("</p>");
            }

            await w.WriteLineAsync("</text>");
        }
    }

    /// <summary>
    /// Words and punctuation runs become separate tokens: "Hello, world!!" yields "Hello", ",",
    /// "world", "!!"; digits and underscores count as word characters.
    /// </summary>
    private static IEnumerable<string> Tokenize(string line) =>
        Regex.Matches(line, @"\w+|[^\w\s]+").Select(m => m.Value).Where(t => t.Length > 0);

    // ── Process ───────────────────────────────────────────────────────────────

    private static async Task RunAsync(string exe, string args,
        IProgress<string>? progress, CancellationToken ct)
    {
        ProcessStartInfo psi = new(exe, args)
        {
            RedirectStandardOutput = true,
            RedirectStandardError  = true,
            UseShellExecute        = false,
            CreateNoWindow         = true,
        };
        using Process p = Process.Start(psi) ?? throw new InvalidOperationException("Failed to start " + Path.GetFileName(exe));
        // Both streams are read before waiting for exit, so a child filling one pipe cannot block
        // while this side waits.
        Task<string> stderrT = p.StandardError.ReadToEndAsync(ct);
        Task<string> stdoutT = p.StandardOutput.ReadToEndAsync(ct);
        await p.WaitForExitAsync(ct);

        string stderr = await stderrT;
        string stdout = await stdoutT;
        if (!string.IsNullOrWhiteSpace(stdout)) progress?.Report(stdout.Trim());
        if (!string.IsNullOrWhiteSpace(stderr)) progress?.Report(stderr.Trim());
        // A nonzero exit throws with the stderr text, after both streams have already been
        // reported.
        if (p.ExitCode != 0)
            throw new InvalidOperationException($"{Path.GetFileName(exe)} exited with code {p.ExitCode}: {stderr}");
    }
}
