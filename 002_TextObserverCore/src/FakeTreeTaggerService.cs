/*
 * Stands in for a tagger: reads the input line by line and writes tab-separated lines of trimmed
 * word, the part of speech fixed at construction, and the lowercased word as lemma.
 */
using System.Text;

namespace TextObserver.Core;

/// <summary>
/// A fake implementation for testing that just copies words with a fixed POS.
/// </summary>
public class FakeTreeTaggerService : ITreeTaggerService
{
	private readonly string _pos;

	public FakeTreeTaggerService(string pos = "N")
	{
		_pos = pos;
	}

	public Task TagFileAsync(
		string inputFilePath,
		string outputFilePath,
		TreeTaggerLanguage language,
		IProgress<int>? progress = null,
		CancellationToken cancellationToken = default)
	{
		if (!File.Exists(inputFilePath))
			throw new FileNotFoundException("Input file not found", inputFilePath);

		// Simulate work
		using var reader = new StreamReader(inputFilePath, Encoding.UTF8);
		using var writer = new StreamWriter(outputFilePath, false, Encoding.UTF8);

		// Simulate progress
		progress?.Report(5);

		string? line;
		while ((line = reader.ReadLine()) != null)
		{
			// Lines starting with '<' after leading whitespace are copied unchanged so markup
			// survives, and blank lines are dropped.
			if (line.TrimStart().StartsWith("<"))
			{
				writer.WriteLine(line);
			}
			else
			{
				var word = line.Trim();
				if (!string.IsNullOrEmpty(word))
				{
					// Output format: word\tpos\tlemma
					writer.WriteLine($"{word}\t{_pos}\t{word.ToLowerInvariant()}");
				}
			}
		}

		progress?.Report(100);

		// The work runs synchronously, so the returned task is already complete and progress goes
		// straight from 5 to 100.
		return Task.CompletedTask;
	}
}
