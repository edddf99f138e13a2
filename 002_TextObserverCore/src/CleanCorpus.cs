/*
 * Static helpers that reshape a plain-text corpus into line-oriented XML, each reading one file
 * line by line in the chosen encoding and writing another. AddXmlTagsToTxtFile wraps each
 * non-blank line in text elements under a corpus root, rewriting the file in place. CutHeader,
 * TagSentences and FusionHeader each write to a separate output path and can be chained, each
 * taking the previous step's output.
 */
using System;
using System.IO;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;

namespace TextObserver.Core;

public static class CleanCorpus
{
	/// <summary>
	/// Matches the empty position just before "&lt;query", "&lt;/query", "&lt;/text" or
	/// "&lt;text&gt;" when no whitespace precedes it, so the replacement inserts a "|" there
	/// without consuming text.
	/// </summary>
	private static readonly Regex CitQueryBoundaryRegex = new(
		@"(?<!\s)(?=<(?:query|/query|/text|text>))",
		RegexOptions.Compiled);

	public static void AddXmlTagsToTxtFile(string filePath, string encodingName = "UTF-8")
	{
		if (string.IsNullOrWhiteSpace(filePath))
		{
			throw new ArgumentException("Le chemin du fichier est requis.", nameof(filePath));
		}

		if (!File.Exists(filePath))
		{
			throw new FileNotFoundException("Fichier introuvable.", filePath);
		}

		var encoding = Encoding.GetEncoding(encodingName ?? "UTF-8");

		string tempPath;
		// A first line that starts with "<" once leading whitespace is trimmed is taken as already
		// tagged, and the method returns without touching the file. An empty file has no first
		// line and is still wrapped.
		using (var reader = new StreamReader(filePath, encoding))
		{
			var firstLine = reader.ReadLine();
			if (firstLine is not null)
			{
				var trimmed = firstLine.TrimStart();
				if (trimmed.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase)
					|| trimmed.StartsWith("<", StringComparison.Ordinal))
				{
					return;
				}
			}
		}

		tempPath = Path.GetTempFileName();
		// Output goes to a temporary file, and the original is overwritten only after the writer
		// has been disposed.
		using (var reader = new StreamReader(filePath, encoding))
		using (var writer = new StreamWriter(tempPath, false, encoding))
		{
			// The declaration names the encoding the file is written in.
			writer.WriteLine($"<?xml version=\"1.0\" encoding=\"{encoding.WebName}\"?>");
			writer.WriteLine("<corpus>");

			string? line;
			while ((line = reader.ReadLine()) != null)
			{
				if (string.IsNullOrWhiteSpace(line))
				{
					continue;
				}

				// Escaping "&", "<" and ">" keeps a line's own characters from being read as
				// markup inside the text element.
				var escaped = SecurityElement.Escape(line) ?? line;
				writer.WriteLine("<text>" + escaped + "</text>");
			}

			writer.WriteLine("</corpus>");
		}

		File.Copy(tempPath, filePath, overwrite: true);
		try
		{
			// A failed deletion is ignored, because the original file has already been replaced.
			File.Delete(tempPath);
		}
		catch
		{
		}
	}

	public static void CutHeader(string inputPath, string outputPath, string startMarker = "<text>", string encodingName = "UTF-8")
	{
		var encoding = Encoding.GetEncoding(encodingName ?? "UTF-8");
		using (var reader = new StreamReader(inputPath, encoding))
		using (var writer = new StreamWriter(outputPath, false, encoding))
		{
			// Every line before the first one containing the marker is dropped, matching
			// case-insensitively. The matching line is kept whole, and if no line matches, the
			// output is empty.
			var started = false;
			string? line;
			while ((line = reader.ReadLine()) != null)
			{
				if (!started)
				{
					if (line.Contains(startMarker, StringComparison.OrdinalIgnoreCase))
					{
						started = true;
						writer.WriteLine(line);
					}
				}
				else
				{
					writer.WriteLine(line);
				}
			}
		}
	}

	public static void TagSentences(string inputPath, string outputPath, string encodingName = "UTF-8")
	{
		var encoding = Encoding.GetEncoding(encodingName ?? "UTF-8");
		using (var reader = new StreamReader(inputPath, encoding))
		using (var writer = new StreamWriter(outputPath, false, encoding))
		{
			string? line;
			while ((line = reader.ReadLine()) != null)
			{
				// Because && binds tighter than ||, blank lines and tag lines other than "<?xml"
				// are copied unchanged.
				if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith("<") && !line.TrimStart().StartsWith("<?xml"))
				{
					writer.WriteLine(line);
					continue;
				}

				var cleaned = line + " ";
				var processed = CitQueryBoundaryRegex.Replace(cleaned, "|");
				// A plain line "abc" becomes "<query>abc</query>".
				processed = "<query>" + processed.Trim();

				if (processed.EndsWith("|"))
				{
					processed = processed.Substring(0, processed.Length - 4);
				}
				else if (!processed.EndsWith("</query>"))
				{
					processed += "</query>";
				}

				writer.WriteLine(processed);
			}
		}
	}

	public static void FusionHeader(string inputPath, string outputPath, string encodingName = "UTF-8")
	{
		var encoding = Encoding.GetEncoding(encodingName ?? "UTF-8");
		using (var reader = new StreamReader(inputPath, encoding))
		using (var writer = new StreamWriter(outputPath, false, encoding))
		{
			string? line;
			// A "<text>" line is written only when the last line with content was not plain text.
			// For example, "<text id=1>" followed by "<text>" collapses to a single "<text>", and
			// the attributes are dropped.
			var curText = false;
			while ((line = reader.ReadLine()) != null)
			{
				var cleaned = line.Trim();
				if (cleaned.StartsWith("<text>", StringComparison.OrdinalIgnoreCase) || cleaned.StartsWith("<text ", StringComparison.OrdinalIgnoreCase))
				{
					if (!curText)
					{
						writer.WriteLine("<text>");
						curText = true;
					}
					continue;
				}

				// The XML declaration and the "<corpus" opening lines are removed. A "</corpus>"
				// line does not match and is kept.
				if (cleaned.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase)
					|| cleaned.StartsWith("<corpus", StringComparison.OrdinalIgnoreCase))
				{
					continue;
				}

				if (curText && !cleaned.StartsWith("<"))
				{
					curText = false;
				}

				writer.WriteLine(line);
			}
		}
	}
}
