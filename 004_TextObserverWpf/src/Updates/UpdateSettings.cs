#nullable enable

using System;
using System.IO;
using System.Text.Json;

namespace TextObserver.Wpf.Updates
{
    /// <summary>
    /// Update preferences and bookkeeping, persisted as JSON in the user's application-data folder.
    /// Tolerant of a missing or corrupt file: loading either falls back to the defaults.
    /// </summary>
    public sealed class UpdateSettings
    {
        /// <summary>
        /// Each value here is read back from the JSON file by property name, so renaming a property
        /// drops what users had already saved for it.
        /// </summary>
        public bool AutoCheck { get; set; } = true;
        public bool AutoDownload { get; set; } = true;
        /// <summary>
        /// This raw value is never clamped when it is saved; read Interval, which clamps it to
        /// 15..1440, so 5 becomes 15 and 10000 becomes 1440.
        /// </summary>
        public int IntervalMinutes { get; set; } = 60;
        public DateTime? LastCheckUtc { get; set; }
        public string? SkippedVersion { get; set; }

        public const int MinIntervalMinutes = 15;
        public const int MaxIntervalMinutes = 24 * 60;

        /// <summary>The interval clamped to a sane range, however the file was edited.</summary>
        public TimeSpan Interval =>
            TimeSpan.FromMinutes(Math.Clamp(IntervalMinutes, MinIntervalMinutes, MaxIntervalMinutes));

        private static string Folder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ala.axg.dd());

        private static string File_ => Path.Combine(Folder, ala.axg.abc());

        /// <summary>
        /// Any failure to read or parse, including a file holding the JSON null, yields a fresh
        /// default instance rather than an exception.
        /// </summary>
        public static UpdateSettings Load()
        {
            try
            {
                return File.Exists(File_)
                    ? JsonSerializer.Deserialize<UpdateSettings>(File.ReadAllText(File_)) ?? new UpdateSettings()
                    : new UpdateSettings();
            }
            catch (Exception) { return new UpdateSettings(); }
        }

        /// <summary>
        /// Settings are written with indentation so they stay editable by hand; a write failure is
        /// swallowed and leaves the old file in place.
        /// </summary>
        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Folder);
                File.WriteAllText(File_, JsonSerializer.Serialize(this,
                    new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception) { /* settings are a nice-to-have; never fatal */ }
        }
    }
}
