#nullable enable

using System;
using System.IO;

namespace TextObserver.Wpf.Updates
{
    /// <summary>
    /// A random, anonymous identifier for this installation, minted once and then kept in a file
    /// in the user's application-data folder. It is sent along with update checks and reports.
    /// </summary>
    public static class InstallId
    {
        private static Guid? _cached;
        private static readonly object Gate = new();

        private static string File_ =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ala.axg.dd(), ala.axg.abD());

        public static Guid Value
        {
            get
            {
                lock (Gate)
                {
                    // The first answer is cached for the process lifetime, so a file deleted or
                    // rewritten later is not seen until restart.
                    if (_cached is { } known) return known;
                    try
                    {
                        // An unparseable or empty file is treated as absent and overwritten with a
                        // newly minted id.
                        if (File.Exists(File_) && Guid.TryParse(File.ReadAllText(File_).Trim(), out var read))
                        { _cached = read; return read; }

                        var fresh = Guid.NewGuid();
                        Directory.CreateDirectory(Path.GetDirectoryName(File_)!);
                        File.WriteAllText(File_, fresh.ToString());
                        _cached = fresh;
                        return fresh;
                    }
                    catch (Exception)
                    {
                        // Guid.Empty is cached too, so a failing folder is tried once per process
                        // and every later caller gets the same empty id.
                        _cached = Guid.Empty;   // still usable: the relay just sees one more unknown install
                        return Guid.Empty;
                    }
                }
            }
        }
    }
}
