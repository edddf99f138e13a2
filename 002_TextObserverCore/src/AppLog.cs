namespace TextObserver.Core;

/// <summary>One line of the application log, kept in two languages.</summary>
public sealed record AppLogEntry(DateTime Time, AppLogLevel Level, string Category, string Primary, string Secondary)
{
    /// <summary>The French text (the first one the callers pass) when <paramref name="fr"/> is true, else the other one.</summary>
    public string Text(bool fr) => fr ? Primary : Secondary;
}

/// <summary>
/// Application log shared by the services and the terminal view: each entry carries a text in two
/// languages and a category; listeners are told of every new entry.
/// </summary>
public static class AppLog
{
    private const int Capacity = 5000;
    private static readonly object Gate = new();
    private static readonly List<AppLogEntry> Entries = [];

    public static event Action<AppLogEntry>? EntryAdded;
    public static event Action? Cleared;

    public static void Info(string text, string otherText, string category = "") => Add(AppLogLevel.Info, text, otherText, category);

    public static void Success(string text, string otherText, string category = "") => Add(AppLogLevel.Success, text, otherText, category);

    public static void Warn(string text, string otherText, string category = "") => Add(AppLogLevel.Warning, text, otherText, category);

    public static void Raw(string text, AppLogLevel level = AppLogLevel.Info, string category = "") => Add(level, text, text, category);

    public static void Exception(Exception exception, string text, string? otherText = null, string? category = null) =>
        Add(AppLogLevel.Error, text + " — " + exception.Message, (otherText ?? text) + " — " + exception.Message, category ?? exception.GetType().Name);

    public static IReadOnlyList<AppLogEntry> Snapshot()
    {
        lock (Gate) return Entries.ToList();
    }

    public static void Clear()
    {
        lock (Gate) Entries.Clear();
        Cleared?.Invoke();
    }

    private static void Add(AppLogLevel level, string text, string otherText, string category)
    {
        var entry = new AppLogEntry(DateTime.Now, level, category, text, otherText);
        lock (Gate)
        {
            if (Entries.Count >= Capacity) Entries.RemoveAt(0);
            Entries.Add(entry);
        }
        EntryAdded?.Invoke(entry);
    }
}

/// <summary>Categories of application log entries.</summary>
public static class Category
{
    public const string InterfaceUtilisateur = "Interface utilisateur";
}
