namespace TextObserver.Core;

internal static class IndexedWordFrequencies
{
	// A path counts as a corpus input if it starts with the app-managed corpus root,
	// or if a corpus id has been given for it.
	public static bool IsAvailable(string? inputPath, string corpusId) =>
		inputPath?.StartsWith(Paths.CorpusDir, StringComparison.OrdinalIgnoreCase) == true
		|| !string.IsNullOrWhiteSpace(corpusId);

	/// <summary>
	/// Attempts to fetch corpus size and word frequencies from CWB.
	/// Returns (corpusSize, freqs) on success, null if CWB/corpus is unavailable or command fails.
	/// </summary>
	public static Task<(int corpusSize, Dictionary<string, int> freqs)?> CountAsync(
		string? inputPath, string corpusId,
		IReadOnlyList<string> words, string? attribute,
		CancellationToken cancellationToken)
	{
		// Cancellation is checked only once, before any work; the lookup itself never observes the
		// token.
		cancellationToken.ThrowIfCancellationRequested();

		var resolvedId = ResolveCorpusId(inputPath, corpusId);
		// With neither an explicit id nor a path under the corpus root, the caller gets null
		// rather than an exception.
		if (resolvedId is null)
			return Task.FromResult<(int, Dictionary<string, int>)?>(null);

		try
		{
			// Any failure from resolving the installation through reading frequencies is swallowed
			// below and reported as null.
			var installation = Cwb.CwbInstallation.Resolve();
			var manager = new Cwb.CwbCorpusManager(installation);
			var corpus = manager.OpenCorpus(resolvedId);
			var lexicon = new Cwb.CwbLexiconService();

			int corpusSize = lexicon.GetCorpusSize(corpus.Entry, installation.WorkingDirectory);
			// When no attribute is given, Constants.Id is used as the attribute name.
			var attributeName = string.IsNullOrWhiteSpace(attribute) ? Constants.Id : attribute;
			var freqs = lexicon.GetFrequencies(corpus.Entry, installation.WorkingDirectory, words, attributeName);

			return Task.FromResult<(int, Dictionary<string, int>)?>((corpusSize, freqs));
		}
		catch
		{
			return Task.FromResult<(int, Dictionary<string, int>)?>(null);
		}
	}

	// Resolves the corpus id from an explicit id or, failing that, from a path under the corpus directory.
	private static string? ResolveCorpusId(string? inputPath, string corpusId)
	{
		// An explicit id wins over the path, even when the path lies under the corpus root.
		if (!string.IsNullOrWhiteSpace(corpusId))
			return ToCorpusId(corpusId);
		if (!string.IsNullOrWhiteSpace(inputPath)
			&& inputPath.StartsWith(Paths.CorpusDir, StringComparison.OrdinalIgnoreCase))
		{
			var path = inputPath;
			int prefixLength = Paths.CorpusDir.Length;
			// The id is whatever follows the root prefix, so any leading separator or subfolder
			// stays in it before trimming and upper-casing.
			var relative = path[prefixLength..];
			return ToCorpusId(relative);
		}
		return null;
	}

	/// <summary>
	/// Ids are compared in upper case, so "abc " and "ABC" name the same corpus.
	/// </summary>
	internal static string ToCorpusId(string name) => name.Trim().ToUpperInvariant();
}
