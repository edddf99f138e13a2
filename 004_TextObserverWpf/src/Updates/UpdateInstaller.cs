using System;
using System.Diagnostics;
using System.IO;
using TextObserver.Core.Updates;

namespace TextObserver.Wpf.Updates;

/// <summary>
/// Hands a verified installer to Windows and gets out of the way.
///
/// The installer runs after the app has exited, so it can replace the binaries without fighting a
/// locked process. We only ever launch a file that (a) a signed manifest pointed at and (b) the
/// caller already checked against the manifest's SHA-256 — re-verified here as well, so a file
/// swapped on disk between the two cannot slip through.
/// </summary>
public static class UpdateInstaller
{
    /// <summary>
    /// Whether the executable at <paramref name="path"/> has the version the manifest claimed.
    /// Always true when the manifest carries no version.
    /// </summary>
    public static bool FileVersionMatches(string path, string? expected)
    {
        // A manifest without a version skips this check.
        if (string.IsNullOrWhiteSpace(expected))
            return true;

        string? inFile = Core.Updates.VersionOrder.ReadExecutableVersion(path);
        // When no version can be read, the file is refused rather than passed.
        if (inFile is null)
        {
            Serilog.Log.Warning("Update refused: no file version could be read from {File}.", path);
            return false;
        }
        return Core.Updates.VersionOrder.AreSame(inFile, expected);
    }

    /// <summary>Verifies the package's hash and launches it.</summary>
    /// <returns><see langword="true"/> if the installer was handed to Windows.</returns>
    public static bool Launch(string installerPath, UpdateManifest manifest)
    {
        if (!File.Exists(installerPath))
        {
            Serilog.Log.Warning("Update installer not found: {Path}.", installerPath);
            return false;
        }

        // The hash is computed again here from the file on disk, as the class summary states.
        string digest = UpdateManifest.Sha256OfFile(installerPath);
        if (!UpdateManifest.HashesMatch(digest, manifest.Artifact.Sha256))
        {
            Serilog.Log.Warning("Update installer refused: its SHA-256 does not match the signed manifest. Deleting it.");
            // A file that fails the check is deleted. An error while deleting is ignored because
            // the method returns false either way.
            try { File.Delete(installerPath); }
            catch (Exception) { /* best effort — it will be overwritten next time */ }
            return false;
        }

        // A missing or blank SilentArgs falls back to "/S".
        string silent = string.IsNullOrWhiteSpace(manifest.Artifact.SilentArgs) ? "/S" : manifest.Artifact.SilentArgs;

        try
        {
            // UseShellExecute is needed so Windows can show an elevation prompt for the installer.
            Process? process = Process.Start(new ProcessStartInfo
            {
                FileName = installerPath,
                Arguments = silent,
                UseShellExecute = true,                                  // let Windows run it elevated
                WorkingDirectory = Path.GetDirectoryName(installerPath) ?? "."
            });

            // Process.Start can return null without throwing; this is counted as a failed launch.
            if (process is null)
            {
                Serilog.Log.Warning("Update installer did not start.");
                return false;
            }

            Serilog.Log.Information("Update installer launched for {Version} ({Args}).",
                manifest.Latest, silent);
            return true;
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // The user declined the elevation prompt — cancelling is not an error.
            Serilog.Log.Information("Update installer launch cancelled at the elevation prompt.");
            return false;
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Update installer launch failed.");
            return false;
        }
    }
}
