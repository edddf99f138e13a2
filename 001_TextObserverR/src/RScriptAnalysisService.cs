/*
 * Implements IAnalysisService by running R scripts in Rscript child processes. The four R-backed
 * operations follow one pattern. Each ensures the R dependencies and resolves its script and
 * Rscript, then sets R_HOME, a per-Rscript package library and a temp folder. It passes its inputs
 * plus a fresh JSON output path as arguments and waits for exit. It then deserializes the JSON
 * into a result and deletes temporary files in a finally block. Correspondence analysis first
 * loads tab files into vocabulary tables and filters them, then exports a temporary TSV that
 * RunRScriptAsync deletes. Concordance search and the partition matrix rely on CWB services, and
 * the partition matrix feeds its table back into correspondence analysis.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using TextObserver.Core;
using TextObserver.Core.Cwb;

namespace TextObserver.R;

public sealed class RScriptAnalysisService : IAnalysisService
{
	/// <summary>
	/// Web defaults match camelCase keys case-insensitively and accept numbers written as strings;
	/// one static instance is reused by every call.
	/// </summary>
	private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

	public async Task<AnalysisResult> RunCorrespondenceAnalysisAsync(AnalysisRequest request, CancellationToken cancellationToken = default)
	{
		await RDependencyInstaller.EnsureInstalledAsync(cancellationToken);

		if (string.IsNullOrWhiteSpace(request.InputPath))
		{
			throw new ArgumentException("InputPath is required.", nameof(request));
		}

		// A relative input path is resolved against the current directory.
		var inputPath = Path.GetFullPath(request.InputPath);
		if (!File.Exists(inputPath))
		{
			throw new FileNotFoundException("Input matrix file not found.", inputPath);
		}

		// Loading and filtering run on the thread pool, and the token only stops this work if
		// cancellation comes before the task starts. The prepared file then belongs to
		// RunRScriptAsync, which deletes it.
		var preparedInputPath = await Task.Run(() => PrepareTableToTempPath(
			VocabularyTable.LoadFromTabFile(inputPath),
			request.MinFrequency,
			request.MaxTerms), cancellationToken);

		return await RunRScriptAsync(preparedInputPath, cancellationToken);
	}

	/// <summary>
	/// Blank paths are skipped, and every remaining path must exist. The first missing path throws
	/// inside Task.Run, and the exception surfaces at the await.
	/// </summary>
	public async Task<AnalysisResult> RunMergedCorrespondenceAnalysisAsync(MultiAnalysisRequest request, CancellationToken cancellationToken = default)
	{
		await RDependencyInstaller.EnsureInstalledAsync(cancellationToken);

		if (request.InputPaths is null || request.InputPaths.Length == 0)
		{
			throw new ArgumentException("At least one input path is required.", nameof(request));
		}

		var preparedInputPath = await Task.Run(() =>
		{
			// ToList loads every table before the merge, so one missing file stops the run before
			// any R work begins.
			var tables = request.InputPaths
				.Where(p => !string.IsNullOrWhiteSpace(p))
				.Select(Path.GetFullPath)
				.Select(p =>
				{
					if (!File.Exists(p))
					{
						throw new FileNotFoundException("Input matrix file not found.", p);
					}

					return VocabularyTable.LoadFromTabFile(p);
				})
				.ToList();

			// The merged table goes through the same filtering and export as a single table.
			var merged = LexicalTableBuilder.Merge(tables);
			return PrepareTableToTempPath(merged, request.MinFrequency, request.MaxTerms);
		}, cancellationToken);

		return await RunRScriptAsync(preparedInputPath, cancellationToken);
	}

	public async Task<DhyperResult> RunDhyperAsync(DhyperRequest request, CancellationToken cancellationToken = default)
	{
		await RDependencyInstaller.EnsureInstalledAsync(cancellationToken);

		var scriptPath = ResolveDhyperScriptPath();
		var outputPath = Path.Combine(Path.GetTempPath(), $"textobserver-dhyper-{Guid.NewGuid():N}.json");
		var rscriptPath = RBridgeInfo.ResolveRscriptPath();
		var rHome = RBridgeInfo.ResolveRHomeFromRscript(rscriptPath);
		try
		{
			// R receives the four values in the order Q, M, N, K, followed by the output path.
			var startInfo = new ProcessStartInfo
			{
				FileName = rscriptPath,
				ArgumentList = { scriptPath, $"{request.Q}", $"{request.M}", $"{request.N}", $"{request.K}", outputPath },
				UseShellExecute = false,
				CreateNoWindow = true,
				RedirectStandardError = true,
				RedirectStandardOutput = true
			};

			// R_HOME is set only when Rscript was found as a full path ending in Rscript.exe.
			if (!string.IsNullOrWhiteSpace(rHome))
			{
				startInfo.Environment["R_HOME"] = rHome;
			}

			// This call must come after FileName is set, because the library folder is keyed by
			// the Rscript path.
			ConfigureShortPaths(startInfo);
			using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Unable to start Rscript process.");
			// Stdout is drained and discarded so the child does not block on a full pipe; stderr
			// is kept for the error message.
			_ = process.StandardOutput.ReadToEndAsync(cancellationToken);
			var stderrTask = process.StandardError.ReadToEndAsync(cancellationToken);
			await process.WaitForExitAsync(cancellationToken);
			if (process.ExitCode != 0)
			{
				var stderr = await stderrTask;
				throw new InvalidOperationException($"Rscript dhyper failed with exit code {process.ExitCode}: {stderr}");
			}

			// If R exits with code 0 but wrote no file, this read throws FileNotFoundException.
			var json = await File.ReadAllTextAsync(outputPath, cancellationToken);
			var payload = JsonSerializer.Deserialize<DhyperPayload>(json, JsonOptions)
				?? throw new InvalidOperationException("R output payload is empty.");

			return new DhyperResult(payload.Value);
		}
		finally
		{
			// This block removes the output JSON after success, failure and cancellation alike.
			if (File.Exists(outputPath))
			{
				File.Delete(outputPath);
			}
		}
	}

	public async Task<ProbaBinomVectorResult> RunProbaBinomVectorAsync(ProbaBinomVectorRequest request, CancellationToken cancellationToken = default)
	{
		await RDependencyInstaller.EnsureInstalledAsync(cancellationToken);

		var scriptPath = ResolveProbaBinomVecScriptPath();
		var outputPath = Path.Combine(Path.GetTempPath(), $"textobserver-probabinom-{Guid.NewGuid():N}.json");
		var rscriptPath = RBridgeInfo.ResolveRscriptPath();
		var rHome = RBridgeInfo.ResolveRHomeFromRscript(rscriptPath);
		// Each list becomes one comma-separated argument; for example, Ings [3, 5, 8] gives
		// "3,5,8".
		var ingCsv = string.Join(",", request.Ings);
		var cfsCsv = string.Join(",", request.Cfs);

		try
		{
			var startInfo = new ProcessStartInfo
			{
				FileName = rscriptPath,
				ArgumentList = { scriptPath, $"{request.Inf}", $"{request.S}", ingCsv, cfsCsv, outputPath },
				UseShellExecute = false,
				CreateNoWindow = true,
				RedirectStandardError = true,
				RedirectStandardOutput = true
			};

			if (!string.IsNullOrWhiteSpace(rHome))
			{
				startInfo.Environment["R_HOME"] = rHome;
			}

			ConfigureShortPaths(startInfo);
			using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Unable to start Rscript process.");
			_ = process.StandardOutput.ReadToEndAsync(cancellationToken);
			var stderrTask = process.StandardError.ReadToEndAsync(cancellationToken);
			await process.WaitForExitAsync(cancellationToken);
			if (process.ExitCode != 0)
			{
				var stderr = await stderrTask;
				throw new InvalidOperationException($"Rscript proba_binom_vec failed with exit code {process.ExitCode}: {stderr}");
			}

			var json = await File.ReadAllTextAsync(outputPath, cancellationToken);
			var payload = JsonSerializer.Deserialize<ProbaBinomVectorPayload>(json, JsonOptions)
				?? throw new InvalidOperationException("R output payload is empty.");

			// A missing Values key yields an empty vector rather than null.
			return new ProbaBinomVectorResult(payload.Values ?? Array.Empty<double>());
		}
		finally
		{
			if (File.Exists(outputPath))
			{
				File.Delete(outputPath);
			}
		}
	}

	/// <summary>
	/// Unlike the CA path, the input file goes to R unfiltered and is not deleted afterwards; only
	/// the output JSON is temporary.
	/// </summary>
	public async Task<SpecificitesResult> RunSpecificitesAsync(SpecificitesRequest request, CancellationToken cancellationToken = default)
	{
		await RDependencyInstaller.EnsureInstalledAsync(cancellationToken);

		if (string.IsNullOrWhiteSpace(request.InputPath))
		{
			throw new ArgumentException("InputPath is required.", nameof(request));
		}

		var inputPath = Path.GetFullPath(request.InputPath);
		if (!File.Exists(inputPath))
		{
			throw new FileNotFoundException("Input matrix file not found.", inputPath);
		}

		var scriptPath = ResolveSpecificitesScriptPath();
		var outputPath = Path.Combine(Path.GetTempPath(), $"textobserver-specificites-{Guid.NewGuid():N}.json");
		var rscriptPath = RBridgeInfo.ResolveRscriptPath();
		var rHome = RBridgeInfo.ResolveRHomeFromRscript(rscriptPath);

		try
		{
			var startInfo = new ProcessStartInfo
			{
				FileName = rscriptPath,
				ArgumentList = { scriptPath, inputPath, outputPath },
				UseShellExecute = false,
				CreateNoWindow = true,
				RedirectStandardError = true,
				RedirectStandardOutput = true
			};

			if (!string.IsNullOrWhiteSpace(rHome))
			{
				startInfo.Environment["R_HOME"] = rHome;
			}

			ConfigureShortPaths(startInfo);
			using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Unable to start Rscript process.");
			_ = process.StandardOutput.ReadToEndAsync(cancellationToken);
			var stderrTask = process.StandardError.ReadToEndAsync(cancellationToken);
			await process.WaitForExitAsync(cancellationToken);
			if (process.ExitCode != 0)
			{
				var stderr = await stderrTask;
				throw new InvalidOperationException($"Rscript specificites failed with exit code {process.ExitCode}: {stderr}");
			}

			var json = await File.ReadAllTextAsync(outputPath, cancellationToken);
			var payload = JsonSerializer.Deserialize<SpecificitesPayload>(json, JsonOptions)
				?? throw new InvalidOperationException("R output payload is empty.");

			// Missing arrays become empty, and their lengths are not checked against one another
			// here.
			return new SpecificitesResult(
				payload.TypeNames ?? Array.Empty<string>(),
				payload.FormFrequencies ?? Array.Empty<int>(),
				payload.SpecificitesIndex ?? Array.Empty<double[]>());
		}
		finally
		{
			if (File.Exists(outputPath))
			{
				File.Delete(outputPath);
			}
		}
	}

	/// <summary>
	/// Filters the table in place and exports the selected rows to a temp TSV, returning its path.
	/// The cut to maxTerms acts on the order the sort leaves. Zero columns and rows are handled
	/// only after filtering and cutting, because those steps can leave them empty. A minFrequency
	/// of 0 or -5 is raised to 1, and the upper bound of int.MaxValue sets no cap.
	/// </summary>
	private static string PrepareTableToTempPath(VocabularyTable table, int minFrequency, int maxTerms)
	{
		table.SortByTotalFrequency(true);
		table.ApplyFrequencyFilter(Math.Max(1, minFrequency), int.MaxValue);
		table.CutTopRowsByFrequency(maxTerms);
		table.RemoveZeroFrequencyColumns();
		table.UnselectZeroFrequencyRows();
		// Validation runs on the cleaned table, before any file is written.
		table.ValidateForCorrespondenceAnalysis(minSize: 3);
		return table.ExportSelectedToTemporaryTsv();
	}

	/// <summary>
	/// This method owns preparedInputPath: that file and the output JSON are both deleted in
	/// finally, whatever the outcome.
	/// </summary>
	private static async Task<AnalysisResult> RunRScriptAsync(string preparedInputPath, CancellationToken cancellationToken)
	{
		await RDependencyInstaller.EnsureInstalledAsync(cancellationToken);

		var scriptPath = ResolveScriptPath();
		var outputPath = Path.Combine(Path.GetTempPath(), $"textobserver-ca-{Guid.NewGuid():N}.json");
		var rscriptPath = RBridgeInfo.ResolveRscriptPath();
		var rHome = RBridgeInfo.ResolveRHomeFromRscript(rscriptPath);

		try
		{
			var startInfo = new ProcessStartInfo
			{
				FileName = rscriptPath,
				ArgumentList = { scriptPath, preparedInputPath, outputPath },
				UseShellExecute = false,
				CreateNoWindow = true,
				RedirectStandardError = true,
				RedirectStandardOutput = true
			};

			if (!string.IsNullOrWhiteSpace(rHome))
			{
				startInfo.Environment["R_HOME"] = rHome;
			}

			ConfigureShortPaths(startInfo);
			using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Unable to start Rscript process.");
			_ = process.StandardOutput.ReadToEndAsync(cancellationToken);
			var stderrTask = process.StandardError.ReadToEndAsync(cancellationToken);
			await process.WaitForExitAsync(cancellationToken);
			if (process.ExitCode != 0)
			{
				var stderr = await stderrTask;
				// Known R error markers in stderr become user-facing messages, as chosen in
				// BuildCaFailureException.
				throw BuildCaFailureException(process.ExitCode, stderr);
			}

			var json = await File.ReadAllTextAsync(outputPath, cancellationToken);
			var payload = JsonSerializer.Deserialize<AnalysisResultPayload>(json, JsonOptions)
				?? throw new InvalidOperationException("R output payload is empty.");

			// Labels, coordinates and singular values default to empty arrays. Mass, distance,
			// inertia and totals pass through as they are and may be null when R omits them.
			return new AnalysisResult(
				payload.SingularValues ?? Array.Empty<double>(),
				payload.RowCoordinates ?? Array.Empty<double[]>(),
				payload.ColumnCoordinates ?? Array.Empty<double[]>(),
				payload.RowLabels ?? Array.Empty<string>(),
				payload.ColumnLabels ?? Array.Empty<string>(),
				payload.RowMass,
				payload.RowDistance,
				payload.RowInertia,
				payload.ColumnMass,
				payload.ColumnDistance,
				payload.ColumnInertia,
				payload.RowTotals,
				payload.ColumnTotals);
		}
		finally
		{
			if (File.Exists(outputPath))
			{
				File.Delete(outputPath);
			}

			if (File.Exists(preparedInputPath))
			{
				File.Delete(preparedInputPath);
			}
		}
	}

	/// <summary>
	/// Picks a message from markers in stderr. CA_TOO_SMALL and CA_COMPUTE_FAILED match with case,
	/// and the other phrases ignore case. The memory phrases and CA_COMPUTE_FAILED share the
	/// out-of-memory message. Both friendly messages give English first and then French, joined by
	/// " / ". Any other failure keeps the exit code and the raw stderr, and a null stderr becomes
	/// empty.
	/// </summary>
	private static InvalidOperationException BuildCaFailureException(int exitCode, string stderr)
	{
		var errorText = stderr ?? string.Empty;

		if (errorText.Contains("CA_TOO_SMALL", StringComparison.Ordinal)
			|| errorText.Contains("too small for CA", StringComparison.OrdinalIgnoreCase))
		{
			return new InvalidOperationException(
				"Not enough data for correspondence analysis after removing empty rows/columns. " +
				"Select more words or partitions, lower the minimum frequency, or raise Max Terms, then try again. / " +
				"Pas assez de données pour l'AFC après suppression des lignes/colonnes vides. " +
				"Sélectionnez plus de mots ou de partitions, réduisez la fréquence minimale, ou augmentez Max Terms, puis réessayez.");
		}

		if (errorText.Contains("cannot allocate vector", StringComparison.OrdinalIgnoreCase)
			|| errorText.Contains("cannot allocate memory", StringComparison.OrdinalIgnoreCase)
			|| errorText.Contains("CA_COMPUTE_FAILED", StringComparison.Ordinal))
		{
			return new InvalidOperationException(
				"Out of memory while running the analysis: the selected matrix is too large for the available RAM. " +
				"Reduce 'Max Terms', raise the minimum frequency, or select fewer partitions, then try again. / " +
				"Mémoire insuffisante pour exécuter l'analyse : la matrice sélectionnée est trop grande pour la RAM disponible. " +
				"Réduisez « Max Terms », augmentez la fréquence minimale ou sélectionnez moins de partitions, puis réessayez.");
		}

		return new InvalidOperationException($"Rscript failed with exit code {exitCode}: {errorText}");
	}

	/// <summary>
	/// A new service is built on each call, with the CWB provider listed before the regex fallback.
	/// When a filter is set, the comparison ignores case and lines with a null Partition are
	/// dropped. Each row carries its match index under the key match_id.
	/// </summary>
	public async Task<IReadOnlyList<ConcordanceRow>> RunConcordanceAsync(CwbInstallation install, string input, string query, int left, int right, string? partFilter, CancellationToken cancellationToken = default)
	{
		var service = new TextConcordanceService(new List<IConcordanceProvider> { new CwbConcordanceProvider(), new RegexFallbackConcordanceProvider() });
		var result = await service.BuildAsync(new ConcordanceRequest(input, query, left, right), cancellationToken);
		// A part filter keeps the hits of that part, for providers that fill the part of a line.
		return result.Lines
			.Where(l => string.IsNullOrWhiteSpace(partFilter) || string.Equals(l.Partition, partFilter, StringComparison.OrdinalIgnoreCase))
			.Select(l => new ConcordanceRow(l.LeftContext, l.Keyword, l.RightContext, l.StartTokenIndex, l.EndTokenIndex, l.Partition,
				new Dictionary<string, object> { ["match_id"] = l.MatchIndex }))
			.ToList();
	}

	/// <summary>
	/// Builds a per-partition vocabulary table from a CWB corpus. It returns the column order, a
	/// sparse count matrix, and a correspondence analysis of the same table. pAttr goes to the
	/// table builder and is echoed back in the tuple.
	/// </summary>
	public async Task<(List<string> order, Dictionary<string, Dictionary<string, int>> matrix, AnalysisResult result, string pAttr)> BuildPartitionFrequencyMatrixAsync(
		CwbInstallation install, string corpusId, string attr, IReadOnlyList<string>? partitionValues, string pAttr, CancellationToken cancellationToken = default)
	{
		// attr names a structural attribute with its annotation, as the CQP selectors spell it.
		var cut = attr.IndexOf(FilterTypeLabels.CqpAttributeSeparator, StringComparison.Ordinal);
		// A cut of -1 (no separator) or 0 (empty attribute name) throws, with attr itself as the
		// message.
		if (cut <= 0) throw new ArgumentException(attr, nameof(attr));
		var entry = new CwbCorpusManager(install).OpenCorpus(corpusId.Trim()).Entry;
		// attr[..cut] is the text before the first separator, and everything after the separator
		// is passed as the annotation.
		var table = await Task.Run(() => new CwbVocabularyService(new CwbLexiconService(), new CwbStructureService()).BuildPartitionVocabularyTable(
			entry, install.WorkingDirectory, pAttr, attr[..cut], attr[(cut + FilterTypeLabels.CqpAttributeSeparator.Length)..], partValues: partitionValues), cancellationToken);
		var order = table.ColumnNames.ToList();
		// For each column j, keeps only rows whose count is above zero. With parts [A, B] and a
		// row chat counted [0, 4], matrix[B][chat] is 4 and A has no chat entry. Keys ignore case,
		// so two signatures or part names that differ only in case make ToDictionary throw.
		var matrix = order.Select((part, j) => (part, row: table.Rows.Where(r => r.Counts[j] > 0).ToDictionary(r => r.Signature, r => r.Counts[j], StringComparer.OrdinalIgnoreCase)))
			.ToDictionary(p => p.part, p => p.row, StringComparer.OrdinalIgnoreCase);
		var path = Path.Combine(Path.GetTempPath(), $"textobserver-partition-{Guid.NewGuid():N}.tab");
		// This tab file is the input to the CA call, which loads and filters it and writes its own
		// TSV. This file is deleted in finally, and delete errors are ignored.
		table.ExportToTabFile(path);
		try
		{
			return (order, matrix, await RunCorrespondenceAnalysisAsync(new AnalysisRequest(path), cancellationToken), pAttr);
		}
		finally
		{
			try { File.Delete(path); } catch { /* ignore */ }
		}
	}

	/// <summary>
	/// Creates the per-Rscript library folder and a shared tmp folder under local application data,
	/// if absent. It then points R_LIBS_USER and TMPDIR at them for the child process only. root is
	/// the same folder that GetLibsDirFor builds on.
	/// </summary>
	private static void ConfigureShortPaths(ProcessStartInfo startInfo)
	{
		var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TextObserverR");
		var libs = RBridgeInfo.GetLibsDirFor(startInfo.FileName);
		var tmp = Path.Combine(root, "tmp");
		Directory.CreateDirectory(libs);
		Directory.CreateDirectory(tmp);
		startInfo.Environment["R_LIBS_USER"] = libs;
		startInfo.Environment["TMPDIR"] = tmp;
	}

	/// <summary>
	/// Like the three resolvers below, this looks only in ScriptsDirectory and throws
	/// FileNotFoundException naming the expected path, with no fallback location.
	/// </summary>
	private static string ResolveScriptPath()
	{
		var primary = RBridgeInfo.GetScriptPath("ca_runner.R");
		if (File.Exists(primary))
		{
			return primary;
		}

		throw new FileNotFoundException(
			"R CA script not found in output folder.",
			primary);
	}

	private static string ResolveDhyperScriptPath()
	{
		var primary = RBridgeInfo.GetScriptPath("dhyper_runner.R");
		if (File.Exists(primary))
		{
			return primary;
		}

		throw new FileNotFoundException(
			"R DHYPER script not found in output folder.",
			primary);
	}

	private static string ResolveProbaBinomVecScriptPath()
	{
		var primary = RBridgeInfo.GetScriptPath("proba_binom_vec_runner.R");
		if (File.Exists(primary))
		{
			return primary;
		}

		throw new FileNotFoundException(
			"R ProbaBinom vector script not found in output folder.",
			primary);
	}

	private static string ResolveSpecificitesScriptPath()
	{
		var primary = RBridgeInfo.GetScriptPath("specificites_runner.R");
		if (File.Exists(primary))
		{
			return primary;
		}

		throw new FileNotFoundException(
			"R Specificites script not found in output folder.",
			primary);
	}
}

/// <summary>
/// Read with the Web options, so camelCase keys bind, and any key that R leaves out stays null.
/// </summary>
internal sealed class AnalysisResultPayload
{
	public double[]? SingularValues { get; set; }
	public double[][]? RowCoordinates { get; set; }
	public double[][]? ColumnCoordinates { get; set; }
	public string[]? RowLabels { get; set; }
	public string[]? ColumnLabels { get; set; }
	public double[]? RowMass { get; set; }
	public double[]? RowDistance { get; set; }
	public double[]? RowInertia { get; set; }
	public double[]? ColumnMass { get; set; }
	public double[]? ColumnDistance { get; set; }
	public double[]? ColumnInertia { get; set; }
	public double[]? RowTotals { get; set; }
	public double[]? ColumnTotals { get; set; }
}

internal sealed class DhyperPayload
{
	/// <summary>
	/// This property is not nullable, so a missing value key deserializes as 0 rather than failing.
	/// </summary>
	public double Value { get; set; }
}

internal sealed class ProbaBinomVectorPayload
{
	public double[]? Values { get; set; }
}

/// <summary>
/// FormFrequencies binds as int, so a JSON number with a fractional part makes deserialization
/// throw.
/// </summary>
internal sealed class SpecificitesPayload
{
	public string[]? TypeNames { get; set; }
	public int[]? FormFrequencies { get; set; }
	public double[][]? SpecificitesIndex { get; set; }
}
