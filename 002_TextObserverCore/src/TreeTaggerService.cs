/*
 * Finds a TreeTagger installation and runs its executable as a child process to tag one text file.
 * The directory is resolved once, in the constructor. TagFileAsync then checks its paths and picks
 * the language's parameter file from lib. It runs the executable, streams its standard output into
 * the output file while draining standard error, and waits for exit, cancellation or failure,
 * reporting progress percentages along the way.
 */
using System.Diagnostics;

namespace TextObserver.Core;

public class TreeTaggerService : ITreeTaggerService
{
    /// <summary>
    /// Set once by the constructor; TagFileAsync builds its bin and lib paths from it.
    /// </summary>
    private readonly string _resolvedTaggerDirectory;

    /// <summary>
    /// Picks one of two ProcessResourceNames values by host OS; every existence check looks for
    /// this name under a bin subfolder.
    /// </summary>
    public static string ExecutableName => OperatingSystem.IsWindows()
        ? ProcessResourceNames.TreeTaggerRequestPrefix
        : ProcessResourceNames.TreeTaggerRequestFormat;

    /// <summary>
    /// Returns the first source that matches, in this order: a preferred directory that merely
    /// exists (its contents are not checked), then the TEXT_OBSERVER_TREETAGGER_HOME variable if it
    /// holds bin/ExecutableName, then treetagger under each search root, then resources/treetagger
    /// up the base directory's ancestors. If none matches, it throws DirectoryNotFoundException
    /// with the variable's value.
    /// </summary>
    public static string ResolveTreeTaggerDirectory(string? preferred = null)
    {
        if (!string.IsNullOrWhiteSpace(preferred) && Directory.Exists(preferred))
        {
            return preferred;
        }

        var environment = Environment.GetEnvironmentVariable("TEXT_OBSERVER_TREETAGGER_HOME");
        if (!string.IsNullOrWhiteSpace(environment) && File.Exists(Path.Combine(environment, "bin", ExecutableName)))
        {
            return environment;
        }

        var candidates = EnumerateSearchRoots()
            .Select(ancestor => Path.Combine(ancestor, "treetagger"))
            .Concat(EnumerateResourceDirectories())
            .FirstOrDefault(candidate => File.Exists(Path.Combine(candidate, "bin", ExecutableName)));

        var configuredPath = string.IsNullOrWhiteSpace(environment) ? "(non défini)" : " « " + environment;
        const string guidance = " Normal transitionnel : busylight peut être tagué par la baseline busy + light tant que resources/treetagger/lib/French-utf8-fr.ltw ne remplace pas l'attendu binaire corrompu.";
        return candidates ?? throw new DirectoryNotFoundException($"TreeTagger est introuvable. TEXT_OBSERVER_TREETAGGER_HOME est : {configuredPath}. Aucun dossier ne contient bin/{ExecutableName}.{guidance}");
    }

    /// <summary>
    /// Yields the working directory and its first three parents, then the base directory and its
    /// third to sixth ancestors. For a base directory of /repo/src/App/bin/Debug/net8.0, those are
    /// /repo/src/App, /repo/src, /repo and /. Repeated paths do no harm, because the caller keeps
    /// only the first match.
    /// </summary>
    internal static IEnumerable<string> EnumerateSearchRoots()
    {
        var current = Directory.GetCurrentDirectory();
        if (!string.IsNullOrWhiteSpace(current))
        {
            yield return current;
            yield return Path.GetFullPath(Path.Combine(current, ".."));
            yield return Path.GetFullPath(Path.Combine(current, "..", ".."));
            yield return Path.GetFullPath(Path.Combine(current, "..", "..", ".."));
        }

        var baseDirectory = AppContext.BaseDirectory;
        if (!string.IsNullOrWhiteSpace(baseDirectory))
        {
            yield return baseDirectory;
            yield return Path.GetFullPath(Path.Combine(baseDirectory, "..", "..", ".."));
            yield return Path.GetFullPath(Path.Combine(baseDirectory, "..", "..", "..", ".."));
            yield return Path.GetFullPath(Path.Combine(baseDirectory, "..", "..", "..", "..", ".."));
            yield return Path.GetFullPath(Path.Combine(baseDirectory, "..", "..", "..", "..", "..", ".."));
        }
    }

    /// <summary>
    /// Climbs from the base directory to the filesystem root, where Parent becomes null and the
    /// loop stops.
    /// </summary>
    internal static IEnumerable<string> EnumerateResourceDirectories()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (directory is not null)
        {
            yield return Path.Combine(directory.FullName, "resources", "treetagger");
            directory = directory.Parent;
        }
    }

    /// <summary>
    /// Lists a language's parameter file names in preference order; any other enum value throws
    /// ArgumentException.
    /// </summary>
    public static IReadOnlyList<string> ParameterFileNames(TreeTaggerLanguage language) =>
        language switch
        {
            TreeTaggerLanguage.French => new[] { ProcessResourceNames.ParameterUtf8FileName, ProcessResourceNames.ParameterFallbackFileName },
            TreeTaggerLanguage.English => new[] { ProcessResourceNames.ParameterUtf8FileNameEn, ProcessResourceNames.ParameterAsciiFataFileNameEn },
            _ => throw new ArgumentException("TreeTaggerLanguage non supporté.", nameof(language))
        };

    /// <summary>
    /// Returns the first listed name present under lib, or null, which TagFileAsync turns into a
    /// FileNotFoundException.
    /// </summary>
    public static string? FindParameterFile(string? treeTaggerDirectory, TreeTaggerLanguage language)
    {
        return ParameterFileNames(language)
            .Select(parameter => Path.Combine(treeTaggerDirectory!, "lib", parameter))
            .FirstOrDefault(File.Exists);
    }

    public TreeTaggerService(string? treeTaggerDirectory)
    {
        _resolvedTaggerDirectory = ResolveTreeTaggerDirectory(treeTaggerDirectory);
    }

    public async Task TagFileAsync(
        string inputFilePath,
        string outputFilePath,
        TreeTaggerLanguage language,
        IProgress<int>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Declared outside the try so the finally block can release whatever was created before a
        // failure.
        var exitRegistration = default(CancellationTokenRegistration);
        var processExitTask = default(TaskCompletionSource<int>?);
        var process = default(Process?);
        var outputStream = default(FileStream);
        var errorReadTask = default(Task<string>);

        try
        {
            // Asynchronous continuations keep awaiting code from running inline on the thread that
            // raises Exited or the cancellation callback.
            processExitTask = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);

            if (string.IsNullOrWhiteSpace(inputFilePath))
            {
                throw new ArgumentException("Le chemin du fichier d'entrée est requis.", nameof(inputFilePath));
            }

            if (string.IsNullOrWhiteSpace(outputFilePath))
            {
                throw new ArgumentException("Le chemin du fichier de sortie est requis.", nameof(outputFilePath));
            }

            if (!File.Exists(inputFilePath))
            {
                throw new FileNotFoundException("Fichier d'entrée introuvable.", inputFilePath);
            }

            var executablePath = Path.Combine(_resolvedTaggerDirectory!, "bin", ExecutableName);
            if (!File.Exists(executablePath))
            {
                throw new FileNotFoundException($"TreeTagger exécutable introuvable : {executablePath}");
            }

            var parameterPath = FindParameterFile(_resolvedTaggerDirectory, language);
            if (parameterPath is null)
            {
                throw new FileNotFoundException($"Paramètre TreeTagger introuvable : {Path.Combine(_resolvedTaggerDirectory!, "lib")} (attendu: {string.Join(", ", ParameterFileNames(language))}).");
            }

            var startInfo = new ProcessStartInfo
            {
                FileName = executablePath,
                ArgumentList = { parameterPath, inputFilePath },
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            process = new Process
            {
                StartInfo = startInfo,
                EnableRaisingEvents = true
            };

            // TrySetResult leaves the task unchanged if cancellation already marked it canceled.
            process.Exited += (s, a) =>
            {
                try
                {
                    processExitTask!.TrySetResult(process.ExitCode);
                }
                catch
                {
                    // Ignore exit handler errors.
                }
            };

            progress?.Report(5);

            if (!process.Start())
            {
                throw new InvalidOperationException("Impossible de démarrer le processus TreeTagger.");
            }

            progress?.Report(20);

            // Opened only after the process starts, replacing any existing file and locked to
            // other users until disposal.
            outputStream = new FileStream(outputFilePath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, useAsync: true);

            // Copies raw bytes without decoding; the continuation reports 70 whatever way the copy
            // ends.
            var copyTask = process.StandardOutput.BaseStream
                .CopyToAsync(outputStream, cancellationToken)
                .ContinueWith(_ => progress?.Report(70));

            // Reading standard error at the same time keeps either redirected pipe from filling
            // and stalling the child.
            errorReadTask = process.StandardError.ReadToEndAsync();

            // A still-running process is killed and the exit task canceled, making the await below
            // fail; if it already exited, nothing happens.
            exitRegistration = cancellationToken.Register(() =>
            {
                if (!process.HasExited)
                {
                    try
                    {
                        process.Kill();
                    }
                    catch
                    {
                        // Ignore kill failures.
                    }

                    processExitTask!.TrySetCanceled();
                }
            });

            try
            {
                // The output file is fully written before the exit code is checked.
                await Task.WhenAll(processExitTask.Task, copyTask, errorReadTask).ConfigureAwait(false);
            }
            catch (TaskCanceledException)
            {
                throw new OperationCanceledException("Le traitement TreeTagger a été annulé.", cancellationToken);
            }

            // Falls back to -1 when the exit task holds no result, which counts as failure below.
            var exitCode = processExitTask.Task.Status == TaskStatus.RanToCompletion
                ? processExitTask.Task.Result
                : -1;

            progress?.Report(90);

            if (exitCode != 0)
            {
                var errorText = errorReadTask.IsCompletedSuccessfully ? errorReadTask.Result : string.Empty;
                throw new Exception($"TreeTagger terminé avec code {exitCode}. {errorText}");
            }

            progress?.Report(100);
        }
        finally
        {
            // Disposed first so the cancellation callback cannot touch a process about to be
            // disposed; a default registration's Dispose does nothing.
            exitRegistration.Dispose();

            if (outputStream is not null)
            {
                outputStream.Dispose();
            }

            if (process is not null)
            {
                process.Dispose();
            }
        }
    }
}
