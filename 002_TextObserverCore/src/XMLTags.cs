using System.Text;
using System.Xml.Linq;
using TextObserver.Models;

namespace TextObserver.Core;

/// <summary>
/// Packages tagger output as XML: markup lines pass through, each <c>word\tpos\tlemma</c> line becomes
/// a word element (<see cref="TonalemeXml"/> names) that <see cref="CorpusSegmentReader.ReadAnnotated"/> reads.
/// </summary>
public static class XMLTags
{
    public static void DoTagging(string taggedFile, string outputFile)
    {
        using var writer = new StreamWriter(outputFile, false, new UTF8Encoding(false));
        foreach (var line in File.ReadLines(taggedFile))
        {
            if (line.Trim().Length == 0) continue;
            var fields = line.Split('\t');
            // Token lines always carry a tab, so a token "<" is still escaped as a word.
            if (fields.Length == 1 && line.TrimStart().StartsWith('<'))
            {
                writer.WriteLine(line);
                continue;
            }
            var word = new XElement(TonalemeXml.TextElement, fields[0].Trim());
            if (fields.Length > 1) word.SetAttributeValue(TonalemeXml.Pos, fields[1].Trim());
            if (fields.Length > 2) word.SetAttributeValue(TonalemeXml.Lemma, fields[2].Trim());
            writer.WriteLine(word.ToString(SaveOptions.DisableFormatting));
        }
    }
}
