/*
 * Static file and text helpers for a text-analysis program: line-level reads, merging files into
 * one output, re-encoding files in place, copying trees and checking XML. The two CuttingLines
 * overloads read a file line by line, remove or replace matched parts of each line with NUL
 * characters, and write the results with no line breaks to a scratch file. That file lives under
 * FileManagerTmpDirectory, relative to the working directory, and is then copied over the source.
 * Most encoding-aware methods take an encoding name and resolve it with Encoding.GetEncoding, so
 * an unknown name throws before any file is written.
 */
namespace TextObserver.Core;

public static class FileManager

{

    public const string UTF8Encoding = "UTF-8";
    /// <summary>
    /// These directory names are relative, so they resolve against the process's current directory.
    /// They are mutable statics, so any change affects every later caller.
    /// </summary>
    public static string TreeCloudDirectory = "TreeCloud_IMG";

    public static string SectionsCartesDirectory = "Sections_Cartes";
    public static string TMP_EDITION = "tmp_edition";
    public static string FileManagerTmpDirectory = "FileManager_tmp";

    public static string TXM_DIRECTORY = "TXM";

    public static string HTML_DIRECTORY = "HTML";



    public const string LESS_THAN_SIGN = " ";

    public const string COPYRIGHT_SIGN = "&#169;";

    public const string REGISTRED_TRADE_MARK_SIGN = "&#174;";

    public const string AT_SYMBOL = "&#64;";

    public const string AMPERSAND = "etcommercial";

    public const string PARAGRAPH_SIGN = "§";

    public const string THREE_POINTS = "…";

    public const string SPECIAL_CHAR_NOTE = "∈√∞≤≥≈≡αγΓθΘμνσφΦˆ·•¶→↓";
    /// <summary>
    /// Alias of SPECIAL_CHAR_NOTE; both names yield the same string.
    /// </summary>
    public const string UndefinedCharacters = SPECIAL_CHAR_NOTE;

    public const string APOSTROPHES_DOUBLE = "»«“”〃‟″";

    private const string CrLf = "\r\n";

    public static readonly string[] APOSTROPHES = new string[] { "\'", "\x00b4", "`", "’" };

    public static readonly string[] POINTS = new string[] { "‥", THREE_POINTS };

    public static readonly string[] LIGATURES = new string[] { "ﬀ", "ﬁ", "ﬂ", "ﬃ" };

    /// <summary>
    /// Needs "&lt;?xml" at the very first character; leading whitespace makes it false, unlike
    /// IsXmlFile, which trims.
    /// </summary>
    public static bool IsXML(string text)
    {
        return !string.IsNullOrWhiteSpace(text) && text.StartsWith("<?xml", StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns false for a missing file and for a file that is empty or holds only blank lines.
    /// Otherwise only the first non-blank line decides.
    /// </summary>
    public static bool IsXmlFile(string path)
    {
        if (!File.Exists(path))
            return false;
        using (var reader = new StreamReader(path, System.Text.Encoding.UTF8))
        {
            while (!reader.EndOfStream)
            {
                var line = reader.ReadLine();
                if (string.IsNullOrWhiteSpace(line))
                    continue;
                line = line.TrimStart();
                // "<xml" is matched ignoring case, while "<?xml" must match exactly.
                return line.StartsWith("<xml", StringComparison.OrdinalIgnoreCase) || line.StartsWith("<?xml", StringComparison.Ordinal);
            }
            return false;
        }
    }

    /// <summary>
    /// Zero-based: lineIndex 0 returns the first line. On a two-line file, index 2 makes the third
    /// ReadLine return null and throws. A negative index skips the loop and reaches the final
    /// throw.
    /// </summary>
    public static string GetLine(string path, int lineIndex)
    {
        using var reader = new StreamReader(path, System.Text.Encoding.UTF8);
        for (var i = 0; i <= lineIndex; i++)
        {
            var line = reader.ReadLine();
            if (line == null)
                throw new ArgumentOutOfRangeException("Index of line is not available");
            if (i == lineIndex)
                return line;
        }
        throw new ArgumentOutOfRangeException("Index of line is not available");
    }

    /// <summary>
    /// Creates the output directory if needed and overwrites outPath. Each line is rewritten with
    /// the writer's newline, so a source file without a final line break still ends with one before
    /// the next file starts. Encoding.UTF8 makes the writer emit a byte-order mark.
    /// </summary>
    public static FileInfo MergeFiles(IEnumerable<string> files, string outPath)
    {
        var outDir = Path.GetDirectoryName(outPath);
        if (!string.IsNullOrWhiteSpace(outDir))
            Directory.CreateDirectory(outDir);

        using (var writer = new StreamWriter(outPath, false, System.Text.Encoding.UTF8))
        {
            foreach (var file in files)
            {
                using var reader = new StreamReader(file, System.Text.Encoding.UTF8);
                string? line;
                while ((line = reader.ReadLine()) != null)
                    writer.WriteLine(line);
            }
            return new FileInfo(outPath);
        }
    }

    /// <summary>
    /// Lists only the top level of the directory; a missing directory gives an empty sequence
    /// rather than an exception.
    /// </summary>
    public static IEnumerable<string> GetTxtFiles(string directory)
    {
        if (!Directory.Exists(directory))
            return Array.Empty<string>();
        return Directory.GetFiles(directory, "*.txt");
    }

    public static DirectoryInfo CreateDirectory(string path)
    {
        return Directory.CreateDirectory(path);
    }

    public static void DeleteFile(string path)
    {
        if (File.Exists(path))
            File.Delete(path);
    }

    public static void CopyFile(string sourcePath, string destinationPath, bool overwrite = true)
    {
        File.Copy(sourcePath, destinationPath, overwrite);
    }

    /// <summary>
    /// With overwrite false and an existing destination, File.Move throws. With overwrite true, the
    /// destination is deleted first.
    /// </summary>
    public static void MoveFile(string sourcePath, string destinationPath, bool overwrite = true)
    {
        if (overwrite && File.Exists(destinationPath))
            File.Delete(destinationPath);
        File.Move(sourcePath, destinationPath);
    }

    /// <summary>
    /// Same as the string-path overload, but reads each FileInfo by its FullName.
    /// </summary>
    public static FileInfo MergeFiles(IEnumerable<FileInfo> files, string outPath)
    {
        var outDir = Path.GetDirectoryName(outPath);
        if (!string.IsNullOrWhiteSpace(outDir))
            Directory.CreateDirectory(outDir);

        using (var writer = new StreamWriter(outPath, false, System.Text.Encoding.UTF8))
        {
            foreach (var file in files)
            {
                using var reader = new StreamReader(file.FullName, System.Text.Encoding.UTF8);
                string? line;
                while ((line = reader.ReadLine()) != null)
                    writer.WriteLine(line);
            }
            return new FileInfo(outPath);
        }
    }

    public static string GetFileNameWithoutExtension(string fileName)
    {
        return Path.GetFileNameWithoutExtension(fileName);
    }

    public static string FileToString(string path, string encoding)
    {
        return File.ReadAllText(path, System.Text.Encoding.GetEncoding(encoding));
    }

    /// <summary>
    /// Without an encoding argument, ReadAllText uses a byte-order mark if present and otherwise
    /// UTF-8.
    /// </summary>
    public static string FileToString(FileInfo file)
    {
        return File.ReadAllText(file.FullName);
    }

    public static string FileToString(FileInfo file, string encoding)
    {
        return File.ReadAllText(file.FullName, System.Text.Encoding.GetEncoding(encoding));
    }

    public static void StringToFile(string content, FileInfo file, string encoding)
    {
        File.WriteAllText(file.FullName, content, System.Text.Encoding.GetEncoding(encoding));
    }

    public static void StringToFileErase(string content, FileInfo file, string encoding)
    {
        File.WriteAllText(file.FullName, content, System.Text.Encoding.GetEncoding(encoding));
    }

    /// <summary>
    /// Assumes the current content is UTF-8, then rewrites the same file in outEncoding and returns
    /// the same FileInfo.
    /// </summary>
    public static FileInfo ChangeFileCharset(FileInfo file, string outEncoding)
    {
        var content = File.ReadAllText(file.FullName, System.Text.Encoding.UTF8);
        File.WriteAllText(file.FullName, content, System.Text.Encoding.GetEncoding(outEncoding));
        return file;
    }

    /// <summary>
    /// Converts files in list order and returns the same FileInfo objects. A failure partway leaves
    /// earlier files already converted.
    /// </summary>
    public static List<FileInfo> ChangeFilesCharset(List<FileInfo> files, string outEncoding)
    {
        var output = new List<FileInfo>();
        foreach (var f in files)
            output.Add(ChangeFileCharset(f, outEncoding));
        return output;
    }

    /// <summary>
    /// Converts in place from UTF-8 to the charset named by DicoConstantes.defaultCharset.
    /// </summary>
    public static FileInfo ToANSI(FileInfo fileSrc)
    {
        var content = File.ReadAllText(fileSrc.FullName, System.Text.Encoding.UTF8);
        File.WriteAllText(fileSrc.FullName, content, System.Text.Encoding.GetEncoding(DicoConstantes.defaultCharset));
        return fileSrc;
    }

    public static FileInfo ToUTF8(FileInfo file)
    {
        // ReadAllText detects a byte-order mark if present, so UTF-16 or UTF-8 files with a mark
        // are read correctly before being rewritten as UTF-8.
        var content = File.ReadAllText(file.FullName);
        File.WriteAllText(file.FullName, content, System.Text.Encoding.UTF8);
        return file;
    }

    /// <summary>
    /// Wraps each input file's content in its own QUERTY element, with no enclosing root element.
    /// Input and output use the same encoding.
    /// </summary>
    public static FileInfo MergeFilesToXml(List<FileInfo> files, string outPath, string encoding)
    {
        var outDir = Path.GetDirectoryName(outPath);
        if (!string.IsNullOrWhiteSpace(outDir))
            Directory.CreateDirectory(outDir);

        using (var writer = new StreamWriter(outPath, false, System.Text.Encoding.GetEncoding(encoding)))
        {
            foreach (var file in files)
            {
                // The id is the file name without extension, e.g. "chap1.txt" becomes id="chap1".
                writer.WriteLine("<QUERTY id=\"" + Path.GetFileNameWithoutExtension(file.Name) + "\">");
                var content = File.ReadAllText(file.FullName, System.Text.Encoding.GetEncoding(encoding));
                // [\s\S]*? is lazy, so each match runs from a <pre id=" to the nearest following ">
                // and removes only that opening tag.
                content = System.Text.RegularExpressions.Regex.Replace(content, "\\<pre id=\"[\\s\\S]*?\">", string.Empty);
                writer.WriteLine(content);
                writer.WriteLine("</QUERTY>");
            }
            return new FileInfo(outPath);
        }
    }

    /// <summary>
    /// Recursive copy that overwrites same-named files but leaves files already in the target that
    /// the source lacks.
    /// </summary>
    public static void CopyDirectory(string sourceLocation, string targetLocation)
    {
        if (!Directory.Exists(targetLocation))
            Directory.CreateDirectory(targetLocation);
        foreach (var file in Directory.GetFiles(sourceLocation))
        {
            var target = Path.Combine(targetLocation, Path.GetFileName(file));
            File.Copy(file, target, true);
        }
        foreach (var dir in Directory.GetDirectories(sourceLocation))
            CopyDirectory(dir, Path.Combine(targetLocation, Path.GetFileName(dir)));
    }

    /// <summary>
    /// Writes one row per line, with cells joined by DicoConstantes.defaultSeparator. The file is
    /// overwritten.
    /// </summary>
    public static void ExportTable(IEnumerable<IEnumerable<string>> rows, FileInfo file)
    {
        using (var writer = new StreamWriter(file.FullName, false, System.Text.Encoding.UTF8))
        {
            foreach (var row in rows)
                writer.WriteLine(string.Join(DicoConstantes.defaultSeparator, row));
        }
    }

    /// <summary>
    /// FileShare.ReadWrite lets counting proceed while another handle has the file open for
    /// writing. An empty file gives 0, and a final line break does not add an extra line.
    /// </summary>
    public static int CountLines(string filename)
    {
        using var fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var sr = new StreamReader(fs);
        var count = 0;
        while (sr.ReadLine() != null)
            count++;
        return count;
    }

    /// <summary>
    /// The parsed document is discarded; the call only throws when the text is not well-formed XML.
    /// </summary>
    public static void LoadXmlFromString(string xml)
    {
        System.Xml.Linq.XDocument.Parse(xml);
    }

    /// <summary>
    /// A null value is matched as the empty string. The pattern is case-sensitive and built on each
    /// call.
    /// </summary>
    private static bool MatchesEffect(string effectPattern, string? value)
    {
        return System.Text.RegularExpressions.Regex.IsMatch(value ?? string.Empty, effectPattern);
    }

    /// <summary>
    /// Rewrites the file in place: each processed line is written without a line terminator, so the
    /// result is one run of text separated by NULs and "&gt;" characters.
    /// </summary>
    public static void CuttingLines(FileInfo file, string encoding, string[] specialChars)
    {
        if (file == null) throw new ArgumentNullException(nameof(file));
        if (!file.Exists) throw new FileNotFoundException("Fichier introuvable", file.FullName);

        Directory.CreateDirectory(FileManagerTmpDirectory);
        var tmpPath = Path.Combine(FileManagerTmpDirectory, "tmp.txt");
        var enc = System.Text.Encoding.GetEncoding(encoding);

        // No IgnoreCase is given, so only these lowercase letters match. Uppercase letters, spaces
        // and punctuation survive.
        var cutChar = "[a-zāàáâäçèéôœïîìüùúñ’ʼ¿¡æðéóúýłřøåčęąěńśžșâêîôû]";
        using (var reader = new StreamReader(file.FullName, enc))
        using (var writer = new StreamWriter(tmpPath, false, enc))
        {
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                var spaceCount = line.Count(ch => ch == ' ');
                // A "tag line" starts with "<", ends with ">" and holds at most one space. It
                // skips all replacements and is wrapped as NUL + line + "<sep=1>".
                if (!(line.StartsWith("<", StringComparison.Ordinal) && line.EndsWith(">", StringComparison.Ordinal) && spaceCount <= 1))
                {
                    // Every matched letter becomes a NUL, e.g. "Le chat." becomes "L", NUL, space,
                    // four NULs, ".". The else branch is then skipped entirely, including the ">"
                    // append and the tag removal.
                    if (MatchesEffect(cutChar, line))
                        line = System.Text.RegularExpressions.Regex.Replace(line, cutChar, "\0");
                    else
                    {
                        if (!MatchesEffect(cutChar, line))
                        {
                            if (MatchesEffect("0[Aa]", line))
                                line = System.Text.RegularExpressions.Regex.Replace(line, "0[Aa]", "\0");
                        }
                        if (MatchesEffect("[0-9]", line))
                        {
                            // Text that looks like a time, e.g. "10:45", keeps its digits.
                            // Otherwise each digit becomes a NUL.
                            if (!MatchesEffect("[0-9]{1,2}:[0-9]{1,2}", line))
                                line = System.Text.RegularExpressions.Regex.Replace(line, "[0-9]", "\0");
                        }
                        else if (MatchesEffect("compteurdeclochers", line) && !MatchesEffect("jejm", line))
                            line = System.Text.RegularExpressions.Regex.Replace(line, "compteurdeclochers", "\0");
                        // Guarantees a closing ">" so the tag patterns below, which need a space
                        // or ">" after the name, can match at the line's end.
                        if (!line.EndsWith(">", StringComparison.Ordinal))
                            line += ">";
                        if (specialChars != null)
                        {
                            foreach (var c in specialChars)
                            {
                                // Blank entries and entries containing '_' or '@' are skipped.
                                if (!string.IsNullOrWhiteSpace(c) && !c.Contains('_') && !c.Contains('@'))
                                {
                                    try
                                    {
                                        // Removes an opening or closing tag start plus the
                                        // following space or ">". With c = "p", "<p>x</p>" becomes
                                        // NUL, "x", NUL. If c is not a valid regex fragment, it is
                                        // retried escaped as a literal.
                                        line = System.Text.RegularExpressions.Regex.Replace(line, @"</?" + c + @"[ >]", "\0");
                                    }
                                    catch (ArgumentException)
                                    {
                                        line = System.Text.RegularExpressions.Regex.Replace(line, @"</?" + System.Text.RegularExpressions.Regex.Escape(c) + @"[ >]", "\0");
                                    }
                                }
                            }
                        }
                        // The ellipsis clean-up runs only when the line has no period followed by
                        // ".", "?" or "!".
                        if (!MatchesEffect(@"[.][.?!]", line))
                        {
                            // Each pass replaces two or more periods after "…" with ".", e.g. "…
                            // . ." becomes "….", and appends a NUL; the loop repeats until no such
                            // run is left.
                            line = System.Text.RegularExpressions.Regex.Replace(line, @"(?<=…)(\s?\.){2,}", ".") + "\0";
                            while (MatchesEffect(@"(?<=…)(\s?\.){2,}", line))
                            {
                                line = System.Text.RegularExpressions.Regex.Replace(line, @"(?<=…)(\s?\.){2,}", ".") + "\0";
                            }
                        }
                    }
                }
                else
                    line = "\0" + line + "<sep=1>";
                writer.Write(line);
            }
        }
        // The scratch file is copied over the source only after both streams are closed. An
        // exception before this leaves the source unchanged.
        File.Copy(tmpPath, file.FullName, true);
    }

    /// <summary>
    /// Second pass with fixed tag patterns. Like the other overload, it writes lines without
    /// terminators and replaces the source through the same scratch file.
    /// </summary>
    public static void CuttingLines(FileInfo file, string encoding)
    {
        if (file == null) throw new ArgumentNullException(nameof(file));
        if (!file.Exists) throw new FileNotFoundException("Fichier introuvable", file.FullName);

        Directory.CreateDirectory(FileManagerTmpDirectory);
        var tmpPath = Path.Combine(FileManagerTmpDirectory, "tmp.txt");
        var enc = System.Text.Encoding.GetEncoding(encoding);

        using (var reader = new StreamReader(file.FullName, enc))
        using (var writer = new StreamWriter(tmpPath, false, enc))
        {
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                // A ">" is added before the marker test below.
                if (!line.EndsWith(">", StringComparison.Ordinal))
                    line += ">";
                // Lines carrying "<sep=1>" (optionally after " que" or " cum") or "vvvv" get no
                // NUL appended. Every other line gets one.
                var pattern = @"((<sep=1>)|(\sque<sep=1>)|(\scum<sep=1>)|vvvv)";
                if (!MatchesEffect(pattern, line))
                    line += "\0";
                var fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // A line starting with "<" that has no space-separated second field is written
                // as-is after the two appends above.
                if (!(line.StartsWith("<", StringComparison.Ordinal) && fields.Length == 1))
                {
                    // Only the first of these three tag shapes found is replaced, and every
                    // occurrence of that shape becomes a single NUL.
                    if (MatchesEffect(@"<cl11(z)? o.{1,3}lch together clo[sc][ea](s)?> <cll lw=2.{2,10}", line))
                        line = System.Text.RegularExpressions.Regex.Replace(line, @"<cl11(z)? o.{1,3}lch together clo[sc][ea](s)?> <cll lw=2.{2,10}", "\0");
                    else if (MatchesEffect(@"<cl11(z)? o.{1,3}lch together clo[sc][ea](s)?> <cw.{1,10}>", line))
                        line = System.Text.RegularExpressions.Regex.Replace(line, @"<cl11(z)? o.{1,3}lch together clo[sc][ea](s)?> <cw.{1,10}>", "\0");
                    else if (MatchesEffect(@"<cl11(z)? dig[a]?t\[i\] together clo[sc][ea](s)?>", line))
                        line = System.Text.RegularExpressions.Regex.Replace(line, @"<cl11(z)? dig[a]?t\[i\] together clo[sc][ea](s)?>", "\0");
                    // Same ellipsis clean-up as the other overload, again only when no period is
                    // followed by ".", "?" or "!".
                    if (!MatchesEffect(@"[.][.?!]", line))
                    {
                        line = System.Text.RegularExpressions.Regex.Replace(line, @"(?<=…)(\s?\.){2,}", ".") + "\0";
                        while (MatchesEffect(@"(?<=…)(\s?\.){2,}", line))
                        {
                            line = System.Text.RegularExpressions.Regex.Replace(line, @"(?<=…)(\s?\.){2,}", ".") + "\0";
                        }
                    }
                    // Matches "added)", "add(ed)" or "generally". After that removal, a comma
                    // followed by acI, acc, poss or n is also removed, and each step appends one
                    // more NUL.
                    if (MatchesEffect(@"(add(\()?ed(\)))|(generally)", line))
                    {
                        line = System.Text.RegularExpressions.Regex.Replace(line, @"(add(\()?ed(\)))|(generally)", "\0") + "\0";
                        if (MatchesEffect(@",(acI|acc|poss|n)", line))
                            line = System.Text.RegularExpressions.Regex.Replace(line, @",(acI|acc|poss|n)", "\0") + "\0";
                    }
                }
                writer.Write(line);
            }
        }
        File.Copy(tmpPath, file.FullName, true);
    }

    /// <summary>
    /// Returns a fixed name whatever the file's content; the file is not opened.
    /// </summary>
    public static string GuessFileCharset(FileInfo file)
    {
        return "UTF-8";
    }

    /// <summary>
    /// Throws InvalidOperationException if <paramref name="path"/> is not well-formed XML.
    /// </summary>
    public static void ValidateXmlFile(string path)
    {
        try
        {
            // DtdProcessing.Ignore lets a DOCTYPE pass without throwing. The empty loop reads
            // every node, because XmlReader reports a syntax error only when it reaches it.
            var settings = new System.Xml.XmlReaderSettings
            {
                DtdProcessing = System.Xml.DtdProcessing.Ignore,
                IgnoreComments = false,
                IgnoreProcessingInstructions = false,
                IgnoreWhitespace = false
            };
            using var reader = System.Xml.XmlReader.Create(path, settings);
            while (reader.Read()) { }
        }
        catch (System.Xml.XmlException ex)
        {
            var fileName = Path.GetFileName(path);
            // The message gives the file name, the parser message, and the line and position where
            // the error was found. The XmlException is kept as the inner exception.
            throw new InvalidOperationException(
                $"Erreur XML dans {fileName}{Environment.NewLine}{ex.Message}{CrLf}Ligne {ex.LineNumber}, Position {ex.LinePosition}.",
                ex);
        }
    }
}
