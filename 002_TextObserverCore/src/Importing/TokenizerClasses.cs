/*
 * Holds the tokenizer's tag and character classes as process-wide static strings and persists them
 * as key=value lines. Load copies matching keys from a file into the properties, and Save writes
 * all of them using the same LanguageStd key constants, so Load can read what Save wrote. Since
 * the state is static, every caller in the process sees the last loaded or assigned values.
 */
using System.Text;
using TextObserver.Langs;

namespace TextObserver.Core.Importing;

public static class TokenizerClasses
{
    /// <summary>
    /// Each property starts as LanguageStd.EMPTY and keeps it until Load finds its key or a caller
    /// assigns it.
    /// </summary>
    public static string TagAll { get; set; } = LanguageStd.EMPTY;

    public static string Enclitics { get; set; } = LanguageStd.EMPTY;

    public static string DivTags { get; set; } = LanguageStd.EMPTY;

    public static string QTags { get; set; } = LanguageStd.EMPTY;

    public static string ExtrawordTags { get; set; } = LanguageStd.EMPTY;

    public static string CorrTagsNoSeg { get; set; } = LanguageStd.EMPTY;

    public static string CorrTags { get; set; } = LanguageStd.EMPTY;

    public static string WordTags { get; set; } = LanguageStd.EMPTY;

    public static string IntrawordTags { get; set; } = LanguageStd.EMPTY;

    public static string PunctStrong { get; set; } = LanguageStd.EMPTY;

    public static string PunctAll { get; set; } = LanguageStd.EMPTY;

    public static string WordChars { get; set; } = LanguageStd.EMPTY;

    /// <summary>
    /// A null or nonexistent file is ignored without error; keys absent from the file also keep
    /// their current values, since nothing is reset first.
    /// </summary>
    public static void Load(FileInfo? file, Encoding? encoding = null)
    {
        if (file == null)
        {
            return;
        }

        if (!file.Exists)
        {
            return;
        }

        encoding ??= Encoding.UTF8;

        foreach (var rawLine in File.ReadLines(file.FullName, encoding))
        {
            // Splits at the first '=', so the value may contain '=': "k=a=b" gives key "k" and
            // value "a=b", while "=x" and a line without '=' are skipped.
            var separatorIndex = rawLine.IndexOf('=');
            if (separatorIndex <= 0)
            {
                continue;
            }

            var key = rawLine[..separatorIndex];
            var value = rawLine[(separatorIndex + 1)..];

            // Keys match exactly, with no trimming or case folding; unknown keys are ignored and a
            // repeated key keeps the last value read.
            switch (key)
            {
                case LanguageStd.TAGSET_TOKENIZER_TAG_ALL:
                    TagAll = value;
                    break;
                case LanguageStd.TAGSET_TOKENIZER_CLITIC:
                    Enclitics = value;
                    break;
                case LanguageStd.TAGSET_TOKENIZER_SENTENCE:
                    DivTags = value;
                    break;
                case LanguageStd.TAGSET_TOKENIZER_QUOTE:
                    QTags = value;
                    break;
                case LanguageStd.TAGSET_TOKENIZER_EXTRAWORD:
                    ExtrawordTags = value;
                    break;
                case LanguageStd.TAGSET_TOKENIZER_CORRESPONDENCE_NO_SEGMENT:
                    CorrTagsNoSeg = value;
                    break;
                case LanguageStd.TAGSET_TOKENIZER_CORRESPONDENCE:
                    CorrTags = value;
                    break;
                case LanguageStd.TAGSET_TOKENIZER_WORD:
                    WordTags = value;
                    break;
                case LanguageStd.TAGSET_TOKENIZER_INTRAWORD:
                    IntrawordTags = value;
                    break;
                case LanguageStd.TAGSET_TOKENIZER_PUNCT_STRONG:
                    PunctStrong = value;
                    break;
                case LanguageStd.TAGSET_TOKENIZER_PUNCT_ALL:
                    PunctAll = value;
                    break;
                case LanguageStd.TAGSET_TOKENIZER_WORD_CHARS:
                    WordChars = value;
                    break;
            }
        }
    }

    /// <summary>
    /// Unlike Load, a null file throws; the directory is created if needed and the file is
    /// overwritten with all twelve keys in fixed order, one per line.
    /// </summary>
    public static void Save(FileInfo? file, Encoding? encoding = null)
    {
        if (file == null)
        {
            throw new ArgumentNullException(paramName: nameof(file));
        }

        var directoryName = file.DirectoryName;
        if (!string.IsNullOrWhiteSpace(directoryName))
        {
            Directory.CreateDirectory(directoryName);
        }

        encoding ??= Encoding.UTF8;

        var content = new StringBuilder();
        content.AppendLine($"{LanguageStd.TAGSET_TOKENIZER_TAG_ALL}={TagAll}");
        content.AppendLine($"{LanguageStd.TAGSET_TOKENIZER_CLITIC}={Enclitics}");
        content.AppendLine($"{LanguageStd.TAGSET_TOKENIZER_SENTENCE}={DivTags}");
        content.AppendLine($"{LanguageStd.TAGSET_TOKENIZER_QUOTE}={QTags}");
        content.AppendLine($"{LanguageStd.TAGSET_TOKENIZER_EXTRAWORD}={ExtrawordTags}");
        content.AppendLine($"{LanguageStd.TAGSET_TOKENIZER_CORRESPONDENCE_NO_SEGMENT}={CorrTagsNoSeg}");
        content.AppendLine($"{LanguageStd.TAGSET_TOKENIZER_CORRESPONDENCE}={CorrTags}");
        content.AppendLine($"{LanguageStd.TAGSET_TOKENIZER_WORD}={WordTags}");
        content.AppendLine($"{LanguageStd.TAGSET_TOKENIZER_INTRAWORD}={IntrawordTags}");
        content.AppendLine($"{LanguageStd.TAGSET_TOKENIZER_PUNCT_STRONG}={PunctStrong}");
        content.AppendLine($"{LanguageStd.TAGSET_TOKENIZER_PUNCT_ALL}={PunctAll}");
        content.AppendLine($"{LanguageStd.TAGSET_TOKENIZER_WORD_CHARS}={WordChars}");

        File.WriteAllText(file.FullName, content.ToString(), encoding);
    }
}
