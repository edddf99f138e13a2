/*
 * Wraps a CWB installation: it lists and opens corpora through the registry, runs CQP batches, and
 * stages imported registry entries in a temporary folder until SaveChanges moves them into the
 * installation's registry. The CqpBatchRunner built in the constructor is shared with every opened
 * corpus. The staging folder is created only when PendingRegistryPath is first read.
 */
using System.Text.RegularExpressions;

namespace TextObserver.Core.Cwb;

public sealed class CwbCorpusManager
{
    private readonly CwbInstallation _install;
    private readonly CqpBatchRunner _cqp;
    private readonly CwbRegistry _registry;

    public CwbCorpusManager(CwbInstallation install)
    {
        _install = install;
        _cqp = new CqpBatchRunner(install);
        _registry = new CwbRegistry(install.RegistryPath);
    }

    public IReadOnlyList<CwbRegistryEntry> ListCorpora() => _registry.LoadAllEntries();

    /// <summary>Registry folder where imports write their entries until <see cref="SaveChanges"/>.</summary>
    internal string PendingRegistryPath => _pending ??= Directory.CreateTempSubdirectory("textobserver-registry-").FullName;
    private string? _pending;

    /// <summary>Moves the registry entries written by imports into the installation's registry.</summary>
    public void SaveChanges()
    {
        if (_pending is null) return;
        // Does nothing when PendingRegistryPath was never read, and an entry file with the same
        // name replaces the existing one.
        foreach (var file in Directory.GetFiles(_pending))
            File.Move(file, Path.Combine(_install.RegistryPath, Path.GetFileName(file)), overwrite: true);
    }

    public CwbCorpus OpenCorpus(string corpusId)
    {
        var entry = _registry.TryGetEntry(corpusId)
                    ?? throw new InvalidOperationException($"Corpus '{corpusId}' was not found in {_install.RegistryPath}.");
        return new CwbCorpus(_install, _cqp, entry);
    }

    public async Task<IReadOnlyList<string>> ListCorporaFromCqpAsync(CancellationToken cancellationToken = default)
    {
        var result = await _cqp.RunAsync(["show corpora;"], cancellationToken);
        // A failed CQP run gives an empty list instead of an exception.
        if (result.ExitCode != 0)
            return [];

        // Keeps lines holding a single name, optionally followed by spaces, commas or semicolons,
        // so "DICKENS;" yields "DICKENS"; names are then deduplicated and sorted ignoring case.
        return result.StdOut
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Trim())
            .Select(line => Regex.Match(line, @"^([A-Za-z0-9_\-]+)[\s,;]*$"))
            .Where(match => match.Success)
            .Select(match => match.Groups[1].Value)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
