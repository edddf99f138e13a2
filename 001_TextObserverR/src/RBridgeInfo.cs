/*
 * Locates the R pieces the program depends on: the bundled scripts in a Scripts folder beside the
 * executable, the Rscript executable, the R home above its bin folder, and a package library
 * folder under local application data. CaRunner and RScriptAnalysisService resolve Rscript first
 * and then derive R_HOME and the library folder from that same path.
 */
using System.Security.Cryptography;
using System.Text;

namespace TextObserver.R;

public static class RBridgeInfo
{
    public static IReadOnlyList<string> RequiredPackages { get; } = new[] { "ca" };
    /// <summary>
    /// HasRequiredScripts checks each of these names in ScriptsDirectory.
    /// </summary>
    public static IReadOnlyList<string> RequiredScripts { get; } = new[] { "ca_runner.R", "dhyper_runner.R", "proba_binom_vec_runner.R", "specificites_runner.R" };

    public static string ScriptsDirectory => Path.Combine(AppContext.BaseDirectory, "Scripts");

    /// <summary>
    /// Returns false at the first missing script, and true only when all four exist.
    /// </summary>
    public static bool HasRequiredScripts()
    {
        foreach (var script in RequiredScripts)
        {
            if (!File.Exists(Path.Combine(ScriptsDirectory, script)))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The search order is the R_SCRIPT_EXE variable, used only if it names an existing file, then
    /// five fixed candidates, then a walk up the parent folders. The first file that exists wins.
    /// </summary>
    public static string ResolveRscriptPath()
    {
        var configured = Environment.GetEnvironmentVariable("R_SCRIPT_EXE");
        if (!string.IsNullOrWhiteSpace(configured) && File.Exists(configured))
        {
            return configured;
        }

        // The last two candidates climb five and six levels above BaseDirectory; GetFullPath then
        // collapses the ".." parts.
        var candidates = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "R", "bin", "Rscript.exe"),
            Path.Combine(Directory.GetCurrentDirectory(), "R", "bin", "Rscript.exe"),
            Path.Combine(Directory.GetCurrentDirectory(), "textobserver-dotnet", "R", "bin", "Rscript.exe"),
            Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "R", "bin", "Rscript.exe")),
            Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "..", "R", "bin", "Rscript.exe"))
        };

        foreach (var candidate in candidates)
        {
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        // Fallback: walk up from BaseDirectory looking for tools/R/bin/Rscript.exe
        var searchDir = new DirectoryInfo(AppContext.BaseDirectory);
        // Checks both relative layouts in each folder from BaseDirectory upward, and stops once
        // Parent is null at the filesystem root.
        while (searchDir is not null)
        {
            foreach (var relativePath in new[]
            {
                Path.Combine("tools", "R", "bin", "Rscript.exe"),
                Path.Combine("textobserver-dotnet", "tools", "R", "bin", "Rscript.exe")
            })
            {
                var candidate = Path.Combine(searchDir.FullName, relativePath);
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }

            searchDir = searchDir.Parent;
        }

        // With a bare name, the operating system looks the program up on PATH when the process
        // starts.
        return "Rscript";
    }

    /// <summary>
    /// For example, C:\R\bin\Rscript.exe gives the bin folder C:\R\bin and the R home C:\R. The
    /// bare fallback "Rscript" does not end in Rscript.exe, so it yields null and callers set no
    /// R_HOME.
    /// </summary>
    public static string? ResolveRHomeFromRscript(string rscriptPath)
    {
        if (string.IsNullOrWhiteSpace(rscriptPath))
        {
            return null;
        }

        if (!rscriptPath.EndsWith("Rscript.exe", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var binDir = Path.GetDirectoryName(rscriptPath);
        if (binDir is null)
        {
            return null;
        }

        var rHome = Directory.GetParent(binDir)?.FullName;
        // Directory.Exists returns false for null, which covers a bin folder that has no parent.
        return Directory.Exists(rHome) ? rHome : null;
    }

    public static string GetScriptPath(string scriptName)
    {
        return Path.Combine(ScriptsDirectory, scriptName);
    }

    /// <summary>
    /// Each Rscript path gets its own library folder. The full path is upper-cased so case variants
    /// match, then hashed with SHA-256. The first four bytes become eight hex characters, giving
    /// "library_" plus those characters.
    /// </summary>
    public static string GetLibsDirFor(string rscriptExe)
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TextObserverR");
        string suffix;
        try
        {
            var fullFile = Path.GetFullPath(rscriptExe).ToUpperInvariant();
            using var sha = SHA256.Create();
            var hashBytes = sha.ComputeHash(Encoding.UTF8.GetBytes(fullFile));
            suffix = Convert.ToHexString(hashBytes, 0, 4);
        }
        catch
        {
            // Any failure, such as a path that GetFullPath rejects, falls back to a shared
            // "library_default" folder.
            suffix = "default";
        }

        return Path.Combine(root, "library_" + suffix);
    }
}
