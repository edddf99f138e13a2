using System.Text;

namespace TextObserver.Core
{
    /// <summary>
    /// A user-editable list of words that are deliberately excluded from co-occurrence
    /// analysis — mostly function words (articles, pronouns, conjunctions, prepositions)
    /// whose raw frequency would otherwise dominate the results.
    ///
    /// The list ships with a built-in default set; words can be imported from a text
    /// file, or the list can be reset back to the default.
    /// </summary>
    public sealed class CooccurrenceFilterList
    {
        private readonly HashSet<string> _words;

        public CooccurrenceFilterList(IReadOnlyList<string>? words = null)
        {
            // Case-insensitive set, so "Le" and "le" collapse to one entry and the first one added
            // keeps its casing.
            _words = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (words is not null)
            {
                foreach (string word in words) Add(word);
            }
        }

        /// <summary>
        /// A new sorted copy on every read; callers cannot mutate the set through it.
        /// </summary>
        public IReadOnlyList<string> Words => _words.OrderBy(w => w, StringComparer.CurrentCulture).ToList();

        public int Count => _words.Count;

        /// <summary>
        /// Case-insensitive membership test used by the co-occurrence filter. Empty/null
        /// words are never excluded.
        /// </summary>
        public bool Excludes(string word) => !string.IsNullOrWhiteSpace(word) && _words.Contains(word.Trim());

        /// <summary>Adds a single word (trimmed); returns false if it was empty or already present.</summary>
        public bool Add(string word)
        {
            string? normalized = word?.Trim();
            // Null, empty or whitespace-only input is rejected because trimming makes it empty.
            return !string.IsNullOrEmpty(normalized) && _words.Add(normalized);
        }

        /// <summary>Removes a word; returns false if it wasn't in the list.</summary>
        public bool Remove(string word) => !string.IsNullOrWhiteSpace(word) && _words.Remove(word.Trim());

        public void Clear() => _words.Clear();

        /// <summary>Replaces the whole list with the built-in default.</summary>
        public void ResetToDefault()
        {
            _words.Clear();
            // ParseWords already trims and drops empties, so adding directly skips Add's checks
            // without letting blanks in.
            foreach (string word in ParseWords(DefaultWordsText)) _words.Add(word);
        }

        /// <summary>Builds a fresh list seeded with the built-in default.</summary>
        public static CooccurrenceFilterList Default()
        {
            var list = new CooccurrenceFilterList();
            list.ResetToDefault();
            return list;
        }

        /// <summary>
        /// Replaces the whole list from free text — one or more words per line, with
        /// whitespace/comma/semicolon separation; blank lines and lines starting with '#'
        /// are ignored, so an import file can be lightly annotated.
        /// </summary>
        public void SetFromText(string text)
        {
            // Clears before parsing, so empty or whitespace text leaves the list empty, not the
            // default.
            _words.Clear();
            foreach (string word in ParseWords(text)) _words.Add(word);
        }

        /// <summary>
        /// Output is one word per line without '#' lines, which ParseWords reads back to the same
        /// set.
        /// </summary>
        public string ToText() => string.Join(Environment.NewLine, Words);

        public static CooccurrenceFilterList Load(string path) =>
            new CooccurrenceFilterList(ParseWords(CorpusImportService.ReadTextFile(File.ReadAllBytes(path))).ToList());

        /// <summary>
        /// Written as UTF-8 without a byte-order mark.
        /// </summary>
        public void Save(string path) => File.WriteAllText(path, ToText(), new UTF8Encoding(false));

        /// <summary>
        /// Merges in the words from a text file without clearing what's already there —
        /// the non-destructive sibling of <see cref="SetFromText"/>. Returns how many new
        /// words were actually added.
        /// </summary>
        public int Import(string path)
        {
            int before = _words.Count;
            foreach (string word in ParseWords(CorpusImportService.ReadTextFile(File.ReadAllBytes(path)))) _words.Add(word);
            // Duplicates, including case variants, are not counted, so the result can be zero.
            return _words.Count - before;
        }

        private static readonly char[] s_split = { ' ', '\t', '\r', '\n', ',', ';' };

        private static IEnumerable<string> ParseWords(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) yield break;
            // Splits on '\n' only; a trailing '\r' is removed by Trim, so CRLF files work. A '#'
            // only starts a comment at the beginning of a line.
            foreach (string rawLine in text.Split('\n'))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith('#')) continue;
                foreach (string piece in line.Split(s_split, StringSplitOptions.RemoveEmptyEntries))
                {
                    string word = piece.Trim();
                    if (word.Length > 0) yield return word;
                }
            }
        }

        /// <summary>
        /// The built-in French filter list — articles, pronouns, conjunctions and common
        /// prepositions, with spelling and case variants.
        /// </summary>
        private const string DefaultWordsText = """
            a â A à À afin ai Afin alors Alors après Après as As assez Assez au Au
            aucun Aucun aucune Aucune aucunes Aucunes aucuns Aucuns auprès Auprès
            auquel Auquel aura Aura aurai Aurai auraient Auraient aurais Aurais
            aurait Aurait auras Auras aurez Aurez auriez Auriez aurions Aurions
            aurons Aurons auront Auront aussi Aussi autant Autant autour Autour
            autre Autre autres Autres aux Aux auxquelles Auxquelles auxquels Auxquels
            avaient Avaient avoient Avoient avais Avais avait Avait avoit Avoit
            avant Avant avec Avec avez Avez aviez Aviez avoir Avoir
            être été Eté Hors il Il ils Ils le Le les Les Tu un Un une Une unes Unes
            uns Uns Est est et Et la La là Là lequel Lequel de De que Que des Des
            vers Vers voici Voici voilà Voilà Si si Soient sois Sois soit Soit
            sommes Sommes son Son sont Sont sous Sous soyez Soyez soyons Soyons
            suis Suis suivant Suivant sur Sur surtout Surtout
            ce ces celle cette par nos notre ma mes qui dans deux dont pour chez
            plus pas du ceux votre sa sans où
            """;
    }

    /// <summary>
    /// The shared, editable co-occurrence filter-list instance. It is loaded lazily from
    /// disk (or seeded with the built-in default) and can be persisted back so edits
    /// survive across restarts.
    /// </summary>
    public static class CooccurrenceFilterListStore
    {
        /// <summary>
        /// Settable so the persistence location can be redirected; a cached instance is not
        /// reloaded until Reset is called.
        /// </summary>
        public static string FilePath { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DLC", "cooccurrence-filter-list.txt");

        private static CooccurrenceFilterList? _shared;
        private static readonly object s_lock = new object();

        public static CooccurrenceFilterList Shared
        {
            get
            {
                // The lock makes the first load happen once, even when several threads read Shared
                // together.
                lock (s_lock)
                {
                    if (_shared is not null) return _shared;
                    try
                    {
                        if (File.Exists(FilePath))
                        {
                            _shared = CooccurrenceFilterList.Load(FilePath);
                            return _shared;
                        }
                    }
                    catch (Exception)
                    {
                        // A missing/unreadable persisted file just means "start from the
                        // shipped default" — not an error worth surfacing at startup.
                    }
                    // Also reached when the file exists but fails to load; the default then
                    // replaces it in memory only until Save is called.
                    _shared = CooccurrenceFilterList.Default();
                    return _shared;
                }
            }
        }

        /// <summary>Persists the current in-memory list to disk (best-effort).</summary>
        public static void Save()
        {
            lock (s_lock)
            {
                // Nothing was ever loaded, so there is nothing to persist and no file is written.
                if (_shared is null) return;
                try
                {
                    string? dir = Path.GetDirectoryName(FilePath);
                    // GetDirectoryName gives null or empty for a bare file name, which then goes
                    // in the working directory.
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                    _shared.Save(FilePath);
                }
                catch (Exception)
                {
                    // Persistence failure shouldn't break the UI — the edit still applies
                    // for the current session from the in-memory instance.
                }
            }
        }

        /// <summary>Clears the cached instance.</summary>
        public static void Reset()
        {
            lock (s_lock)
            {
                // The next Shared access reloads from FilePath; any earlier reference keeps its
                // old instance and unsaved edits.
                _shared = null;
            }
        }
    }
}
