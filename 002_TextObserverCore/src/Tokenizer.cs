/*
 * Splits an HTML-like text file into tokens and writes each token on its own output line: tags,
 * comments, EN spans, SCRIPT/STYLE blocks and the text between them. Input is read line by line. A
 * string state carried across lines lets a comment, EN span or SCRIPT/STYLE block that opens on
 * one line continue until its closing marker. Within a line, an inner loop takes one token off the
 * front of the remaining text by testing the patterns in a fixed order.
 */
using System.Text.RegularExpressions;

namespace TextObserver.Core;

/// <summary>
/// Разбивает HTML на токены: теги отдельно, между ними — текст.
/// Тексты внутри SCRIPT и STYLE — один токен (весь блок) до закрывающего тега.
/// </summary>
public static class Tokenizer
{
    /// <summary>
    /// A tag becomes a token here only when the match starts at the front of the remaining text.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex TagRegex =
        new(@"<(/?)(\w+)(?:\s+[^>]*)?>", System.Text.RegularExpressions.RegexOptions.Compiled);
    // Для STYLE блоков - ищем до БЛИЖАЙШЕГО закрывающего тега (не жадно!)
    private static readonly System.Text.RegularExpressions.Regex StyleBlockRegex =
        new(@"(.*?)</STYLE>", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.Singleline);
    // Для обычного текста - берем всё ДО тега <
    private static readonly System.Text.RegularExpressions.Regex PlainTextRegex =
        new(@"^([^<]*)", System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// Drives the whole-line shortcut: '&lt;' must be followed by an optional '/' and a word
    /// character, so lines starting with '&lt;!--' or '&lt;!' do not match.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex TagLineStartRegex =
        new(@"^\s*<(/?)\w+", System.Text.RegularExpressions.RegexOptions.Compiled);
    private static readonly System.Text.RegularExpressions.Regex IgnoredTokenRegex =
        new(@"^(.*?)</BODY>", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
    private static readonly System.Text.RegularExpressions.Regex EnTagStartRegex =
        new(@"^(.*?)(<EN\b)", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// Anchored and lazy, so the whole match, including any text before &lt;EN, runs from the
    /// current position to the first &lt;/EN&gt;.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex EnTagEndRegex =
        new(@"^(.*?)</EN\s*>", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
    private static readonly System.Text.RegularExpressions.Regex IgnoredBlockHeadRegex =
        new(@"^\s*<(SCRIPT|STYLE)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
    private static readonly System.Text.RegularExpressions.Regex IgnoredBlockTailRegex =
        new(@"^(.*?)</(SCRIPT|STYLE)\s*>", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
    private static readonly System.Text.RegularExpressions.Regex CommentStartRegex =
        new(@"^\s*<!--", System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// Not anchored, so the first '--&gt;' anywhere ends a comment, and Index + 3 takes in its
    /// three characters.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex CommentEndRegex =
        new(@"-->", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Токенизирует файл по строкам, извлекая текст до тегов SCRIPT, EN и STYLE.
    /// </summary>
    public static void TokenizeFile(string inputPath, string outputPath, System.Text.Encoding? encoding = null)
    {
        if (string.IsNullOrWhiteSpace(inputPath))
            throw new System.ArgumentException("Путь к входному файлу не может быть пустым", nameof(inputPath));
        if (string.IsNullOrWhiteSpace(outputPath))
            throw new System.ArgumentException("Путь к выходному файлу не может быть пустым", nameof(outputPath));

        // A null encoding falls back to UTF-8 for both reading and writing, and append: false
        // replaces any existing output file.
        encoding ??= System.Text.Encoding.UTF8;

        using var reader = new System.IO.StreamReader(inputPath, encoding);
        using var writer = new System.IO.StreamWriter(outputPath, append: false, encoding);

        string? line;
        // IN_SCRIPT is entered when a comment has no '-->' on its line, IN_EN when an EN span
        // lacks </EN>, and IN_TAG_BLOCK after a SCRIPT or STYLE opening tag; each returns to
        // NORMAL once its closing marker is consumed.
        string state = "NORMAL";
        string currentTag = string.Empty;

        while ((line = reader.ReadLine()) is not null)
        {
            // A whitespace-only line also yields nothing, because the inner loop does not run on
            // whitespace.
            if (line == string.Empty)
                continue;

            // The appended newline is whitespace, so once every token is taken the leftover stops
            // the inner loop; trimmed tokens drop it.
            string remaining = line + "\n";
            // In the NORMAL state, a line that starts with a tag other than SCRIPT or STYLE, after
            // leading whitespace, is written whole as one trimmed token. It is never split, and
            // the state is left as it was.
            if (state == "NORMAL" && !IgnoredBlockHeadRegex.IsMatch(remaining) && TagLineStartRegex.IsMatch(remaining))
            {
                writer.WriteLine(remaining.Trim());
                continue;
            }

            // At most 2000 passes per line; text still in remaining after that is not written.
            int safety = 0;
            while (!string.IsNullOrWhiteSpace(remaining) && safety++ < 2000)
            {
                if (state == "IN_SCRIPT")
                {
                    // Comment carried from an earlier line: everything through the first '-->' is
                    // one token, then the rest of the line is parsed in NORMAL.
                    var bodyMatch = CommentEndRegex.Match(remaining);
                    if (bodyMatch.Success)
                    {
                        string body = remaining.Substring(0, bodyMatch.Index + 3);
                        writer.WriteLine(body.Trim());
                        remaining = remaining.Substring(bodyMatch.Index + 3);
                        state = "NORMAL";
                        continue;
                    }

                    // Если закрывающий тег не найден — пишем остаток и выходим
                    writer.WriteLine(remaining.Trim());
                    remaining = string.Empty;
                    break;
                }
                else if (state == "IN_EN")
                {
                    // Ищем закрывающий </EN>
                    var enMatch = EnTagEndRegex.Match(remaining);
                    if (enMatch.Success)
                    {
                        string content = remaining.Substring(0, enMatch.Index + enMatch.Length);
                        writer.WriteLine(content.Trim());
                        remaining = remaining.Substring(enMatch.Index + enMatch.Length);
                        state = "NORMAL";
                        continue;
                    }

                    // If closing tag not found, write the rest of the line
                    writer.WriteLine(remaining.Trim());
                    remaining = string.Empty;
                    break;
                }
                else if (state == "IN_TAG_BLOCK")
                {
                    // Ищем закрывающий тег текущего блока
                    string closePattern = @"^(.*?)</" + Regex.Escape(currentTag) + @"\s*>(.*)$";
                    // Singleline keeps the newline in the second group, so for "var a=1;</script>
                    // tail" with currentTag SCRIPT the token is "var a=1;</SCRIPT>", with the
                    // tag's case taken from currentTag, and remaining becomes " tail\n".
                    var closeMatch = Regex.Match(remaining, closePattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    if (closeMatch.Success)
                    {
                        writer.WriteLine(closeMatch.Groups[1].Value.Trim() + "</" + currentTag + ">");
                        remaining = closeMatch.Groups[2].Value;
                        currentTag = string.Empty;
                        state = "NORMAL";
                        continue;
                    }

                    // The state stays IN_TAG_BLOCK, so later lines skip the whole-line shortcut
                    // until the closing tag appears.
                    writer.WriteLine(remaining.Trim());
                    remaining = string.Empty;
                    break;
                }

                else if (CommentStartRegex.IsMatch(remaining))
                {
                    // For "<!-- a --> text" the token is "<!-- a -->" and " text\n" is left;
                    // without '-->' the opened comment continues in IN_SCRIPT.
                    var bodyMatch = CommentEndRegex.Match(remaining);
                    if (bodyMatch.Success)
                    {
                        string body = remaining.Substring(0, bodyMatch.Index + 3);
                        writer.WriteLine(body.Trim());
                        remaining = remaining.Substring(bodyMatch.Index + 3);
                        continue;
                    }

                    writer.WriteLine(remaining.Trim());
                    state = "IN_SCRIPT";
                    remaining = string.Empty;
                    break;
                }
                else if (EnTagStartRegex.IsMatch(remaining))
                {
                    // Checked before SCRIPT/STYLE, so a line with <EN anywhere goes here; "see
                    // <EN>word</EN> more" gives "see <EN>word</EN>" and leaves " more\n".
                    var enMatch = EnTagEndRegex.Match(remaining);
                    if (enMatch.Success)
                    {
                        string content = remaining.Substring(0, enMatch.Index + enMatch.Length);
                        writer.WriteLine(content.Trim());
                        remaining = remaining.Substring(enMatch.Index + enMatch.Length);
                        continue;
                    }

                    writer.WriteLine(remaining.Trim());
                    state = "IN_EN";
                    remaining = string.Empty;
                    break;
                }

                // === ПРОВЕРЯЕМ СТАРТ SCRIPT / STYLE ===
                var blockHeadMatch = IgnoredBlockHeadRegex.Match(remaining);
                if (blockHeadMatch.Success)
                {
                    // If the opening tag has no '>' on this line, remaining is kept whole and the
                    // IN_TAG_BLOCK branch searches it for the closing tag.
                    currentTag = blockHeadMatch.Groups[1].Value;
                    int tagEnd = remaining.IndexOf('>');
                    if (tagEnd >= 0)
                    {
                        string openTag = remaining.Substring(0, tagEnd + 1);
                        writer.WriteLine(openTag.Trim());
                        remaining = remaining.Substring(tagEnd + 1);
                    }
                    state = "IN_TAG_BLOCK";
                    continue;
                }

                // === ОБЫЧНАЯ ЛОГИКА ===
                var styleMatch = StyleBlockRegex.Match(remaining);
                // A </STYLE> ahead in NORMAL ends a token: the text before it is written when not
                // blank, and the closing tag itself is dropped.
                if (styleMatch.Success)
                {
                    // Текст перед закрывающим тегом
                    var text = styleMatch.Groups[1].Value;
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        writer.WriteLine(text.Trim());
                    }
                    remaining = remaining.Substring(styleMatch.Index + styleMatch.Length);
                    continue;
                }

                // Обычный тег
                var tagFullMatch = TagRegex.Match(remaining);
                // Tags with leading spaces or text before them are taken by the plain-text branch
                // first.
                if (tagFullMatch.Success && tagFullMatch.Index == 0)
                {
                    writer.WriteLine(tagFullMatch.Value.Trim());
                    remaining = remaining.Substring(tagFullMatch.Length);
                    continue;
                }

                var plainTextMatch = PlainTextRegex.Match(remaining);
                if (plainTextMatch.Success)
                {
                    string plain = plainTextMatch.Value;
                    // An empty match means remaining starts with '<' that TagRegex rejects, as in
                    // "<!DOCTYPE html>"; the token then runs to the next '<' after it, or to the
                    // end.
                    if (plain.Length == 0)
                    {
                        int next = remaining.IndexOf('<', 1);
                        plain = next < 0 ? remaining : remaining.Substring(0, next);
                    }
                    // Plain text is written untrimmed, keeping leading spaces and, at line end,
                    // the appended newline; "Hello <b>world</b>" gives "Hello ", "<b>", "world",
                    // "</b>".
                    writer.WriteLine(plain);
                    int consumed = plainTextMatch.Index + plain.Length;
                    if (consumed < remaining.Length)
                    {
                        remaining = remaining.Substring(consumed);
                    }
                    else
                    {
                        remaining = string.Empty;
                    }
                    continue;
                }

                if (!string.IsNullOrWhiteSpace(remaining))
                {
                    writer.WriteLine(remaining.Trim());
                }
                remaining = string.Empty;
            }
        }
        return;
    }
}
