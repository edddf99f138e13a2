/*
 * Runs line filters over files: Run streams one input file through a single filter into one output
 * file, and RunChain links several filters by making each stage's output file the next stage's
 * input. Run builds the filter from the output writer and encoding, then calls Before, ProcessLine
 * once per line, and After.
 */
using System.Text;
using TextObserver.Langs;

namespace TextObserver.Core.Importing.Filters;

public static class FilterPipeline
{
    public static void Run(
        string inputPath,
        string outputPath,
        Func<TextWriter, Encoding, ILineFilter> filterFactory,
        Encoding? inputEncoding = null,
        Encoding? outputEncoding = null
    )
    {
        if (string.IsNullOrWhiteSpace(inputPath))
        {
            throw new ArgumentException(message: LanguageStd.INPUT_PATH_NULL_OR_WHITESPACE, paramName: nameof(inputPath));
        }

        if (string.IsNullOrWhiteSpace(outputPath))
        {
            throw new ArgumentException(message: LanguageStd.OUTPUT_PATH_NULL_OR_WHITESPACE, paramName: nameof(outputPath));
        }

        if (!System.IO.File.Exists(inputPath))
        {
            throw new FileNotFoundException(message: LanguageStd.INPUT_FILE_NOT_EXIST_RUNTIME, fileName: inputPath);
        }

        inputEncoding ??= Encoding.UTF8;
        outputEncoding ??= Encoding.UTF8;

        var outputDir = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrWhiteSpace(outputDir))
        {
            Directory.CreateDirectory(outputDir);
        }

        // ReadLine strips line terminators, so filters write their own separators; a byte order
        // mark, when present, takes precedence over inputEncoding.
        using var reader = new StreamReader(inputPath, inputEncoding, detectEncodingFromByteOrderMarks: true);
        using var writer = new StreamWriter(outputPath, append: false, outputEncoding);

        var filter = filterFactory(arg1: writer, outputEncoding);
        // A false Before aborts with an exception after the output file has already been created
        // and truncated.
        if (!filter.Before())
        {
            throw new InvalidOperationException(message: LanguageStd.FILTER_BEFORE_FAILURE);
        }

        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            filter.ProcessLine(line);
        }

        // After runs only when every line was processed; if ProcessLine throws it is skipped,
        // though the using declarations still close the reader and writer.
        filter.After();
    }

    public static void RunChain(
        string inputPath,
        string outputPath,
        IReadOnlyList<Func<TextWriter, Encoding, ILineFilter>> filterFactories,
        Encoding? inputEncoding = null,
        Encoding? outputEncoding = null
    )
    {
        if (filterFactories == null)
        {
            throw new ArgumentNullException(paramName: nameof(filterFactories));
        }

        if (filterFactories.Count == 0)
        {
            throw new ArgumentException(message: LanguageStd.FILTER_CHAIN_EMPTY, paramName: nameof(filterFactories));
        }

        inputEncoding ??= Encoding.UTF8;
        outputEncoding ??= Encoding.UTF8;

        var tempFiles = new List<string>();
        try
        {
            var currentInput = inputPath;

            // With three factories the data goes from inputPath to a temp file, to a second temp
            // file, then to outputPath; one factory needs no temp file at all.
            for (var i = 0; i < filterFactories.Count; i++)
            {
                var isLast = i == filterFactories.Count - 1;
                var currentOutput = isLast
                    ? outputPath
                    : Path.Combine(Path.GetTempPath(), $"{LanguageStd.TEMP_FILE_PREFIX}{Guid.NewGuid():N}{LanguageStd.TEMP_FILE_EXTENSION}");

                if (!isLast)
                {
                    tempFiles.Add(currentOutput);
                }

                // Intermediate files are written with outputEncoding, so every stage after the
                // first reads with it instead of inputEncoding.
                Run(currentInput, currentOutput, filterFactories[i], i == 0 ? inputEncoding : outputEncoding, outputEncoding);
                currentInput = currentOutput;
            }
        }
        finally
        {
            // Temp files are deleted whether the chain succeeds or throws; delete errors are
            // swallowed so one stuck file neither stops the rest nor replaces the exception in
            // flight.
            foreach (var tempFile in tempFiles)
            {
                try
                {
                    if (System.IO.File.Exists(tempFile))
                    {
                        System.IO.File.Delete(tempFile);
                    }
                }
                catch
                {
                }
            }
        }
    }
}
