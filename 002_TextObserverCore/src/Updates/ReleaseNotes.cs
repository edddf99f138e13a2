using System.Text;
using d;

namespace TextObserver.Core.Updates;

/// <summary>
/// One release's notes: the entry, and the points filed under it.
/// </summary>
public sealed record ReleaseNotes(string Title, IReadOnlyList<string> Items)
{
    /// <summary>One line per point, for the dialogue and for <c>manifest.json</c>.</summary>
    public string ToPlainText()
    {
        return string.Join(JW.dpv, Items.Select(static i => JW.dpw + i));
    }
}

/// <summary>
/// Finds a release's notes in the JavaScript source.
/// </summary>
/// <remarks>
/// The notes live in <c>TextObserver.js</c> rather than beside the version in
/// <c>TextObserverVersion.java</c>, beside the process they belong to, so that changing them does
/// not require rebuilding that file's compiled form. The cost is that the version file and the
/// notes can be edited apart; updating from an install whose notes are missing falls back cleanly
/// to the version string alone.
/// </remarks>
public static class ReleaseNotesSource
{
    /// <summary>
    /// Reads a release's notes from the JavaScript source, or null if they are absent or malformed.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The format is <c>{ title: "v5.4.1", items: ["..."] }</c>, and the search anchors on
    /// <c>title: "v|version|"</c> rather than on the word <c>title</c> alone — the registry holds
    /// several entries, and finding the first <c>title:</c> after a version string returns the
    /// wrong release once versions are pushed without notes.
    /// </para>
    /// <para>
    /// The scan counts brackets rather than matching them with a regular expression: a point may
    /// itself contain <c>[</c>, and a lazy <c>(.*?)\]</c> stops at the first one.
    /// </para>
    /// </remarks>
    public static ReleaseNotes? Extract(string? source, string version)
    {
        if (string.IsNullOrWhiteSpace(source) || string.IsNullOrWhiteSpace(version))
        {
            return null;
        }

        // The version is trimmed before building the anchor, so surrounding whitespace in it
        // cannot break the match.
        string anchor = JW.dpx + version.Trim() + JW.dpy;
        int    at     = source.IndexOf(anchor, StringComparison.Ordinal);
        if (at < 0)
        {
            return null;
        }

        // Searching forwards from the anchor's start finds the quote that opens the title string.
        int open = source.IndexOf('"', at);
        if (open < 0)
        {
            return null;
        }

        // The title runs from after that quote to the end of the anchor, minus its final
        // character.
        string title = source[(open + 1)..(at + anchor.Length - 1)];

        // The first '[' after the anchor is taken as the items array, which is assumed to belong
        // to this entry.
        int start = source.IndexOf('[', at);
        if (start < 0)
        {
            return null;
        }

        List<string> items = ReadStringArray(source, start);
        return items.Count == 0 ? null : new ReleaseNotes(title, items);
    }

    /// <summary>
    /// Reads the double-quoted strings between a <c>[</c> at <paramref name="start"/> and its
    /// matching <c>]</c>.
    /// </summary>
    private static List<string> ReadStringArray(string source, int start)
    {
        List<string> items = new();
        int          depth = 0;

        for (int i = start; i < source.Length; i++)
        {
            char character = source[i];

            // Brackets count only outside string literals, because a literal is consumed whole by
            // the inner loop; a '[' inside a point therefore does not change the depth.
            if (character == '[')
            {
                depth++;
                continue;
            }

            if (character == ']')
            {
                depth--;
                if (depth == 0)
                {
                    break;
                }

                continue;
            }

            if (character != '"')
            {
                continue;
            }

            StringBuilder literal = new();
            i++; // past the opening quote

            while (i < source.Length)
            {
                // A trailing backslash at the very end of the source is not treated as an escape
                // and is kept literally. Escapes other than \n and \t keep the escaped character,
                // so \" gives a quote.
                if (source[i] == '\\' && i + 1 < source.Length)
                {
                    literal.Append(source[i + 1] switch
                    {
                        'n'  => '\n',
                        't'  => '\t',
                        char other => other
                    });
                    i += 2;
                    continue;
                }

                if (source[i] == '"')
                {
                    break;
                }

                literal.Append(source[i]);
                i++;
            }

            // Empty strings are dropped, so [""] yields no points and Extract returns null.
            if (literal.Length > 0)
            {
                items.Add(literal.ToString());
            }
        }

        return items;
    }

    /// <summary>
    /// Renders notes in the shape a workspace manifest expects: version to plain text. One entry
    /// stands for all of them — the dialogue shows the current release, which is versions[0].
    /// </summary>
    public static IReadOnlyDictionary<string, string> AsManifestNotes(ReleaseNotes? notes)
    {
        // Null notes give an empty dictionary rather than null, so callers need not check.
        return notes is null
            ? new Dictionary<string, string>()
            : new Dictionary<string, string> { [JW.dpz] = notes.ToPlainText() };
    }
}
