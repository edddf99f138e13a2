using System.Diagnostics;
using System.Globalization;
using System.Reflection;

namespace TextObserver.Core.Updates;

/// <summary>
/// Reads and orders release versions. Parts compare as numbers, missing parts count as 0 and a
/// leading "v" or a "-…"/"+…" suffix is ignored, so "5.4.1", "v5.4.1" and the file version
/// "5.4.1.0" are the same release. A version without a readable number is neither same nor newer.
/// </summary>
public static class VersionOrder
{
    /// <summary>The informational version of <paramref name="assembly"/> without build metadata.</summary>
    public static string Current(Assembly assembly) =>
        assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0]
        ?? assembly.GetName().Version?.ToString() ?? "0";

    /// <summary>The file version of an executable, or null when none can be read.</summary>
    public static string? ReadExecutableVersion(string path)
    {
        try
        {
            var info = FileVersionInfo.GetVersionInfo(path);
            return (info.FileMajorPart | info.FileMinorPart | info.FileBuildPart | info.FilePrivatePart) == 0 ? null
                : $"{info.FileMajorPart}.{info.FileMinorPart}.{info.FileBuildPart}.{info.FilePrivatePart}";
        }
        catch (Exception) { return null; }
    }

    public static bool AreSame(string? a, string? b) => Compare(a, b) == 0;

    public static bool IsNewer(string? candidate, string? current) => Compare(candidate, current) > 0;

    private static int? Compare(string? a, string? b)
    {
        if (Parse(a) is not { } x || Parse(b) is not { } y)
            return null;
        for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            int c = (i < x.Length ? x[i] : 0).CompareTo(i < y.Length ? y[i] : 0);
            if (c != 0)
                return c;
        }
        return 0;
    }

    private static long[]? Parse(string? version)
    {
        string[]? parts = version?.Trim().TrimStart('v', 'V').Split('-', '+')[0].Split('.');
        if (parts is null)
            return null;
        var numbers = new long[parts.Length];
        for (int i = 0; i < parts.Length; i++)
            if (!long.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i]))
                return null;
        return numbers;
    }
}
