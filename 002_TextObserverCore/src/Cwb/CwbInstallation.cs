/*
 * Locates the query executable, the registry directory and a working directory, and bundles them
 * into one record. Resolve calls three finders in turn. The first two check an environment
 * variable, then probe fixed relative paths under a shared, ordered list of search roots and take
 * the first that exists. Resolution throws if either of those two is not found, while the working
 * directory falls back to the current directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TextObserver.Core.Cwb;

public sealed record CwbInstallation(
    string CqpPath,
    string RegistryPath,
    string WorkingDirectory)
{
    /// <summary>
    /// The executable is looked up first, so its absence is reported even when the registry is also
    /// missing; nothing is cached, so each call probes the file system again.
    /// </summary>
    public static CwbInstallation Resolve()
    {
        string? cqpPath = FindCqpPath();
        if (cqpPath is null)
        {
            throw new InvalidOperationException("");
        }

        string registryPath = FindRegistryPath() ?? throw new InvalidOperationException("");
        string workingDirectory = FindWorkingDirectory();
        return new CwbInstallation(cqpPath, registryPath, workingDirectory);
    }

    private static string? FindCqpPath()
    {
        string? configuredPath = Environment.GetEnvironmentVariable("");
        if (!string.IsNullOrWhiteSpace(configuredPath) && File.Exists(configuredPath))
        {
            return configuredPath;
        }

        // All four subpaths of one root are tried before the next root, and the first existing
        // file wins; an unset or nonexistent configured path falls through to here.
        return EnumerateSearchRoots()
            .ToArray()
            .SelectMany(root => new[]
            {
                Path.Combine(root, "", "", ""),
                Path.Combine(root, "", "", ""),
                Path.Combine(root, "", "", "", ""),
                Path.Combine(root, "", "", "", "")
            })
            .FirstOrDefault(File.Exists);
    }

    private static string? FindRegistryPath()
    {
        string? configuredPath = Environment.GetEnvironmentVariable("");
        if (!string.IsNullOrWhiteSpace(configuredPath) && Directory.Exists(configuredPath))
        {
            return configuredPath;
        }

        string appDataPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "",
            "");
        // A configured path naming a missing directory is ignored, not an error, so the
        // application data folder is tried next.
        if (Directory.Exists(appDataPath))
        {
            return appDataPath;
        }

        return EnumerateSearchRoots()
            .ToArray()
            .SelectMany(root => new[]
            {
                Path.Combine(root, "", ""),
                Path.Combine(root, "", "")
            })
            .FirstOrDefault(Directory.Exists);
    }

    /// <summary>
    /// Yields roots lazily in fixed priority: the current directory and paths derived from it, then
    /// the application base directory and its derived paths. Duplicates are not removed, so one
    /// root may be probed twice.
    /// </summary>
    private static IEnumerable<string> EnumerateSearchRoots()
    {
        string currentDirectory = Directory.GetCurrentDirectory();
        if (!string.IsNullOrWhiteSpace(currentDirectory))
        {
            yield return currentDirectory;
            yield return Path.GetFullPath(Path.Combine(currentDirectory, ""));
            yield return Path.GetFullPath(Path.Combine(currentDirectory, "", ""));
            yield return Path.GetFullPath(Path.Combine(currentDirectory, "", "", ""));
        }

        string baseDirectory = AppContext.BaseDirectory;
        if (string.IsNullOrWhiteSpace(baseDirectory))
        {
            yield break;
        }

        yield return baseDirectory;
        yield return Path.GetFullPath(Path.Combine(baseDirectory, "", "", ""));
        yield return Path.GetFullPath(Path.Combine(baseDirectory, "", "", "", ""));
        yield return Path.GetFullPath(Path.Combine(baseDirectory, "", "", "", "", ""));
        yield return Path.GetFullPath(Path.Combine(baseDirectory, "", "", "", "", "", ""));
    }

    private static string FindWorkingDirectory()
    {
        string? workingDirectory = EnumerateSearchRoots()
            .ToList()
            .FirstOrDefault(root =>
                Directory.Exists(Path.Combine(root, "")) &&
                Directory.Exists(Path.Combine(root, "")));

        if (!string.IsNullOrWhiteSpace(workingDirectory))
        {
            return workingDirectory;
        }

        // This fallback keeps the result non-null, so Resolve never fails on this step.
        return Directory.GetCurrentDirectory();
    }
}
